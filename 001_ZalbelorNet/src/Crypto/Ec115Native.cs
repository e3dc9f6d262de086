/*
 * Declares cdecl P/Invoke entry points into the native ec115 library for the ec115 and m115
 * encode, decode, length and token routines, plus two codec interfaces for managed callers. Byte
 * arrays reach native code only as pointers, so every call passes an explicit length. Output
 * lengths go by reference, so native code can write back the produced length.
 */
namespace Zalbelor.Net.Crypto;

using System.Runtime.InteropServices;

/// <summary>
/// ec115 + m115 的 P/Invoke 绑定。
/// libec115 导出符号为描述性全名；m115 另有 X 变体(带 key1/key2 或 keyin/keyout)的委托类型。
/// </summary>
internal static class Ec115Native
{
    /// <summary>
    /// Every import here resolves against this one name, and the runtime's platform naming rules
    /// pick the actual file.
    /// </summary>
    internal const string LibraryName = "ec115";

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ec115_init();

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ec115_encode_len(int inlen);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ec115_encode_token(uint uid, byte[] token, ref int tokenlen);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ec115_encode_data(byte[] @in, int inlen, byte[] @out, ref int outlen);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ec115_encode(uint uid, byte[] @in, int inlen, byte[] @out, ref int outlen, byte[] token, ref int tokenlen);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ec115_decode_len(byte[] @in, int len);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ec115_decode(byte[] @in, int inlen, byte[] @out, ref int outlen);

    /// <summary>
    /// Each hash and version buffer carries its own length because the native side receives only a
    /// pointer.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ec115_get_token(uint uid, long timeStamp, long size, byte[] sha1, int slen, byte[] sha2, int slen2, byte[] appVer, int appVerLen, byte[] token, ref int tokenlen);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ec115_msg_encode_token(uint uid, byte[] token, ref int tokenlen);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int ec115_msg_encode(uint uid, byte[] @in, int inlen, byte[] @out, ref int outlen, byte[] token, ref int tokenlen);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int m115_edinit();

    // 无 X 变体。
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int m115_encode(
        byte[] @in, uint inlen,
        byte[] @out, ref uint outlen,
        byte[] key1, byte[] key2);

    /// <summary>
    /// The m115 lengths are uint, unlike the int lengths of the ec115 calls, so callers mixing them
    /// must convert.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    internal static extern int m115_decode(
        byte[] @in, uint inlen,
        byte[] @out, ref uint outlen,
        byte[] keyin, byte[] keyout);

    /// <summary>
    /// Same parameter list as m115_encode, so one argument shape serves both the import and a
    /// function pointer.
    /// </summary>
    internal delegate int M115EncodeX(byte[] @in, uint inlen,
        byte[] @out, ref uint outlen, byte[] key1, byte[] key2);

    internal delegate int M115DecodeX(byte[] @in, uint inlen,
        byte[] @out, ref uint outlen, byte[] keyin, byte[] keyout);
}

/// <summary>
/// Encode takes a long user id while the native calls take a uint uid, so an implementation must
/// narrow it.
/// </summary>
public interface IEc115Codec
{
    Ec115Encoded Encode(long userId, byte[] plaintext);
    byte[] Decode(byte[] ciphertext);
}

/// <summary>
/// Only one key is taken, while the native m115 calls need two key buffers, so an implementation
/// supplies the second.
/// </summary>
public interface IM115Codec
{
    byte[] Encode(byte[] plaintext, byte[] key1);
    byte[] Decode(byte[] ciphertext, byte[] key1);
}
