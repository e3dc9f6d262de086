/*
 * Fetches the absolute URL of the version-introduction page. The request is a GET with the client
 * type, the app version and a fixed type value. The raw bytes are deserialized locally instead of
 * through an envelope. Malformed JSON, a null result, a state other than 1, or a missing or
 * non-absolute go_url all end in an ApiException.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Update;

/// <summary>获取版本介绍页地址。响应为一级 JSON。</summary>
public sealed class VersionAboutService
{
    private readonly ApiClient _client;
    private readonly string _appVersion;
    private readonly string _platformSegment;
    private readonly string _clientType;

    /// <summary>初始化版本介绍服务。</summary>
    /// <param name="client">API 客户端。</param>
    /// <param name="appVersion">应用版本号。</param>
    /// <param name="clientType">客户端类型标识。</param>
    /// <param name="platformSegment">端点 URL 平台段。</param>
    public VersionAboutService(ApiClient client, string appVersion, string clientType, string platformSegment = "pc")
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(appVersion);
        ArgumentNullException.ThrowIfNull(clientType);
        ArgumentNullException.ThrowIfNull(platformSegment);

        _client = client;
        _appVersion = appVersion;
        _clientType = clientType;
        _platformSegment = platformSegment;
    }

    /// <summary>获取版本介绍页 URL。</summary>
    /// <param name="ct">取消令牌。</param>
    public async Task<Uri> VersionAboutUrlAsync(CancellationToken ct = default)
    {
        // _appVersion is used twice, in the path and as client_version.
        string url = $"https://appversion.115.com/1/{_platformSegment}/{_appVersion}/api/getVersionAbout";
        Dictionary<string, string> parameters = new()
        {
            ["client"] = _clientType,
            ["client_version"] = _appVersion,
            ["type"] = "115"
        };

        byte[] body = await _client.RawAsync(Endpoint.Get(url, parameters), ct).ConfigureAwait(false);

        VersionAboutResponse? resp;
        // JSON errors are rewrapped so a malformed body surfaces as an ApiException decoding
        // failure.
        try { resp = JsonSerializer.Deserialize<VersionAboutResponse>(body); }
        catch (JsonException ex) { throw ApiException.Decoding(ex.Message); }

        // Deserialize returns null when the body is the JSON literal null.
        if (resp is null)
            throw ApiException.Decoding("响应不是合法 JSON 对象");
        // TryCreate runs only after the empty check, so go is assigned whenever this condition is
        // false; a missing code falls back to -1.
        if (resp.State != 1 || string.IsNullOrEmpty(resp.Data?.GoUrl)
                            || !Uri.TryCreate(resp.Data.GoUrl, UriKind.Absolute, out Uri? go))
            throw ApiException.FromCode(resp.Code ?? -1, "获取版本介绍失败");

        return go;
    }

    /// <summary>
    /// State is a non-nullable int, so a body without "state" reads as 0 and fails the State != 1
    /// check.
    /// </summary>
    private sealed record VersionAboutResponse(
        [property: JsonPropertyName("state")] int State,
        [property: JsonPropertyName("code")] int? Code,
        [property: JsonPropertyName("data")] VersionAboutData? Data);

    private sealed record VersionAboutData(
        [property: JsonPropertyName("go_url")] string? GoUrl);
}
