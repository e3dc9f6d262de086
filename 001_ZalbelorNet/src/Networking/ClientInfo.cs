namespace Zalbelor.Net.Networking;

/// <summary>What the client says of itself on every request: version, device and the URLs of the account hosts.</summary>
public sealed class ClientInfo(string version, string deviceId, string deviceName)
{
    /// <summary>The client kind that goes into the account and QR host paths and the push <c>source</c>.</summary>
    public const string DesktopClientType = "linux";

    private static readonly string Domain = InsecureRedirectUpgrade.OwnDomains[0];

    public string ClientVersion { get; } = version;
    public string ClientType { get; } = DesktopClientType;
    public string DeviceId { get; } = deviceId;
    public string DeviceName { get; } = deviceName;
    public string UserAgent => $"Mozilla/5.0 ({Environment.OSVersion.Platform}) Talrovik/{ClientVersion}";

    public string PassportUrl(string path) => $"https://passportapi.{Domain}/app/1.0/{ClientType}/{ClientVersion}/{path}";
    public string LifeUrl(string path) => $"https://life.{Domain}/api/1.0/{ClientType}/{ClientVersion}/{path}";
    public string PmsgUrl(string path) => $"https://pmsg.{Domain}/api/1.0/{ClientType}/{ClientVersion}/{path}";
}
