using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Crypto;

/// <summary>
/// <see cref="IEc115Codec"/> 的占位：<see cref="RealEc115Codec"/> 在本机没有原生库时的替代实现。
/// 任何真能跑加密/解密的方法一律抛 <see cref="ApiException.Server"/>——消息统一写"需要内部加密库"。
/// <para>
/// <b>永远不会返回字节</b>：给"拿一堆 0 当密钥"这种静默烂数据留口子可能恰恰盖住调用方忘门控的 bug；客户端是否支援某功能由
/// <see cref="CryptoServices"/> 单点判定。
/// </para>
/// </summary>
public sealed class StubEc115Codec : IEc115Codec
{
    /// <summary>
    /// All three throwing stubs use the same code -115 and this message, so callers cannot tell
    /// which stub failed.
    /// </summary>
    private const string Message = "需要内部加密库";

    /// <summary>
    /// Arguments are not checked, so even null input yields this same ApiException rather than
    /// ArgumentNullException.
    /// </summary>
    public Ec115Encoded Encode(long userId, byte[] plaintext) => throw ApiException.Server(-115, Message);

    public byte[] Decode(byte[] ciphertext) => throw ApiException.Server(-115, Message);
}

/// <summary>
/// <see cref="IM115Codec"/> 的占位（同 <see cref="StubEc115Codec"/>）。
/// </summary>
public sealed class StubM115Codec : IM115Codec
{
    private const string Message = "需要内部加密库";

    public byte[] Encode(byte[] plaintext, byte[] key1) => throw ApiException.Server(-115, Message);

    public byte[] Decode(byte[] ciphertext, byte[] key1) => throw ApiException.Server(-115, Message);
}

/// <summary>
/// <see cref="IUploadTokenProvider"/> 的占位（同 <see cref="StubEc115Codec"/>）。
/// 本项目无原生库时绝不返回 Token。
/// </summary>
public sealed class StubTokenProvider : IUploadTokenProvider
{
    private const string Message = "需要内部加密库";

    public string Token(long userId, long timestamp, long fileSize, string sha1, string sha2, string appVersion)
        => throw ApiException.Server(-115, Message);
}

/// <summary>
/// <see cref="IUploadSigProvider"/> 的占位：始终返回 <c>null</c>，表示没有可用的签名算法。
/// </summary>
public sealed class StubSigProvider : IUploadSigProvider
{
    /// <summary>
    /// This stub returns null instead of throwing, so callers must treat null as "no signature
    /// available".
    /// </summary>
    public string? Sign(string src) => null;
}
