using System.Text;

namespace Talrovik.Desktop.Platform.Startup;

/// <summary>
/// 按平台选择开机自启登记器：Linux 写 XDG autostart 项，其余平台为空实现。
/// </summary>
public static class LaunchAtLoginServices
{
    /// <summary>
    /// Resolve is passed as a delegate, not called here, so the path is read on each check or
    /// Register rather than fixed when the registrar is built.
    /// </summary>
    public static ILaunchAtLoginRegistrar CreateForCurrentPlatform() =>
        OperatingSystem.IsLinux()
            ? new XdgAutostartLaunchAtLogin(XdgAutostartLaunchAtLogin.DefaultDirectory(), AppExecutablePath.Resolve)
            : new NoOpLaunchAtLoginRegistrar();
}

/// <summary>
/// XDG autostart（$XDG_CONFIG_HOME/autostart/talrovik.desktop），登录时带 <see cref="StartupArguments.AutostartFlag"/> 启动。
/// </summary>
public sealed class XdgAutostartLaunchAtLogin : ILaunchAtLoginRegistrar
{
    public const string FileName = "talrovik.desktop";

    private readonly string _directory;
    private readonly Func<string> _executablePath;

    public XdgAutostartLaunchAtLogin(string directory, Func<string> executablePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentNullException.ThrowIfNull(executablePath);
        _directory = directory;
        _executablePath = executablePath;
    }

    public string EntryPath => Path.Combine(_directory, FileName);

    public bool IsEnabled => File.Exists(EntryPath);

    /// <summary>
    /// Compares the whole file text, so a moved executable or any hand edit of the entry counts as
    /// not registered.
    /// </summary>
    public bool IsRegisteredForCurrentExecutable =>
        IsEnabled && File.ReadAllText(EntryPath) == Content(_executablePath());

    public void Register()
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(EntryPath, Content(_executablePath()));
    }

    public void Unregister()
    {
        if (File.Exists(EntryPath)) File.Delete(EntryPath);
    }

    /// <summary>仅在已启用但指向别的可执行文件时重写。</summary>
    public bool TryRepair()
    {
        // A missing entry means autostart is off, and repair never turns it back on. Only an
        // existing entry with different content is rewritten.
        if (!IsEnabled || IsRegisteredForCurrentExecutable) return false;
        Register();
        return true;
    }

    public static string Content(string executablePath)
    {
        StringBuilder builder = new();
        builder.Append("[Desktop Entry]\n");
        builder.Append("Type=Application\n");
        builder.Append("Name=Talrovik\n");
        // The path is quoted so that a directory containing spaces stays one Exec argument ahead
        // of the flag.
        builder.Append($"Exec={AppExecutablePath.Quote(executablePath)} {StartupArguments.AutostartFlag}\n");
        builder.Append("Icon=talrovik\n");
        builder.Append("Terminal=false\n");
        builder.Append("X-GNOME-Autostart-enabled=true\n");
        return builder.ToString();
    }

    public static string DefaultDirectory()
    {
        string? configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // An empty XDG_CONFIG_HOME is treated like an unset one, so it falls back to ~/.config.
        if (string.IsNullOrEmpty(configHome))
            configHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
        return Path.Combine(configHome, "autostart");
    }
}

/// <summary>无自启实现的平台：始终未启用，修复无事可做。</summary>
public sealed class NoOpLaunchAtLoginRegistrar : ILaunchAtLoginRegistrar
{
    public bool IsEnabled => false;
    /// <summary>
    /// Reports true so that callers never see anything to repair on platforms without autostart.
    /// </summary>
    public bool IsRegisteredForCurrentExecutable => true;
    public bool TryRepair() => false;
    public void Register() { }
    public void Unregister() { }
}
