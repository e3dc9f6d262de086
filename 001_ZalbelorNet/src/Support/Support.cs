/*
 * A key-value string settings contract and a constant holding the library name.
 */
namespace Zalbelor.Net.Support;

public interface ISettingsStore
{
    string? GetString(string key);
    void SetString(string key, string? value);
}

public static class CoreInfo
{
    public const string Name = "Zalbelor.Net";
}
