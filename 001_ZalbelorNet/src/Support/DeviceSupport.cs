using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Support;

/// <summary>The "os" form field of the login and update requests.</summary>
public static class PlatformOsLabel
{
    public static string Current() =>
        OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsMacOS() ? "mac"
        : "linux";
}

/// <summary>This installation's device id (made once and kept in the settings) and the device's name.</summary>
public static class DeviceIdentity
{
    private const string DeviceIdKey = "deviceId";

    public static string GetDeviceId(ISettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var id = settings.GetString(DeviceIdKey);
        if (string.IsNullOrEmpty(id))
        {
            id = Guid.NewGuid().ToString("N").ToUpperInvariant();
            settings.SetString(DeviceIdKey, id);
        }
        return id;
    }

    public static string GetDeviceName() => Environment.MachineName;
}

/// <summary>Session storage kept in one file, written whole on each save.</summary>
public static class SessionStorageFactory
{
    public static ISessionStorage CreateDefault(string path) => new FileSessionStorage(path);

    private sealed class FileSessionStorage(string path) : ISessionStorage
    {
        public byte[]? Load() => File.Exists(path) ? File.ReadAllBytes(path) : null;

        public void Save(byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, data);
            File.Move(temp, path, overwrite: true);
        }

        public void Clear() => File.Delete(path);
    }
}
