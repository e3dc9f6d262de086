using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Crypto;

/// <summary>
/// m115 对称加密适配（原生库可用时）——经 <c>m115_encodex</c> / <c>m115_decodex</c> 的强类型委托
/// （<see cref="Ec115Native.M115EncodeX"/> / <see cref="Ec115Native.M115DecodeX"/>）完成加解密。
/// <para>
/// <c>m115_edinit</c> 由 <see cref="Lazy{T}"/> 保证每进程只执行一次。
/// </para>
/// <para>
/// 传递的密钥字节 = 调用方给的 key1 + 单个 <c>0x00</c>（NUL 终止），key1 本身不做任何变换。
/// </para>
/// </summary>
public sealed class RealM115Codec : IM115Codec
{
    /// <summary>始终走 X 变体。</summary>
    private const bool UseX = true;

    /// <summary><c>m115_edinit</c> 的一次性初始化。</summary>
    private static readonly Lazy<bool> Initialized = new(
        () =>
        {
            // As with ec115_init, an exception from m115_edinit is cached by Lazy and rethrown on
            // every later call.
            Ec115Native.m115_edinit();
            return true;
        },
        LazyThreadSafetyMode.ExecutionAndPublication);
    private readonly Ec115Native.M115DecodeX _decodeX;
    private readonly Ec115Native.M115EncodeX _encodeX;

    /// <summary>
    /// 唯一构造入口。断言门为 <see cref="NativeCryptoState.Available"/>（原生库可用、且 <c>m115_encodex/decodex</c> 解析成功），
    /// 应由 <see cref="CryptoServices.Create"/> 在完成门控后调用；构造时确保 <c>m115_edinit()</c> 已执行。
    /// </summary>
    public RealM115Codec(CryptoNativeLoader loader)
    {
        ArgumentNullException.ThrowIfNull(loader);
        if (loader.State != NativeCryptoState.Available)
        {
            throw new InvalidOperationException(
                $"RealM115Codec 要求原生库已探测为 Available（含 m115_encodex/decodex 符号），实际为 {loader.State}——" +
                "门控应始终在 CryptoServices.Create 完成，不应绕过它直接构造本类型。");
        }
        // Both delegates are taken once here and reused for every call on this instance.
        _encodeX = loader.EncodeX
            ?? throw new InvalidOperationException("loader.State == Available 但 EncodeX 为空，违反 CryptoNativeLoader 的探测不变量。");
        _decodeX = loader.DecodeX
            ?? throw new InvalidOperationException("loader.State == Available 但 DecodeX 为空，违反 CryptoNativeLoader 的探测不变量。");
        EnsureInit();
    }

    /// <summary>
    /// 执行一次 <c>m115_edinit()</c>（线程安全，只执行一次）。
    /// </summary>
    private static void EnsureInit() => _ = Initialized.Value;

    /// <summary>
    /// 加密 <paramref name="plaintext"/>；<paramref name="key1"/> 追加 NUL 终止后交给原生层。
    /// 失败（返回码为负）抛 <see cref="ApiException"/>。
    /// </summary>
    public byte[] Encode(byte[] plaintext, byte[] key1)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentNullException.ThrowIfNull(key1);
        EnsureInit();

        // For example, a 10-byte plaintext gets a (10 + 129) * 2 = 278-byte buffer.
        var outBuf = new byte[(plaintext.Length + 129) * 2];
        uint outLen = (uint)outBuf.Length;
        byte[] key = AppendNullTerminator(key1);
        // Unlike RealEc115Codec, these native calls do not go through a lock.
        int rc = _encodeX(plaintext, (uint)plaintext.Length, outBuf, ref outLen, key, null);
        // Only negative codes count as failure. Zero and positive codes are both treated as
        // success.
        if (rc < 0)
        {
            throw ApiException.Server(rc, $"m115_encode 失败({rc})");
        }

        // outLen comes back as the number of bytes written, and the result is trimmed to it.
        var result = new byte[(int)outLen];
        Array.Copy(outBuf, result, result.Length);
        return result;
    }

    /// <summary>
    /// 解密密文；<paramref name="key1"/> 追加 NUL 终止后交给原生层。
    /// 失败（返回码为负）抛 <see cref="ApiException"/>。
    /// </summary>
    public byte[] Decode(byte[] ciphertext, byte[] key1)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        ArgumentNullException.ThrowIfNull(key1);
        EnsureInit();

        // For example, a 100-byte ciphertext gets a 164-byte buffer.
        var outBuf = new byte[ciphertext.Length + 64];
        uint outLen = (uint)outBuf.Length;
        byte[] key = AppendNullTerminator(key1);
        // Decode passes a 16-byte aux buffer where Encode passes null. Its contents are not read
        // after the call.
        var aux = new byte[16];
        int rc = _decodeX(ciphertext, (uint)ciphertext.Length, outBuf, ref outLen, key, aux);
        if (rc < 0)
        {
            throw ApiException.Server(rc, $"m115_decode 失败({rc})");
        }

        var result = new byte[(int)outLen];
        Array.Copy(outBuf, result, result.Length);
        return result;
    }

    /// <summary>追加 NUL 终止字节（key1 本身不做变换）。</summary>
    private static byte[] AppendNullTerminator(byte[] key1)
    {
        var withNull = new byte[key1.Length + 1];
        Array.Copy(key1, withNull, key1.Length);
        // The new array is already zero-filled. This write only makes the terminator explicit.
        withNull[withNull.Length - 1] = 0;
        return withNull;
    }
}
