using Zalbelor.Net.Auth;

namespace Talrovik.Desktop;

/// <summary>
/// 把 <c>talrovik://...</c> 路由到第三方 OAuth 回调解析，或按平台分派 OS 协议注册。
/// </summary>
public static class DeepLinkRouter
{
    /// <summary>
    /// 解析第三方登录回调。非回调 URI → null。
    /// </summary>
    public static ThirdPartyCredential? ResolveThirdPartyCallback(Uri url, ThirdPartyProvider provider)
    {
        ArgumentNullException.ThrowIfNull(url);
        // URIs that are not callbacks return null without calling Credential.
        return ThirdPartyOAuth.IsCallback(url) ? ThirdPartyOAuth.Credential(url, provider) : null;
    }

    /// <summary>由宿主接线：deep link 的路由目标。</summary>
    public static Action<Uri>? OnDeepLinkReceived { get; set; }

    /// <summary>
    /// 按当前平台（Windows / Linux）分派 <c>talrovik</c> 协议注册。
    /// </summary>
    public static void RegisterOsScheme(string executablePath)
    {
        // An empty or null path throws before any platform check.
        ArgumentException.ThrowIfNullOrEmpty(executablePath);
        // On operating systems other than Windows and Linux, neither registration method is called
        // and the call simply returns.
        if (OperatingSystem.IsWindows()) RegisterWindowsScheme(executablePath);
        else if (OperatingSystem.IsLinux()) RegisterLinuxScheme(executablePath);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RegisterWindowsScheme(string executablePath)
    {
    }

    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    private static void RegisterLinuxScheme(string executablePath)
    {
    }
}
