/*
 * Fetches a video's playback sources through the shared ApiClient and decodes them into
 * VideoPlayInfo. CDN hosts are rewritten via the client, and the reply's Set-Cookie values are
 * attached for later CDN requests.
 */
using System.Text.Json;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Video;

public sealed partial class VideoPlayService
{
    private readonly ApiClient _client;

    public VideoPlayService(ApiClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>
    /// Disc playback never asks for a local source and uses share id "0".
    /// </summary>
    public Task<VideoPlayInfo> DiscPlayInfoAsync(
        string pickCode, CancellationToken ct = default) =>
        PlayInfoAsync(pickCode, tryLocal: false, ct: ct);

    /// <summary>视频播放源（files/video，GET），<paramref name="shareId"/> 为分享场景的 share_id。</summary>
    public async Task<VideoPlayInfo> PlayInfoAsync(
        string pickCode, bool tryLocal, string shareId = "0", CancellationToken ct = default)
    {
        // A null or empty shareId is sent as "0", the same as the default.
        var query = new Dictionary<string, string>
        {
            ["pick_code"] = pickCode,
            ["share_id"] = string.IsNullOrEmpty(shareId) ? "0" : shareId,
            ["supports_origin_file"] = "1",
        };
        if (tryLocal)
        {
            query["local"] = "1";
        }
        // The raw response is kept alongside the body so its cookies can be read after decoding.
        var (data, response) = await _client
            .RawResponseAsync(Endpoint.Get(VideoUrl, query), ct)
            .ConfigureAwait(false);
        try
        {
            // 上游 CDN 地址可能为内网域名，改写为公网入口。
            var info = VideoPlayInfo.Decode(data, url => _client.IntranetRewritten(url));
            // 响应的 Set-Cookie 记入 CdnCookies，供 CDN 请求使用。
            foreach (var (name, value) in SetCookieParser.Parse(response))
            {
                info.CdnCookies[name] = value;
            }
            return info;
        }
        finally
        {
            // Disposed in finally so the response is released even when decoding or cookie parsing
            // throws.
            response.Dispose();
        }
    }

    private const string VideoUrl = "https://webapi.115.com/files/video";
}
