/*
 * Writes the upload verb values from WindowsContextMenuEntries into the current user's registry
 * hive, then tells the shell that associations changed. Status is read back from the registry.
 * IsRegistered only needs both command values to exist, while IsRegisteredForCurrentExecutable
 * compares every expected value. TryRepair combines the two and rewrites only when the verb is
 * registered but out of date. Read errors count as missing values.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Talrovik.Desktop.Platform.Startup;
using Microsoft.Win32;

namespace Talrovik.Desktop.Platform.ShellIntegration;

/// <summary>
/// Windows 右键菜单集成：把资源管理器的文件/目录级菜单条目写到 HKCU 当前用户
/// 路径，并通知 shell32 刷新关联。
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsShellContextMenuIntegration : IShellContextMenuIntegration
{
    /// <summary>
    /// Event id passed to SHChangeNotify to report that associations changed.
    /// </summary>
    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    /// <summary>
    /// Flag saying the item arguments are ID lists. Both item arguments are passed as null.
    /// </summary>
    private const uint SHCNF_IDLIST = 0;

    private readonly Func<string> _executablePathProvider;
    private readonly Func<ShellMenuStrings> _stringsProvider;

    public WindowsShellContextMenuIntegration(
        Func<string>? executablePathProvider = null,
        Func<ShellMenuStrings>? stringsProvider = null)
    {
        _executablePathProvider = executablePathProvider ?? AppExecutablePath.Resolve;
        _stringsProvider = stringsProvider ?? ShellMenuStrings.ForCurrentUICulture;
    }

    public bool IsSupported => true;

    /// <summary>文件与目录两类条目的命令值都存在时视为已注册。不判路径是否吻合(见
    /// <see cref="IsRegisteredForCurrentExecutable"/>)。</summary>
    public bool IsRegistered
    {
        get
        {
            foreach (var verbKey in WindowsContextMenuEntries.VerbKeyPaths)
            {
                // Only the default value of each command subkey is checked, so the title, icon or
                // path may differ.
                if (ReadValueOrNull(verbKey + @"\command", string.Empty) == null)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>全部注册值都与当前可执行文件应写入的值一致时为真。</summary>
    public bool IsRegisteredForCurrentExecutable
    {
        get
        {
            // The strings are read once per check, so all compared values use one language.
            var strings = _stringsProvider();
            foreach (var entry in WindowsContextMenuEntries.Build(_executablePathProvider(), strings))
            {
                // The comparison ignores case, so a path that differs only in letter case still
                // matches. A missing value reads as null and fails.
                if (!string.Equals(
                        ReadValueOrNull(entry.SubKeyPath, entry.ValueName),
                        entry.Value,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }
    }

    public void Register()
    {
        var strings = _stringsProvider();
        foreach (var entry in WindowsContextMenuEntries.Build(_executablePathProvider(), strings))
        {
            // CreateSubKey also opens an existing key, so re-registering overwrites values in
            // place. Each key is disposed at the end of its loop iteration.
            using var key = Registry.CurrentUser.CreateSubKey(entry.SubKeyPath, writable: true)
                ?? throw new InvalidOperationException($"无法创建注册表键 HKCU\\{entry.SubKeyPath}。");
            key.SetValue(entry.ValueName, entry.Value, RegistryValueKind.String);
        }

        // One notification is sent after all values are written, not one per value.
        NotifyShell();
    }

    public void Unregister()
    {
        foreach (var verbKey in WindowsContextMenuEntries.VerbKeyPaths)
        {
            // Deleting the verb key tree also removes its command subkey. Missing keys are
            // ignored, so Unregister can be repeated.
            Registry.CurrentUser.DeleteSubKeyTree(verbKey, throwOnMissingSubKey: false);
        }

        NotifyShell();
    }

    /// <summary>
    /// 菜单已启用但注册值与当前可执行文件不一致时，重写一次以修复：移动
    /// 文件夹、重命名或 exe 本身被替换都会造成这种不一致。未启用时不替
    /// 用户启用,返回 false。
    /// </summary>
    public bool TryRepair()
    {
        if (!IsRegistered || IsRegisteredForCurrentExecutable)
        {
            return false;
        }
        Register();
        return true;
    }

    private static string? ReadValueOrNull(string subKeyPath, string valueName)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(subKeyPath, writable: false);
            // A missing key, a missing value or a non-string value all read as null.
            return key?.GetValue(valueName) as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                   or UnauthorizedAccessException
                                   or IOException)
        {
            return null;
        }
    }

    /// <summary>通知 Explorer 关联已更新(AssocChanged,dwItem1/2 传 null)。
    /// 通知属最佳努力，shell32 不可用时只丢一次刷新。</summary>
    private static void NotifyShell()
    {
        try
        {
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
    }

    /// <summary>P/Invoke shell32.dll!SHChangeNotify。</summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);
}
