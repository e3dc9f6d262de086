/*
 * Implements IRegistryStore on the current user's hive. Reads and deletes open existing keys
 * without creating any, while writes create missing key paths and always store string values.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// <see cref="IRegistryStore"/> 的默认 Windows 实现，直接走 <c>Microsoft.Win32.Registry</c>。
/// <para>
/// 操作 <c>HKCU</c>（当前用户），无需管理员权限。
/// 写入使用 <c>CreateSubKey</c> 自动创建缺失路径。
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsRegistryStore : IRegistryStore
{
    public string? GetValue(string keyPath, string valueName)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyPath);
        ArgumentNullException.ThrowIfNull(valueName);

        using var key = Registry.CurrentUser.OpenSubKey(keyPath, writable: false);
        // A missing key, a missing value, or a value that is not a string all come back as null.
        return key?.GetValue(valueName) as string;
    }

    public void SetValue(string keyPath, string valueName, string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyPath);
        ArgumentNullException.ThrowIfNull(valueName);
        ArgumentNullException.ThrowIfNull(value);

        // CreateSubKey creates every missing level of the path before the value is set.
        using var key = Registry.CurrentUser.CreateSubKey(keyPath, writable: true)!;
        key.SetValue(valueName, value, RegistryValueKind.String);
    }

    /// <summary>
    /// 不存在的值/键视为成功 —— 删除是幂等的。
    /// </summary>
    public void DeleteValue(string keyPath, string valueName)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyPath);
        ArgumentNullException.ThrowIfNull(valueName);

        using var key = Registry.CurrentUser.OpenSubKey(keyPath, writable: true);
        key?.DeleteValue(valueName, throwOnMissingValue: false);
    }

    public void DeleteKey(string keyPath)
    {
        ArgumentException.ThrowIfNullOrEmpty(keyPath);
        // Removes the key together with all its subkeys; a missing key is ignored.
        Registry.CurrentUser.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
    }
}
