/*
 * Asks the version server whether a build newer than the current one exists, and returns null when
 * none is. CheckForUpdateAsync reads the injected clock once and derives a token from that second
 * and the platform id. It sends both in a GET whose path carries the platform segment and the
 * current version. A false state or missing data becomes an ApiException, and only a strictly
 * newer version_code yields an UpdateInfo, with optional fields falling back to empty strings or
 * null.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using Zalbelor.Net.Crypto;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Update;

/// <summary>版本检查服务。GET + 查询参数。</summary>
public sealed class UpdateService : IUpdateChecking
{
    /// <summary>app_os 参与 token 计算的盐，与服务端约定。</summary>
    private const string TokenSalt = "<token-salt>";

    private readonly ApiClient _client;
    private readonly AppVersion _currentVersion;
    private readonly string _appOS;
    private readonly string _osVersion;
    private readonly string _platformSegment;
    private readonly Func<DateTimeOffset> _now;

    /// <summary>初始化版本检查服务。</summary>
    /// <param name="client">API 客户端。</param>
    /// <param name="currentVersion">当前做判断的版本（与端点路径上的是同一个）。</param>
    /// <param name="appOS">应用平台标识。</param>
    /// <param name="osVersion">操作系统版本字符串。</param>
    /// <param name="platformSegment">端点 URL 第三段。</param>
    /// <param name="now">当前时间工厂（仅用于 <c>time</c> 参数的秒级时间戳）。</param>
    public UpdateService(
        ApiClient client, AppVersion currentVersion, string appOS, string osVersion,
        string platformSegment = "pc", Func<DateTimeOffset>? now = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(appOS);
        ArgumentNullException.ThrowIfNull(osVersion);
        ArgumentNullException.ThrowIfNull(platformSegment);

        _client = client;
        _currentVersion = currentVersion;
        _appOS = appOS;
        _osVersion = osVersion;
        _platformSegment = platformSegment;
        // Defaults to the UTC clock; passing a fixed clock gives a reproducible time parameter and
        // token.
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <inheritdoc />
    public async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        // The clock is read once so the time parameter and the token input always match; reading
        // it twice could cross a second boundary and make them differ.
        long time = _now().ToUnixTimeSeconds();
        string token = Token(_appOS, time);
        string url = $"https://appversion.115.com/1/{_platformSegment}/{_currentVersion}/api/getVer";

        Dictionary<string, string> parameters = new()
        {
            ["ac"] = "get",
            ["os_ver"] = _osVersion,
            ["app_os"] = _appOS,
            ["time"] = time.ToString(CultureInfo.InvariantCulture),
            ["token"] = token
        };

        ApiEnvelope<VerData> env = await _client
            .EnvelopeAsync<VerData>(Endpoint.Get(url, parameters), ct)
            .ConfigureAwait(false);

        // A false state and absent data are handled alike, as a server error carrying the
        // envelope's code and message.
        if (!env.State || env.Data is null)
            throw ApiException.FromCode(env.Code, env.Message);

        VerData d = env.Data;
        // VersionCode itself is non-nullable, but its value can still be null or empty, and both
        // are treated as a decoding failure rather than "no update".
        string? versionCode = d.VersionCode.Value;
        if (string.IsNullOrEmpty(versionCode))
            throw ApiException.Decoding("更新响应缺少 version_code");

        AppVersion latest = new(versionCode);
        // Equal or older versions return null, so null means up to date, but only after a
        // successful response.
        if (!latest.IsNewerThan(_currentVersion))
            return null;

        string? rawUrl = d.VersionUrl?.Value;
        // A missing, empty or relative URL gives a null DownloadUrl instead of an exception; for
        // example "/dl/setup.exe" fails the absolute parse.
        Uri? downloadUrl = !string.IsNullOrEmpty(rawUrl) && Uri.TryCreate(rawUrl, UriKind.Absolute, out Uri? parsedUrl)
            ? parsedUrl : null;

        return new UpdateInfo(
            Latest: latest,
            LatestString: versionCode,
            Notes: d.VersionDesc?.Value ?? "",
            DownloadUrl: downloadUrl,
            Urgency: MapUrgency(d.VersionType?.Value),
            MinOsVersion: d.AppOSMinVersion?.Value ?? "");
    }

    /// <summary>紧急程度字符串 → 枚举。0 非强制、2 强制、其余都归人工引导。</summary>
    private static UpdateUrgency MapUrgency(string? rawType) => rawType switch
    {
        "2" => UpdateUrgency.Force,
        "0" => UpdateUrgency.Optional,
        _ => UpdateUrgency.Manual
    };

    /// <summary>token = SHA1(appOS + salt + time) 的十六进制串。</summary>
    internal static string Token(string appOS, long time) =>
        PasswordCipher.Sha1Hex($"{appOS}{TokenSalt}{time}");

    /// <summary>
    /// Only version_code is required; the other fields may be absent, which is why they are read
    /// through ?. with fallbacks above.
    /// </summary>
    private sealed record VerData(
        [property: JsonPropertyName("version_code")] FlexibleString VersionCode,
        [property: JsonPropertyName("version_url")] FlexibleString? VersionUrl,
        [property: JsonPropertyName("version_type")] FlexibleString? VersionType,
        [property: JsonPropertyName("version_desc")] FlexibleString? VersionDesc,
        [property: JsonPropertyName("app_os_min_version")] FlexibleString? AppOSMinVersion);
}
