/*
 * Registers the app's own URL scheme under the current user's Classes key. Register overwrites the
 * display name, URL Protocol marker, icon and open command without checking who set them, and
 * Unregister deletes the whole scheme key; both then notify the shell. IsRegisteredFor compares
 * the stored command with the one this executable path would produce.
 */
namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// Windows 下的 <c>talrovik://</c> 协议关联。
/// <para>
/// 所有写入都落在 <c>HKCU\Software\Classes</c>（当前用户），无需管理员权限。
/// </para>
/// </summary>
public sealed class WindowsProtocolRegistrar : IProtocolRegistrar
{
    public const string ClassesRoot = @"Software\Classes";
    public const string ProtocolDisplayName = "URL:lanmeTro Protocol";
    public const string UrlProtocolValueName = "URL Protocol";

    private readonly IRegistryStore _registry;
    private readonly Action _notifyShell;

    public WindowsProtocolRegistrar(IRegistryStore registry, Action? notifyShell = null)
    {
        ArgumentNullException.ThrowIfNull(registry);
        _registry = registry;
        _notifyShell = notifyShell ?? WindowsShellNotifier.NotifyAssociationChanged;
    }

    public string Scheme => "talrovik";

    public string ProtocolKeyPath => ClassesRoot + @"\" + Scheme;
    public string CommandKeyPath => ProtocolKeyPath + @"\shell\open\command";
    public string DefaultIconKeyPath => ProtocolKeyPath + @"\DefaultIcon";

    /// <summary>命令行值，如 <c>"C:\...\app.exe" "%1"</c>。</summary>
    public static string CommandValue(string executablePath) => "\"" + executablePath + "\" \"%1\"";
    /// <summary>
    /// Icon resource index 0 of the executable.
    /// </summary>
    public static string DefaultIconValue(string executablePath) => executablePath + ",0";

    public bool IsRegisteredFor(string executablePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(executablePath);
        var command = _registry.GetValue(CommandKeyPath, string.Empty);
        // A missing key or an empty default value means not registered.
        if (string.IsNullOrEmpty(command))
        {
            return false;
        }

        // The comparison is case-insensitive. For C:\App\app.exe the expected value is
        // "C:\App\app.exe" "%1".
        return string.Equals(command, CommandValue(executablePath), StringComparison.OrdinalIgnoreCase);
    }

    public void Register(string executablePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(executablePath);
        _registry.SetValue(ProtocolKeyPath, string.Empty, ProtocolDisplayName);
        // The empty URL Protocol value is what marks the key as a URL scheme rather than a file
        // type.
        _registry.SetValue(ProtocolKeyPath, UrlProtocolValueName, string.Empty);
        _registry.SetValue(DefaultIconKeyPath, string.Empty, DefaultIconValue(executablePath));
        _registry.SetValue(CommandKeyPath, string.Empty, CommandValue(executablePath));
        _notifyShell();
    }

    public void Unregister()
    {
        _registry.DeleteKey(ProtocolKeyPath);
        _notifyShell();
    }
}
