/*
 * Makes the app's ProgID the handler for .torrent under the current user's Classes key. Register
 * writes the ProgID's name, icon and command, saves any other ProgID the extension named into the
 * app's ProgID key, then points the extension at it. Relinquish acts only while the extension
 * still names the ProgID, and either restores the saved ProgID or clears the extension's default
 * value. Status prefers Explorer's UserChoice over the extension key, and both Register and
 * Relinquish end with a shell notification.
 */
using System.Runtime.Versioning;

namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 将本程序注册为 Windows 上 <c>.torrent</c> 文件的默认打开方式
/// （<c>HKCU\Software\Classes\.torrent</c>），与 <c>talrovik://</c> 协议关联并列
/// 的系统集成。
/// <para>
/// ProgID 名为 <c>Talrovik.Torrent</c>，图标取可执行文件资源索引 <c>,1</c>。
/// 登记前把 <c>.torrent</c> 原有的默认 ProgID 备案，下线时恢复。
/// </para>
/// </summary>
public sealed class WindowsTorrentAssociationRegistrar : IFileAssociationRegistrar
{
    /// <summary>我们的 ProgID 名。</summary>
    public const string ProgId = "Talrovik.Torrent";

    /// <summary>
    /// 备案值名：记录覆盖前 <c>.torrent</c> 的默认值，下线时恢复。
    /// </summary>
    public const string PrevProgIdValueName = "PrevProgId";

    /// <summary>被关联的扩展名。</summary>
    public const string TorrentExtension = ".torrent";

    /// <summary>
    /// 用户在 Explorer 中改写了打开方式时，Windows 将选择写入此键；
    /// 本类只读取、绝不写入。
    /// </summary>
    public const string UserChoiceKeyPath =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + TorrentExtension + @"\UserChoice";

    /// <summary><see cref="UserChoiceKeyPath"/> 里记录默认打开方式的 <c>ProgId</c> 值名。</summary>
    public const string UserChoiceValueName = "ProgId";

    /// <summary>ProgID 的显示名（已本地化）。</summary>
    public static string ProgIdDisplayName => Localization.L.T("BT 种子文件");

    private readonly IRegistryStore _registry;
    private readonly Action _notifyShell;

    public WindowsTorrentAssociationRegistrar(IRegistryStore registry, Action? notifyShell = null)
    {
        ArgumentNullException.ThrowIfNull(registry);
        _registry = registry;
        _notifyShell = notifyShell ?? WindowsShellNotifier.NotifyAssociationChanged;
    }

    public string Extension => TorrentExtension;

    /// <summary>
    /// All paths here are fixed, so instances differ only in their store and notifier.
    /// </summary>
    public static string ExtensionKeyPath => @"Software\Classes\.torrent";
    public static string ProgIdKeyPath => @"Software\Classes\" + ProgId;
    public static string CommandKeyPath => ProgIdKeyPath + @"\shell\open\command";
    public static string DefaultIconKeyPath => ProgIdKeyPath + @"\DefaultIcon";

    /// <summary>命令行值，如 <c>"C:\...\app.exe" "%1"</c>（与 <see cref="WindowsProtocolRegistrar.CommandValue"/> 同构）。</summary>
    public static string CommandValue(string executablePath) => "\"" + executablePath + "\" \"%1\"";

    /// <summary>种子文件类型的图标资源索引：<c>,1</c>。</summary>
    public static string DefaultIconValue(string executablePath) => executablePath + ",1";

    public FileAssociationStatus GetStatus()
    {
        // 优先采信 UserChoice：这是 Explorer"打开方式"对话框写下的记录。
        var userChoice = _registry.GetValue(UserChoiceKeyPath, UserChoiceValueName);
        // A non-empty UserChoice decides on its own: a choice naming another ProgID reports
        // OverriddenByOtherApp even if the extension key still points here.
        if (!string.IsNullOrEmpty(userChoice))
        {
            return StringComparer.OrdinalIgnoreCase.Equals(userChoice, ProgId)
                ? FileAssociationStatus.Default
                : FileAssociationStatus.OverriddenByOtherApp;
        }

        var currentProgId = _registry.GetValue(ExtensionKeyPath, string.Empty);
        // A missing extension key gives null, which never equals the ProgID, so the result is
        // NotDefault.
        return StringComparer.OrdinalIgnoreCase.Equals(currentProgId, ProgId)
            ? FileAssociationStatus.Default
            : FileAssociationStatus.NotDefault;
    }

    public void Register(string executablePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(executablePath);

        // 先写 ProgID 自身，再把扩展名指向它。
        _registry.SetValue(ProgIdKeyPath, string.Empty, ProgIdDisplayName);
        // Icon resource index 1, unlike the index 0 used by the URL-scheme registrars.
        _registry.SetValue(DefaultIconKeyPath, string.Empty, DefaultIconValue(executablePath));
        _registry.SetValue(CommandKeyPath, string.Empty, CommandValue(executablePath));

        // Read before the extension is overwritten. If .torrent pointed at another ProgID, that
        // name is saved as PrevProgId. If it is empty or already names our ProgID in any casing,
        // an earlier backup is kept unchanged.
        var currentProgId = _registry.GetValue(ExtensionKeyPath, string.Empty);
        if (!string.IsNullOrEmpty(currentProgId) &&
            !StringComparer.OrdinalIgnoreCase.Equals(currentProgId, ProgId))
        {
            _registry.SetValue(ProgIdKeyPath, PrevProgIdValueName, currentProgId);
        }

        // The extension is retargeted only after the ProgID's command exists, so the shell never
        // follows it to a key without a command.
        _registry.SetValue(ExtensionKeyPath, string.Empty, ProgId);
        _notifyShell();
    }

    public void Relinquish()
    {
        // 仅当扩展名关联仍是我们的登记时才还原 —— 绝不覆盖已被其它程序接管的项。
        var currentProgId = _registry.GetValue(ExtensionKeyPath, string.Empty);
        // Null or a different ProgID leaves everything as it is, including the saved PrevProgId
        // value.
        if (!StringComparer.OrdinalIgnoreCase.Equals(currentProgId, ProgId))
        {
            return;
        }

        var prevProgId = _registry.GetValue(ProgIdKeyPath, PrevProgIdValueName);
        // A backup equal to our own ProgID is ignored, so restoring can never point the extension
        // back at itself.
        if (!string.IsNullOrEmpty(prevProgId) &&
            !StringComparer.OrdinalIgnoreCase.Equals(prevProgId, ProgId))
        {
            _registry.SetValue(ExtensionKeyPath, string.Empty, prevProgId);
        }
        else
        {
            // 登记前扩展名本无关联 —— 清空默认值即可，
            // 因 ExtensionKeyPath 可能还承载其他值，不能整键删除。
            _registry.DeleteValue(ExtensionKeyPath, string.Empty);
        }

        // Only the backup value is removed. The Talrovik.Torrent ProgID key and its command are
        // left in place.
        _registry.DeleteValue(ProgIdKeyPath, PrevProgIdValueName);
        _notifyShell();
    }
}
