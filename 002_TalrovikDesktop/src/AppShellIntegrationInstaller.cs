using Talrovik.Desktop.Platform.Association;
using Talrovik.Desktop.Platform.ShellIntegration;
using Talrovik.Desktop.Platform.Startup;

namespace Talrovik.Desktop;

/// <summary>
/// 启动期 OS 集成自修复编排（协议 / 关联 / 自启 / 右键菜单）。
/// </summary>
/// <remarks>
/// 各项集成<b>各自独立</b>保护：其中一项失败时单项吞掉失败并计入报告，不影响其余项。
/// 依赖全部可注入。
/// </remarks>
public sealed class AppShellIntegrationInstaller
{
    private readonly IProtocolRegistrar _protocol;
    private readonly IFileAssociationRegistrar _torrentAssociation;
    private readonly ILaunchAtLoginRegistrar _launchAtLogin;
    private readonly IShellContextMenuIntegration _shellMenu;
    private readonly Func<string> _executablePath;
    private readonly Func<bool> _torrentAssociationEnabled;
    private readonly IReadOnlyList<IUrlSchemeAssociationRegistrar> _downloadLinks;
    private readonly Func<bool> _downloadLinkAssociationEnabled;

    public AppShellIntegrationInstaller(
        IProtocolRegistrar protocol,
        IFileAssociationRegistrar torrentAssociation,
        ILaunchAtLoginRegistrar launchAtLogin,
        IShellContextMenuIntegration shellMenu,
        Func<string> executablePath,
        Func<bool> torrentAssociationEnabled,
        IReadOnlyList<IUrlSchemeAssociationRegistrar>? downloadLinks = null,
        Func<bool>? downloadLinkAssociationEnabled = null)
    {
        ArgumentNullException.ThrowIfNull(protocol);
        ArgumentNullException.ThrowIfNull(torrentAssociation);
        ArgumentNullException.ThrowIfNull(launchAtLogin);
        ArgumentNullException.ThrowIfNull(shellMenu);
        ArgumentNullException.ThrowIfNull(executablePath);
        ArgumentNullException.ThrowIfNull(torrentAssociationEnabled);
        _protocol = protocol;
        _torrentAssociation = torrentAssociation;
        _launchAtLogin = launchAtLogin;
        _shellMenu = shellMenu;
        _executablePath = executablePath;
        _torrentAssociationEnabled = torrentAssociationEnabled;
        // The enabled predicate is required only when at least one URL-scheme registrar is
        // supplied. With none, a missing predicate is replaced by one that always returns false.
        if (downloadLinks is { Count: > 0 }) ArgumentNullException.ThrowIfNull(downloadLinkAssociationEnabled);
        _downloadLinks = downloadLinks ?? Array.Empty<IUrlSchemeAssociationRegistrar>();
        _downloadLinkAssociationEnabled = downloadLinkAssociationEnabled ?? (static () => false);
    }

    /// <summary>同步执行各项集成；单项失败被吞并计入报告。</summary>
    public ShellIntegrationInstallReport Install()
    {
        string exe;
        var failures = new List<string>();
        // Every registration below needs this path, so it is resolved once and shared by all
        // steps.
        try { exe = _executablePath(); }
        catch (Exception ex)
        {
            // 没有可执行路径就无从注册——整体跳过（记失败，不抛出）
            failures.Add($"解析可执行文件路径失败：{ex.GetType().Name}: {ex.Message}");
            // Without a path no step runs and every flag is false, including the download-link
            // flag in the last position.
            return new(false, false, false, false, false, failures, false);
        }

        bool protocolOk = Guard(failures, "talrovik:// 协议自检", () =>
        {
            // protocolOk is true only when this run actually wrote a registration. An existing
            // registration for this exe yields false, just as a failure does.
            if (_protocol.IsRegisteredFor(exe)) return false;     // 已注册到当前路径→不动
            _protocol.Register(exe);
            return true;
        });

        bool torrentOk = Guard(failures, ".torrent 关联同步", () =>
        {
            // The switch is read at install time and passed to Sync, so the same call runs whether
            // the association is enabled or disabled.
            _torrentAssociation.Sync(_torrentAssociationEnabled(), exe);
            return true;
        });

        // 下载链接协议关联——与 .torrent 同口径按开关同步。
        bool downloadLinksOk = _downloadLinks.Count > 0;
        foreach (var registrar in _downloadLinks)
        {
            // The scheme is captured outside the lambda so that each failure label names its own
            // scheme.
            var scheme = registrar.Scheme;
            downloadLinksOk &= Guard(failures, $"{scheme}: 协议关联同步", () =>
            {
                registrar.Sync(_downloadLinkAssociationEnabled(), exe);
                return true;
            });
        }

        // The flag is TryRepair's own return value, or false if it throws.
        bool autoStartRepaired = Guard(failures, "开机自启自修复",
            _launchAtLogin.TryRepair);

        // 右键菜单（仅在平台支持时）
        bool menuRegistered = false, menuRepaired = false;
        // On an unsupported platform both menu flags stay false and no failure message is added.
        if (_shellMenu.IsSupported)
        {
            menuRegistered = Guard(failures, "右键菜单注册", () =>
            {
                _shellMenu.Register();
                return true;
            });
            // Repair still runs when registration failed, because each step is guarded separately.
            menuRepaired = Guard(failures, "右键菜单自修复", _shellMenu.TryRepair);
        }

        return new ShellIntegrationInstallReport(protocolOk, torrentOk, autoStartRepaired,
            menuRegistered, menuRepaired, failures, downloadLinksOk);
    }

    /// <summary>后台线程执行 <see cref="Install"/>（自修复不跑在 UI 线程）。</summary>
    public Task<ShellIntegrationInstallReport> InstallAsync(CancellationToken ct = default) =>
        Task.Run(Install, ct);

    /// <summary>异常包围：任一外部依赖抛异常都记入失败列表，不向外传递。</summary>
    private static bool Guard(List<string> failures, string what, Func<bool> step)
    {
        try { return step(); }
        catch (Exception ex)
        {
            // The entry combines the step label, the exception type name and its message. The
            // exception is not rethrown.
            failures.Add($"{what}失败：{ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
