namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// Windows 注册表的最小抽象。路径和值名始终使用相对 HKEY_CURRENT_USER 的形式；
/// DeleteKey 幂等处理不存在的键。
/// </summary>
public interface IRegistryStore
{
    /// <summary>
    /// keyPath is relative to HKEY_CURRENT_USER, so it must not begin with a hive name.
    /// </summary>
    string GetValue(string keyPath, string valueName);
    void SetValue(string keyPath, string valueName, string value);
    void DeleteValue(string keyPath, string valueName);
    /// <summary>
    /// Deleting a key that does not exist is not an error.
    /// </summary>
    void DeleteKey(string keyPath);
}
