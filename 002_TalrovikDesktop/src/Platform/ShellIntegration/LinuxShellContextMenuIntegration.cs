/*
 * Adds the upload entry to Linux file-manager context menus. It writes one Nautilus script, plus
 * one KDE service-menu file in each service-menu directory, all under the data home. The
 * executable path and menu strings come from injectable providers that are called on every access,
 * so the script file name follows the current strings. Register first deletes every known script
 * name and then writes the current one. IsRegisteredForCurrentExecutable compares each file's text
 * exactly against freshly built text. TryRepair rewrites everything only when some entry exists
 * but does not match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Talrovik.Desktop.Platform.Startup;

namespace Talrovik.Desktop.Platform.ShellIntegration;

/// <summary>
/// Linux 文件管理器右键菜单集成：把条目写入 Nautilus 脚本目录与 KDE
/// 服务菜单目录。只写文本文件并设置文件权限，无条件编译。
///
/// 路径都可注入以便测试；生产默认 = $XDG_DATA_HOME(回退 ~/.local/share) +
/// 应用自身可执行文件路径。文件写 <c>File.WriteAllText</c>(UTF-8 无 BOM)。
/// </summary>
public sealed class LinuxShellContextMenuIntegration : IShellContextMenuIntegration
{
    private readonly string _dataHome;
    private readonly Func<string> _executablePathProvider;
    private readonly Func<ShellMenuStrings> _stringsProvider;

    public LinuxShellContextMenuIntegration(
        string? dataHome = null,
        Func<string>? executablePathProvider = null,
        Func<ShellMenuStrings>? stringsProvider = null)
    {
        // The data home is resolved once here, so a later change to the environment is not seen by
        // this instance.
        _dataHome = dataHome ?? LinuxFileManagerEntries.ResolveDataHome();
        _executablePathProvider = executablePathProvider ?? AppExecutablePath.Resolve;
        _stringsProvider = stringsProvider ?? ShellMenuStrings.ForCurrentUICulture;
    }

    /// <summary>Nautilus 脚本目录（可测试/排障）。</summary>
    public string NautilusScriptsDirectory => LinuxFileManagerEntries.NautilusScriptsDirectory(_dataHome);

    /// <summary>Nautilus 脚本文件完整路径（可测试/排障）。</summary>
    public string NautilusScriptPath =>
        Path.Combine(NautilusScriptsDirectory, LinuxFileManagerEntries.NautilusScriptFileName(_stringsProvider()));

    /// <summary>KDE 服务菜单文件完整路径列表（可测试/排障）。</summary>
    public IReadOnlyList<string> ServiceMenuPaths =>
        LinuxFileManagerEntries.ServiceMenuDirectories(_dataHome)
            .Select(d => Path.Combine(d, "talrovik-upload.desktop"))
            .ToArray();

    public bool IsSupported => true;

    /// <summary>
    /// True if any known script name or any service-menu file exists, so a leftover script under a
    /// non-current name still counts as registered.
    /// </summary>
    public bool IsRegistered =>
        AllNautilusScriptPaths().Any(File.Exists) || ServiceMenuPaths.Any(File.Exists);

    public bool IsRegisteredForCurrentExecutable
    {
        get
        {
            var exe = _executablePathProvider();
            // A missing or unreadable script reads as null here, so the current-name script must
            // exist and hold exactly the text built for this executable.
            if (ReadOrNull(NautilusScriptPath) != LinuxFileManagerEntries.BuildNautilusScript(exe))
            {
                return false;
            }
            foreach (var path in AllNautilusScriptPaths())
            {
                // Any other known script name still present fails the check, so only the script
                // for the current strings may exist.
                if (!string.Equals(path, NautilusScriptPath, StringComparison.Ordinal) && File.Exists(path))
                {
                    return false;
                }
            }

            var serviceMenu = LinuxFileManagerEntries.BuildServiceMenu(exe);
            // Every service-menu file must hold exactly the built text. All() is true for an empty
            // list of paths.
            return ServiceMenuPaths.All(p => ReadOrNull(p) == serviceMenu);
        }
    }

    public void Register()
    {
        var exe = _executablePathProvider();
        // WriteAllText does not create parent folders, so the directory must exist first.
        Directory.CreateDirectory(NautilusScriptsDirectory);
        // Removing every known name first leaves only the script for the current strings, for
        // example after the UI language changes.
        DeleteNautilusScripts();
        // The path is read once so that the write and the permission change hit the same file,
        // even if the strings provider would now return different strings.
        var path = NautilusScriptPath;
        File.WriteAllText(path, LinuxFileManagerEntries.BuildNautilusScript(exe));
        if (!OperatingSystem.IsWindows())
        {
            // 数字 0755：Nautilus 要求脚本可执行。
            File.SetUnixFileMode(path,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }

        var desktop = LinuxFileManagerEntries.BuildServiceMenu(exe);
        foreach (var sm in ServiceMenuPaths)
        {
            // The directory is created per file because each service-menu path may sit in a
            // different directory.
            Directory.CreateDirectory(Path.GetDirectoryName(sm)!);
            File.WriteAllText(sm, desktop);
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(sm,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            }
        }
    }

    public void Unregister()
    {
        // Removes every known script name, not only the current one. Missing files are skipped, so
        // repeated calls do not throw.
        DeleteNautilusScripts();
        foreach (var sm in ServiceMenuPaths)
        {
            if (File.Exists(sm))
            {
                File.Delete(sm);
            }
        }
    }

    public bool TryRepair()
    {
        // Does nothing when no entry exists or when all entries already match. Otherwise Register
        // rewrites every entry and the method reports true.
        if (!IsRegistered || IsRegisteredForCurrentExecutable)
        {
            return false;
        }
        Register();
        return true;
    }

    /// <summary>
    /// Lazily yields one path per known script name, built from the current scripts directory.
    /// </summary>
    private IEnumerable<string> AllNautilusScriptPaths()
    {
        foreach (var name in LinuxFileManagerEntries.AllNautilusScriptFileNames())
        {
            yield return Path.Combine(NautilusScriptsDirectory, name);
        }
    }

    private void DeleteNautilusScripts()
    {
        foreach (var path in AllNautilusScriptPaths())
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    private static string? ReadOrNull(string path)
    {
        try
        {
            // The file can vanish between Exists and ReadAllText, and the catch turns that into
            // null as well.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
