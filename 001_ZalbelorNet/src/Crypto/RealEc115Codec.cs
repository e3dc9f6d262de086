/*
 * Wraps the native ec115 library for encoding, decoding and upload-token generation. The
 * constructor checks that the loader reports Available before running the one-time ec115_init
 * through a Lazy. Each operation calls EnsureInit again and runs its native call under a static
 * lock. It then copies only the reported byte count into a new array. A nonzero native return code
 * becomes ApiException.Server carrying that code.
 */
using System.Text;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Crypto;

/// <summary>
/// ec115 对称加密适配（原生库可用时）——<c>ec115_*</c> 的真实绑定。每次调用都把"输出复制进新 <see cref="byte"/> 数组"，
/// 保证返回之后原生调用用过的缓冲与结果互不影响；返回的 <see cref="Ec115Encoded.Body"/> 可直接作为 HTTP 请求体。
/// <para>
/// 并发规约：每个原生调用都经唯一的临界区（<see cref="GlobalLock"/>）串行；<c>ec115_init()</c> 由 <see cref="Lazy{T}"/>
/// 保证每进程只执行一次。
/// </para>
/// </summary>
public sealed class RealEc115Codec : IEc115Codec, IUploadTokenProvider
{
    /// <summary><c>ec115_encode</c> 的 token 输出缓冲大小。</summary>
    private const int EncodeTokenBufferSize = 256;
    /// <summary>输出缓冲在 <c>ec115_encode_len</c> 之上的额外余量。</summary>
    private const int EncodeOutExtraPadding = 256;
    /// <summary><c>ec115_get_token</c> 的输出缓冲大小。</summary>
    private const int GetTokenBufferSize = 33;
    /// <summary>
    /// Capacity reported to ec115_get_token as outLen, one less than the 33-byte buffer it is
    /// paired with.
    /// </summary>
    private const int GetTokenLenInput = 32;
    /// <summary>
    /// Static, so native calls from every instance of this class are serialized, not just calls on
    /// one object.
    /// </summary>
    private static readonly Lock GlobalLock = new();

    /// <summary>
    /// ExecutionAndPublication makes concurrent first callers wait for one init run; if ec115_init
    /// throws, Lazy caches that exception and rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<bool> Initialized = new(
        () =>
        {
            Ec115Native.ec115_init();
            return true;
        },
        LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// 唯一构造入口。断言门状态为 <see cref="NativeCryptoState.Available"/>，应由
    /// <see cref="CryptoServices.Create"/> 调用；构造时确保 <c>ec115_init()</c> 已执行。
    /// </summary>
    public RealEc115Codec(CryptoNativeLoader loader)
    {
        ArgumentNullException.ThrowIfNull(loader);
        // Checked before EnsureInit, so a rejected loader never triggers the native init.
        if (loader.State != NativeCryptoState.Available)
        {
            throw new InvalidOperationException(
                $"RealEc115Codec 要求原生库已探测为 Available，实际为 {loader.State}——" +
                "门控应始终在 CryptoServices.Create 完成，不应绕过它直接构造本类型。");
        }
        EnsureInit();
    }

    /// <summary>执行一次 <c>ec115_init()</c>（线程安全，只执行一次）。</summary>
    private static void EnsureInit() => _ = Initialized.Value;

    /// <summary>
    /// 加密 <paramref name="plaintext"/> → Ec115Encoded（密文 + KecToken）。
    /// </summary>
    public Ec115Encoded Encode(long userId, byte[] plaintext)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        EnsureInit();
        using Lock.Scope _ = GlobalLock.EnterScope();

        // An unchecked cast keeps only the low 32 bits, e.g. userId 4294967297 becomes 1.
        uint uid = (uint)userId;
        // 输出缓冲总需求：encode_len 与明文长度取大者，再加余量。
        int outAvail = Math.Max(Ec115Native.ec115_encode_len(plaintext.Length), plaintext.Length) + EncodeOutExtraPadding;
        // Example: a 32-byte plaintext where encode_len reports 40 gives max(40, 32) + 256 = 296
        // bytes.
        var outBuf = new byte[outAvail];
        var tokenBuf = new byte[EncodeTokenBufferSize];
        int tokenLen = tokenBuf.Length;

        // outAvail and tokenLen go in as buffer capacities and come back as the lengths actually
        // written.
        int rc = Ec115Native.ec115_encode(uid, plaintext, plaintext.Length, outBuf, ref outAvail, tokenBuf, ref tokenLen);
        if (rc != 0)
        {
            throw ApiException.Server(rc, $"ec115_encode 失败({rc})");
        }

        // Trims the padded buffer to the written length so the body holds no trailing zero bytes.
        var body = new byte[outAvail];
        Array.Copy(outBuf, body, outAvail);
        string kecToken = Encoding.UTF8.GetString(tokenBuf, 0, tokenLen);
        return new Ec115Encoded(body, kecToken);
    }

    /// <summary>解密密文 body → 明文。</summary>
    public byte[] Decode(byte[] ciphertext)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        EnsureInit();
        using Lock.Scope _ = GlobalLock.EnterScope();

        int outLen = Ec115Native.ec115_decode_len(ciphertext, ciphertext.Length);
        // At least one byte is allocated so a zero length still passes a real array, while outCap
        // keeps reporting the true capacity of 0.
        var outBuf = new byte[Math.Max(outLen, 1)];
        int outCap = outLen;
        int rc = Ec115Native.ec115_decode(ciphertext, ciphertext.Length, outBuf, ref outCap);
        if (rc != 0)
        {
            throw ApiException.Server(rc, $"ec115_decode 失败({rc})");
        }

        var result = new byte[outCap];
        Array.Copy(outBuf, result, outCap);
        return result;
    }

    /// <summary>
    /// 上传用 Token，由原生 <c>ec115_get_token</c> 生成。
    /// 由 <see cref="IUploadTokenProvider"/> 调度。
    /// </summary>
    public string Token(long userId, long timestamp, long fileSize, string sha1, string sha2, string appVersion)
    {
        ArgumentNullException.ThrowIfNull(sha1);
        ArgumentNullException.ThrowIfNull(sha2);
        ArgumentNullException.ThrowIfNull(appVersion);
        EnsureInit();

        uint uid = (uint)userId;
        // Strings go in as UTF-8 bytes with explicit lengths and no NUL terminator appended.
        byte[] sha1Bytes = Encoding.UTF8.GetBytes(sha1);
        byte[] sha2Bytes = Encoding.UTF8.GetBytes(sha2);
        byte[] appVerBytes = Encoding.UTF8.GetBytes(appVersion);
        var outBuf = new byte[GetTokenBufferSize];
        int outLen = GetTokenLenInput;

        int rc;
        // Only the native call holds the lock; encoding the inputs and decoding the result happen
        // outside it.
        using (Lock.Scope _ = GlobalLock.EnterScope())
        {
            rc = Ec115Native.ec115_get_token(uid, timestamp, fileSize,
                sha1Bytes, sha1Bytes.Length, sha2Bytes, sha2Bytes.Length,
                appVerBytes, appVerBytes.Length, outBuf, ref outLen);
        }
        if (rc != 0)
        {
            throw ApiException.Server(rc, $"ec115_get_token 失败({rc})");
        }
        return Encoding.UTF8.GetString(outBuf, 0, outLen);
    }
}
