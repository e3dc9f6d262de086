/*
 * Builds the platform's association registrars and supplies the running executable's path. Each
 * Create method checks Windows first, then Linux, and otherwise falls back to a no-op registrar,
 * so callers get one interface on any OS. Download-link registrars are built one per entry in
 * DownloadLinkScheme.All, and on Windows their display names are supplied lazily through
 * DisplayNameOf.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Talrovik.Desktop.Features.Settings;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 按操作系统创建协议与文件关联的注册器，并提供当前进程的可执行文件路径。
/// </summary>
public static class SystemIntegration
{
    public static string CurrentExecutablePath
    {
        get
        {
            // Environment.ProcessPath is tried first and the main module's file name second. An
            // InvalidOperationException is thrown only when both are null, which surfaces when an
            // adapter's default path delegate runs at registration time.
            return Environment.ProcessPath
                   ?? Process.GetCurrentProcess().MainModule?.FileName
                   ?? throw new InvalidOperationException("无法确定当前可执行文件路径。");
        }
    }

    /// <summary>
    /// 为当前操作系统创建 <c>talrovik://</c> 注册器。
    /// Windows 下写 HKCU；Linux 下使用 Linux 注册器；其他平台返回空实现。
    /// </summary>
    public static IProtocolRegistrar CreateProtocolRegistrar()
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsProtocolRegistrar(new WindowsRegistryStore());
        }

        if (OperatingSystem.IsLinux())
        {
            return new LinuxProtocolRegistrar(
                LinuxAssociationPaths.CreateDefault(),
                new ProcessExternalCommandRunner());
        }

        return new NoOpProtocolRegistrar("talrovik");
    }

    /// <summary>
    /// 为当前操作系统创建 <c>.torrent</c> 关联注册器。
    /// Windows 下写 <c>HKCU\Software\Classes\.torrent</c>；
    /// Linux 下通过 <c>xdg-mime</c> 查询/设置 <c>application/x-bittorrent</c> 的默认打开方式。
    /// 其他平台返回空实现。
    /// </summary>
    public static IFileAssociationRegistrar CreateTorrentAssociationRegistrar()
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsTorrentAssociationRegistrar(new WindowsRegistryStore());
        }

        if (OperatingSystem.IsLinux())
        {
            return new LinuxTorrentAssociationRegistrar(
                LinuxAssociationPaths.CreateDefault(),
                new ProcessExternalCommandRunner());
        }

        return new NoOpFileAssociationRegistrar(".torrent");
    }

    // -- 云下载链接协议（magnet/ed2k/thunder）关联 ------------------------------

    /// <summary>
    /// 为当前操作系统创建云下载链接协议的全部 <see cref="IUrlSchemeAssociationRegistrar"/>。
    /// Windows 下写 <c>HKCU\Software\Classes\{scheme}</c>；
    /// Linux 下每个协议一个 <see cref="LinuxDownloadLinkRegistrar"/>；
    /// 其他平台返回空实现。
    /// </summary>
    public static IReadOnlyList<IUrlSchemeAssociationRegistrar> CreateDownloadLinkRegistrars()
    {
        if (OperatingSystem.IsWindows())
        {
            // One registry store is shared by every scheme's registrar. The display-name lambda
            // defers the lookup, so each Register call localizes the name in the current UI
            // language.
            var registry = new WindowsRegistryStore();
            return DownloadLinkScheme.All
                .Select(scheme => (IUrlSchemeAssociationRegistrar)new WindowsDownloadLinkRegistrar(
                    registry,
                    scheme,
                    () => DisplayNameOf(scheme)))
                .ToList();
        }

        if (OperatingSystem.IsLinux())
        {
            // Paths and the command runner are created once and shared by every scheme's Linux
            // registrar.
            var paths = LinuxAssociationPaths.CreateDefault();
            var runner = new ProcessExternalCommandRunner();
            return DownloadLinkScheme.All
                .Select(scheme => (IUrlSchemeAssociationRegistrar)new LinuxDownloadLinkRegistrar(paths, runner, scheme))
                .ToList();
        }

        // There is still one no-op registrar per scheme, so the list has the same length on every
        // platform.
        return DownloadLinkScheme.All
            .Select(scheme => (IUrlSchemeAssociationRegistrar)new NoOpUrlSchemeAssociationRegistrar(scheme))
            .ToList();
    }

    /// <summary>
    /// Only the three exact lowercase scheme names are mapped. Any other string, including a
    /// different casing such as MAGNET, throws ArgumentOutOfRangeException.
    /// </summary>
    public static string DisplayNameOf(string scheme) => scheme switch
    {
        "magnet" => L.T("磁力链接"),
        "ed2k" => L.T("电驴链接"),
        "thunder" => L.T("迅雷链接"),
        _ => throw new ArgumentOutOfRangeException(nameof(scheme), scheme, "未知的云下载链接协议。"),
    };
}
