/*
 * Builds the set of crypto services from a CryptoNativeLoader probe. When the state is Available,
 * one RealEc115Codec instance serves as both the string codec and the upload token provider, and a
 * RealM115Codec wraps the same loader. Every other state, LegacyNoX included, gets stub
 * implementations. The signature provider is a StubSigProvider in all cases, and Create is the
 * only way to obtain an instance.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zalbelor.Net.Crypto;

/// <summary>
/// 加密能力装配结果：按 <see cref="CryptoNativeLoader.State"/> 选用
/// Real / Stub 实现。
/// </summary>
public sealed class CryptoServices
{
    /// <summary>115 字符串加解密（下载/上传共用）。</summary>
    public IEc115Codec Ec115 { get; }

    /// <summary>M115 流式加解密（多部分下载用）。</summary>
    public IM115Codec M115 { get; }

    /// <summary>斜杠端点上传票据派生。</summary>
    public IUploadTokenProvider TokenProvider { get; }

    /// <summary>上传 sig 计算实现。</summary>
    public IUploadSigProvider SigProvider { get; }

    /// <summary>原生库可用（v1 双符号齐备）。</summary>
    public bool IsNativeAvailable { get; }

    /// <summary>带 dca 回调的 v3 符号齐备；不齐备时一律走 v1。</summary>
    public bool HasDcaSign { get; }

    private CryptoServices(IEc115Codec ec115, IM115Codec m115, IUploadTokenProvider tokenProvider, IUploadSigProvider sigProvider, bool isNativeAvailable, bool hasDcaSign)
    {
        Ec115 = ec115;
        M115 = m115;
        TokenProvider = tokenProvider;
        SigProvider = sigProvider;
        IsNativeAvailable = isNativeAvailable;
        HasDcaSign = hasDcaSign;
    }

    /// <summary>按原生库探测结果装配 Real / Stub；<paramref name="loader"/> 为空时内部探测。</summary>
    public static CryptoServices Create(CryptoNativeLoader? loader = null, ILogger? logger = null)
    {
        // Both arguments are optional. With no loader passed in, Create probes the default paths
        // itself.
        logger ??= NullLogger.Instance;
        loader ??= CryptoNativeLoader.Probe();
        // The IsEnabled check avoids building the structured log call when debug logging is off.
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("CryptoServices.Create 原生库探测：state={State}, libraryPath={LibraryPath}", loader.State, loader.LibraryPath);
        }

        // Uses the same State test as the branch below, so IsNativeAvailable is true exactly when
        // the Real codecs are chosen.
        var available = loader.State == NativeCryptoState.Available;
        var hasDcaSign = loader.HasDcaSign;
        IEc115Codec ec115;
        IM115Codec m115;
        IUploadTokenProvider tokenProvider;
        if (loader.State == NativeCryptoState.Available)
        {
            // One object fills two roles, so Ec115 and TokenProvider refer to the same instance.
            var real = new RealEc115Codec(loader);
            ec115 = real;
            tokenProvider = real;
            m115 = new RealM115Codec(loader);
        }
        else
        {
            ec115 = new StubEc115Codec();
            m115 = new StubM115Codec();
            tokenProvider = new StubTokenProvider();
        }

        var sigProvider = new StubSigProvider();
        return new CryptoServices(ec115, m115, tokenProvider, sigProvider, available, hasDcaSign);
    }
}
