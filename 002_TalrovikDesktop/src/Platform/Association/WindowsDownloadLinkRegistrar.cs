/*
 * Registers the app as the handler for one download-link URL scheme in the current user's
 * registry. Register writes the app's ProgID key and the Capabilities and RegisteredApplications
 * entries, then points the scheme's open command at the executable, saving a foreign command in
 * the ProgID key first. Relinquish restores or deletes the scheme key only if its command still
 * matches the recorded one, then removes the ProgID key and the UrlAssociations value. The ProgID
 * key's OwnedCommand value is the shared state that decides ownership, and both methods end by
 * notifying the shell.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 写入 Windows 协议关联的语义。
/// <para>
/// 所有写入都落在 <c>HKCU</c>（当前用户），无需管理员权限。ProgID 名用
/// <c>Talrovik.&lt;Scheme&gt;</c>，命令行写
/// <c>"&lt;app&gt;" "%1"</c>，与 <see cref="WindowsProtocolRegistrar"/> 的注册约定一致。
/// </para>
/// <para>
/// 认领时把当前默认命令行备案到我们的 ProgID 键，并记下我们写入的完整命令行；
/// 下线时只在当前仍为我们时恢复这些值 —— 绝不触碰别的软件。<b>本类只写 HKCU 键</b>，
/// UserChoice 只读。
/// </para>
/// </summary>
public sealed class WindowsDownloadLinkRegistrar : IUrlSchemeAssociationRegistrar
{
    /// <summary>我们的 ProgID 前缀，如 <c>Talrovik.Magnet</c>。</summary>
    public const string ProgIdPrefix = "Talrovik.";

    /// <summary>备案的前一个默认命令行的值名。</summary>
    public const string PrevCommandValueName = "PrevCommand";

    /// <summary>我们认领的完整命令行的值名。</summary>
    public const string OwnedCommandValueName = "OwnedCommand";

    /// <summary>Capabilities 根：ApplicationName/ApplicationDescription 所在键。</summary>
    public const string CapabilitiesKeyPath = @"Software\Talrovik\Capabilities";

    /// <summary>UrlAssociations：协议到 ProgID 的映射表。</summary>
    public const string UrlAssociationsKeyPath = @"Software\Talrovik\Capabilities\UrlAssociations";

    /// <summary>RegisteredApplications 注册表。</summary>
    public const string RegisteredApplicationsKeyPath = @"Software\RegisteredApplications";

    /// <summary>RegisteredApplications 下的值名。</summary>
    public const string RegisteredApplicationName = "lanmeTro";

    private readonly IRegistryStore _registry;
    private readonly Action _notifyShell;
    private readonly Func<string> _displayNameProvider;
    
    /// <summary>Capabilities 的应用名。</summary>
    public static string CapabilitiesApplicationName => Localization.L.T("115生活");
    /// <summary>Capabilities 的应用描述。</summary>
    public static string CapabilitiesApplicationDescription => Localization.L.T("115生活 云下载");

    /// <summary>固定显示名入口。<paramref name="displayName"/> 是协议显示名，如 "磁力链接"。</summary>
    public WindowsDownloadLinkRegistrar(
        IRegistryStore registry,
        string scheme,
        string displayName,
        Action? notifyShell = null)
        : this(registry, scheme, DisplayNameOf(displayName), notifyShell)
    {
    }

    /// <summary>
    /// 显示名 provider 入口：每次 <see cref="Register"/> 时求值，使运行中切换界面语言
    /// 后再次注册即用新名字。
    /// </summary>
    public WindowsDownloadLinkRegistrar(
        IRegistryStore registry,
        string scheme,
        Func<string> displayNameProvider,
        Action? notifyShell = null)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentException.ThrowIfNullOrEmpty(scheme);
        ArgumentNullException.ThrowIfNull(displayNameProvider);
        _registry = registry;
        // Without an explicit notifier, every change is followed by the shell broadcast.
        _notifyShell = notifyShell ?? WindowsShellNotifier.NotifyAssociationChanged;
        _displayNameProvider = displayNameProvider;
        Scheme = scheme;
    }

    /// <summary>
    /// Wraps a fixed name in a delegate so both constructors share one field. The empty check runs
    /// here, before the chained constructor body.
    /// </summary>
    private static Func<string> DisplayNameOf(string displayName)
    {
        ArgumentException.ThrowIfNullOrEmpty(displayName);
        return () => displayName;
    }

    public string Scheme { get; }

    public string ProgId => ProgIdOf(Scheme);
    public string SchemeKeyPath => @"Software\Classes\" + Scheme;
    public string SchemeCommandKeyPath => SchemeKeyPath + @"\shell\open\command";
    public string SchemeDefaultIconKeyPath => SchemeKeyPath + @"\DefaultIcon";

    public string ProgIdKeyPath => @"Software\Classes\" + ProgId;
    public string ProgIdCommandKeyPath => ProgIdKeyPath + @"\shell\open\command";
    public string ProgIdDefaultIconKeyPath => ProgIdKeyPath + @"\DefaultIcon";

    /// <summary>UserChoice 键即 Windows 持久化 "默认打开方式"；本类只读，绝不写。</summary>
    public string UserChoiceKeyPath =>
        @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\" + Scheme + @"\UserChoice";

    /// <summary>ProgID 名，如 <c>magnet --> Talrovik.Magnet</c>。</summary>
    public static string ProgIdOf(string scheme)
    {
        // A one-character scheme yields the prefix plus that single upper-cased letter.
        ArgumentException.ThrowIfNullOrEmpty(scheme);
        // Example: "MAGNET" becomes "Talrovik.Magnet". Only the first character is upper-cased,
        // and the rest is lower-cased invariantly.
        return ProgIdPrefix + char.ToUpperInvariant(scheme[0]).ToString(CultureInfo.InvariantCulture) +
               scheme.Substring(1).ToLowerInvariant();
    }

    /// <summary>命令行值，如 <c>"C:\...\app.exe" "%1"</c>。</summary>
    public static string CommandValue(string executablePath) => "\"" + executablePath + "\" \"%1\"";
    /// <summary>
    /// Icon resource index 0 of the executable, for example C:\App\app.exe,0.
    /// </summary>
    public static string DefaultIconValue(string executablePath) => executablePath + ",0";

    public FileAssociationStatus GetStatus()
    {
        // 优先采信 UserChoice：用户设了默认打开方式就以它为准。
        var userChoice = _registry.GetValue(UserChoiceKeyPath, "ProgId");
        // A set UserChoice decides on its own: one naming another ProgID reports
        // OverriddenByOtherApp even if the scheme command is ours.
        if (!string.IsNullOrEmpty(userChoice))
        {
            return StringComparer.OrdinalIgnoreCase.Equals(userChoice, ProgId)
                ? FileAssociationStatus.Default
                : FileAssociationStatus.OverriddenByOtherApp;
        }

        // 没有 UserChoice：回退到协议键命令行判定。
        var command = _registry.GetValue(SchemeCommandKeyPath, string.Empty);
        // The comparison is against the recorded OwnedCommand rather than a freshly built command,
        // so a command written for an older executable path still counts as ours.
        return IsOwnedByUs(command)
            ? FileAssociationStatus.Default
            : FileAssociationStatus.NotDefault;
    }

    // -- 注册 -------------------------------------------------------------

    public void Register(string executablePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(executablePath);
        var commandValue = CommandValue(executablePath);
        var iconValue = DefaultIconValue(executablePath);
        // Read once, so the ProgID and scheme descriptions written below use the same name.
        var displayName = _displayNameProvider();

        // The ProgID gets its display name, icon and command before anything points at it.
        _registry.SetValue(ProgIdKeyPath, string.Empty, displayName);
        _registry.SetValue(ProgIdDefaultIconKeyPath, string.Empty, iconValue);
        _registry.SetValue(ProgIdCommandKeyPath, string.Empty, commandValue);

        _registry.SetValue(CapabilitiesKeyPath, "ApplicationName", CapabilitiesApplicationName);
        _registry.SetValue(CapabilitiesKeyPath, "ApplicationDescription", CapabilitiesApplicationDescription);

        _registry.SetValue(UrlAssociationsKeyPath, Scheme, ProgId);

        // RegisteredApplications points at the Capabilities key, which in turn lists this scheme
        // under UrlAssociations.
        _registry.SetValue(RegisteredApplicationsKeyPath, RegisteredApplicationName, CapabilitiesKeyPath);

        // Ownership is tested before OwnedCommand is updated at the end. On a first registration
        // no OwnedCommand exists, so any existing command counts as foreign and is saved as
        // PrevCommand. When re-registering from a new path, the command still equals the old
        // OwnedCommand, so it is treated as ours and no backup is taken.
        var currentScheme = _registry.GetValue(SchemeCommandKeyPath, string.Empty);
        if (string.IsNullOrEmpty(currentScheme))
        {
            // 协议键不存在 —— 建出最小可用项，使 "magnet:?xt=..." 落到本机。
            _registry.SetValue(SchemeKeyPath, string.Empty, @"URL:" + displayName);
            _registry.SetValue(SchemeKeyPath, WindowsProtocolRegistrar.UrlProtocolValueName, string.Empty);
            _registry.SetValue(SchemeDefaultIconKeyPath, string.Empty, iconValue);
        }
        else if (!IsOwnedByUs(currentScheme))
        {
            // 备案当前默认命令行（通常属于其他下载客户端），下线时恢复。
            _registry.SetValue(ProgIdKeyPath, PrevCommandValueName, currentScheme);
        }
        else if (string.IsNullOrEmpty(_registry.GetValue(ProgIdKeyPath, PrevCommandValueName)))
        {
            // 已是我们的登记且无备案：刷新描述。
            _registry.SetValue(SchemeKeyPath, string.Empty, @"URL:" + displayName);
        }

        // The scheme command and OwnedCommand are written with the same value, so IsOwnedByUs
        // keeps matching until another program changes the command.
        _registry.SetValue(SchemeCommandKeyPath, string.Empty, commandValue);
        _registry.SetValue(ProgIdKeyPath, OwnedCommandValueName, commandValue);

        _notifyShell();
    }

    // -- 下线 ---------------------------------------------------------------

    public void Relinquish()
    {
        // 只在当前默认仍是我们的登记时才还原协议键 —— 绝不覆盖别的软件注册的默认项。
        var currentScheme = _registry.GetValue(SchemeCommandKeyPath, string.Empty);
        // A missing command, or one that differs from OwnedCommand, leaves the scheme key
        // untouched.
        if (IsOwnedByUs(currentScheme))
        {
            // With a saved PrevCommand, only the open command is put back. Without one, no earlier
            // command was recorded, so the whole scheme key tree is deleted.
            var prevScheme = _registry.GetValue(ProgIdKeyPath, PrevCommandValueName);
            if (!string.IsNullOrEmpty(prevScheme))
            {
                _registry.SetValue(SchemeCommandKeyPath, string.Empty, prevScheme);
            }
            else
            {
                _registry.DeleteKey(SchemeKeyPath);
            }
        }

        // ProgID 键始终是我们自己的记录 —— 下线即删除。
        _registry.DeleteKey(ProgIdKeyPath);
        // Deleting the ProgID key also drops OwnedCommand and PrevCommand, so a later GetStatus
        // reports NotDefault unless UserChoice says otherwise. The Capabilities and
        // RegisteredApplications values stay because every scheme's registrar writes to the same
        // keys.
        _registry.DeleteValue(UrlAssociationsKeyPath, Scheme);
        _notifyShell();
    }

    /// <summary>
    /// 判定某命令行是否属于本程序：对比 ProgID 键里认领时记的完整命令行
    /// （<see cref="OwnedCommandValueName"/>），忽略大小写。
    /// </summary>
    private bool IsOwnedByUs(string? command)
    {
        // Null or empty never counts as ours.
        if (string.IsNullOrEmpty(command))
        {
            return false;
        }

        // Without a recorded OwnedCommand nothing is ours, even a command identical to
        // CommandValue of this executable.
        var ownedCommand = _registry.GetValue(ProgIdKeyPath, OwnedCommandValueName);
        return !string.IsNullOrEmpty(ownedCommand) &&
               string.Equals(command, ownedCommand, StringComparison.OrdinalIgnoreCase);
    }
}
