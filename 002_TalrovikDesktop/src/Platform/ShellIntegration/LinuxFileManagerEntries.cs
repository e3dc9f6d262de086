/*
 * Produces the paths and file contents for an Upload entry in the Linux file manager context menu:
 * a Nautilus script, whose file name is the menu text, and a KDE service menu for both the KF6 and
 * KF5 directories. Both entries launch the executable with --upload and the selected files.
 * ShellLanguage maps a culture to one of three menu-text language codes.
 */
using System.Globalization;
using Talrovik.Desktop.Platform.Startup;

namespace Talrovik.Desktop.Platform.ShellIntegration;

/// <summary>
/// Linux 文件管理器右键「上传」条目的路径与内容：Nautilus 脚本、KDE 服务菜单。
/// </summary>
public static class LinuxFileManagerEntries
{
    /// <summary>
    /// An unset or empty XDG_DATA_HOME falls back to ~/.local/share.
    /// </summary>
    public static string ResolveDataHome()
    {
        string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        return string.IsNullOrEmpty(dataHome)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
            : dataHome;
    }

    public static string NautilusScriptsDirectory(string dataHome) => Path.Combine(dataHome, "nautilus", "scripts");

    /// <summary>Nautilus 以脚本文件名作菜单文字。</summary>
    public static string NautilusScriptFileName(ShellMenuStrings strings) => strings.UploadMenuItem;

    /// <summary>
    /// Yields the script name for each of the three languages, in zh-Hans, zh-Hant, en order.
    /// </summary>
    public static IEnumerable<string> AllNautilusScriptFileNames() =>
        new[] { ShellMenuStrings.ZhHans, ShellMenuStrings.ZhHant, ShellMenuStrings.En }.Select(NautilusScriptFileName);

    /// <summary>KF6 与 KF5 的服务菜单目录。</summary>
    public static IReadOnlyList<string> ServiceMenuDirectories(string dataHome) =>
        [Path.Combine(dataHome, "kio", "servicemenus"), Path.Combine(dataHome, "kservices5", "ServiceMenus")];

    /// <summary>
    /// The exec line replaces the shell, and "$@" forwards every selected path after --upload.
    /// </summary>
    public static string BuildNautilusScript(string executablePath) =>
        "#!/bin/sh\nexec " + AppExecutablePath.Quote(executablePath) + " --upload \"$@\"\n";

    /// <summary>
    /// %F expands to the selected local files, and Name[zh_TW] and Name[en] give the localized menu
    /// labels.
    /// </summary>
    public static string BuildServiceMenu(string executablePath) =>
        "[Desktop Entry]\nType=Service\nMimeType=all/all;\nX-KDE-ServiceTypes=KonqPopupMenu/Plugin\nActions=talrovikUpload;\n\n" +
        "[Desktop Action talrovikUpload]\n" +
        "Name=" + ShellMenuStrings.ZhHans.UploadMenuItem + "\n" +
        "Name[zh_TW]=" + ShellMenuStrings.ZhHant.UploadMenuItem + "\n" +
        "Name[en]=" + ShellMenuStrings.En.UploadMenuItem + "\n" +
        "Icon=talrovik\n" +
        "Exec=" + AppExecutablePath.Quote(executablePath) + " --upload %F\n";
}

/// <summary>把文化归一为 Shell 文案的语言代码（zh-Hans / zh-Hant / en）。</summary>
public static class ShellLanguage
{
    /// <summary>
    /// Names starting with "zh-Hant", plus zh-TW, zh-HK and zh-MO, map to zh-Hant; any other name
    /// not starting with "en", such as "fr-FR", maps to zh-Hans.
    /// </summary>
    public static string Normalize(CultureInfo culture)
    {
        string name = culture.Name;
        if (name.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "en";
        if (name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)
            || name is "zh-TW" or "zh-HK" or "zh-MO") return "zh-Hant";
        return "zh-Hans";
    }
}
