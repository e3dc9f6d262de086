/*
 * Builds, as plain data, every per-user registry value that puts the upload verb on Explorer's
 * menus for files and folders. Build derives four values per verb key (title, icon, multi-select
 * model and command) from one executable path. Callers can therefore write or compare them without
 * reading the registry here.
 */
using System;
using System.Collections.Generic;
using Talrovik.Desktop.Platform.Startup;

namespace Talrovik.Desktop.Platform.ShellIntegration;

/// <summary>
/// Windows 资源管理器右键菜单条目(文件 + 目录级)，均为当前用户级 Shell 静态条目，
/// 不需要加载任何第三方代码。
///
/// 显示名在注册时固化为普通注册表值；语言变化后需由调用方重新注册才会更新。
/// </summary>
public static class WindowsContextMenuEntries
{
    public const string VerbKeyName = "TalrovikUpload";

    /// <summary>
    /// Under Classes, * applies to all file types and Directory applies to folders. Both paths end
    /// in VerbKeyName.
    /// </summary>
    public const string FileVerbKeyPath = @"Software\Classes\*\shell\TalrovikUpload";
    public const string DirectoryVerbKeyPath = @"Software\Classes\Directory\shell\TalrovikUpload";

    /// <summary>菜单项图标值名。目录与文件共用同一格式。</summary>
    public const string IconValueName = "Icon";

    public const string MultiSelectModelValueName = "MultiSelectModel";
    public const string MultiSelectModelValue = "Player";

    /// <summary>将写入资源管理器菜单的两类条目键路径。</summary>
    public static IReadOnlyList<string> VerbKeyPaths => [FileVerbKeyPath, DirectoryVerbKeyPath];

    /// <summary>
    /// 构造菜单命令行:<c>"{exe}" --upload "%1"</c>。
    /// <c>%1</c> 是资源管理器代入的选中文件系统对象。
    /// </summary>
    public static string BuildCommandValue(string executablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        // The result is the quoted executable, a space, --upload, then "%1" in quotes. Quoting
        // keeps a selected path that contains spaces as one argument.
        return AppExecutablePath.Quote(executablePath) + " " + "--upload" + " \"%1\"";
    }

    /// <summary>
    /// 菜单图标值：可执行文件路径加图标索引 0。
    /// </summary>
    public static string BuildIconValue(string executablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        // For example, C:\App\t.exe becomes C:\App\t.exe,0. The path is not quoted here.
        return executablePath + ",0";
    }

    /// <summary>
    /// 生成两类键下应写入的全部注册表值：显示名、图标、多选模式以及命令行。
    /// 所有值都写在 CurrentUser 下，不需要管理员权限。
    /// </summary>
    public static IReadOnlyList<ShellRegistryValue> Build(string executablePath, ShellMenuStrings? strings = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        var title = (strings ?? ShellMenuStrings.ForCurrentUICulture()).UploadMenuItem;
        var iconValue = BuildIconValue(executablePath);
        var command = BuildCommandValue(executablePath);

        // The capacity is exact: 2 verb keys × 4 values = 8 entries.
        var values = new List<ShellRegistryValue>(VerbKeyPaths.Count * 4);
        foreach (var verbKey in VerbKeyPaths)
        {
            // An empty value name writes the key's default value, which Explorer shows as the menu
            // text.
            values.Add(new ShellRegistryValue(verbKey, string.Empty, title));
            values.Add(new ShellRegistryValue(verbKey, IconValueName, iconValue));
            values.Add(new ShellRegistryValue(verbKey, MultiSelectModelValueName, MultiSelectModelValue));
            // The command goes in the default value of the command subkey beneath each verb key.
            values.Add(new ShellRegistryValue(verbKey + @"\command", string.Empty, command));
        }
        return values;
    }
}
