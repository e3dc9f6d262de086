/*
 * Resolves the per-user folders that hold the app's settings and local state, and builds fixed
 * file paths inside them. DataDir comes from the roaming application-data folder. LocalDataDir
 * reuses DataDir on Linux and macOS and uses the local application-data folder on Windows. The
 * file properties only build path strings, so EnsureDirectories must run before anything writes to
 * them.
 */
namespace Zalbelor.Net.Support;

public static class AppPaths
{
    private const string WindowsMacFolderName = "Talrovik";
    private const string LinuxFolderName = "talrovik";

    public static string DataDir { get; } = BuildDataDir();
    /// <summary>
    /// Static initializers run in declaration order, so DataDir is already set when
    /// BuildLocalDataDir reads it on Linux or macOS.
    /// </summary>
    public static string LocalDataDir { get; } = BuildLocalDataDir();
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string SessionFile => Path.Combine(LocalDataDir, "session.bin");
    public static string SavedLoginFile => Path.Combine(LocalDataDir, "saved_login.bin");
    public static string SavedAccountsFile => Path.Combine(LocalDataDir, "saved_accounts.bin");
    public static string LoginHistoryFile => Path.Combine(LocalDataDir, "login_history.bin");
    public static string ToastLogoFile => Path.Combine(LocalDataDir, "toast-logo.png");
    public static string ToastIconDir => Path.Combine(LocalDataDir, "toast-icons");

    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(DataDir);
        // On Linux and macOS this is the same folder as DataDir, and creating a folder that
        // already exists does nothing.
        Directory.CreateDirectory(LocalDataDir);
    }

    // DoNotVerify: on a fresh profile ~/.config may not exist yet; without it the path comes back empty (relative to the working directory).
    private static string BuildDataDir()
    {
        var folderName = OperatingSystem.IsLinux() ? LinuxFolderName : WindowsMacFolderName;
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        return Path.Combine(appData, folderName);
    }

    private static string BuildLocalDataDir()
    {
        // On these platforms, settings and local files such as the session and saved logins share
        // one folder.
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) return DataDir;
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
        return Path.Combine(local, WindowsMacFolderName);
    }
}
