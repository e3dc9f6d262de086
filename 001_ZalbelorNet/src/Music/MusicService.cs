/*
 * Resolves audio play addresses and original-file download addresses through ApiClient.
 * PlayInfoAsync builds query parameters, issues a GET through RawResponseAsync and collects the
 * cookie name/value pairs that SetCookieParser reads from the response. It then hands the body to
 * DecodePlayInfo, which checks the state flag, turns failures into ApiException (carrying a
 * PlayTip where one applies) and picks the play URL. OriginalFileUrlAsync follows the same pattern
 * but deserializes into a typed record. Both return their Uri through IntranetRewritten.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;
using Zalbelor.Net.Video;

namespace Zalbelor.Net.Music;

/// <summary>
/// 音频（听音乐）的播放地址与直链解析。
/// </summary>
public sealed class MusicService
{
    private readonly ApiClient _client;
    private const string PlayUrl = "https://webapi.115.com/files/audio";
    private const string DownloadUrl = "https://webapi.115.com/files/download";

    public MusicService(ApiClient client) =>
        _client = client ?? throw new ArgumentNullException(nameof(client));

    /// <summary>
    /// 获取音频的播放地址（<c>/files/audio</c>，GET）。
    /// </summary>
    /// <param name="pickCode">文件 <c>pick_code</c>。</param>
    /// <param name="platform">
    /// 播放端平台标识（空串即不传）：<c>pc</c>、<c>apple_tv</c> 等。
    /// </param>
    /// <param name="topicId">音频话题 ID（听单 <c>topic_id</c>），大于 0 时一并上报。</param>
    /// <param name="audioId">音频唯一 ID（与 <paramref name="pickCode"/> 对应），大于 0 时上报。</param>
    /// <param name="shareId">分享 ID（非分享访问传 "0"）。</param>
    /// <param name="ct">取消令牌。</param>
    /// <exception cref="ApiException">请求被拒绝。</exception>
    public async Task<MusicPlayInfo> PlayInfoAsync(
        string pickCode,
        string platform = "",
        int topicId = 0,
        int audioId = 0,
        string shareId = "0",
        CancellationToken ct = default)
    {
        // share_id falls back to "0" for null or empty input; platform, topic_id and audio_id are
        // added only when non-empty or positive.
        var parameters = new Dictionary<string, string>
        {
            ["pick_code"] = pickCode,
            ["format"] = "json",
            ["share_id"] = string.IsNullOrEmpty(shareId) ? "0" : shareId,
            ["play_origin"] = "1",
        };
        if (!string.IsNullOrEmpty(platform))
        {
            parameters["platform"] = platform;
        }
        if (topicId > 0)
        {
            parameters["topic_id"] = topicId.ToString(CultureInfo.InvariantCulture);
        }
        if (audioId > 0)
        {
            parameters["audio_id"] = audioId.ToString(CultureInfo.InvariantCulture);
        }

        var (body, response) = await _client.RawResponseAsync(Endpoint.Get(PlayUrl, parameters), ct).ConfigureAwait(false);
        // The response is disposed once its cookies are read and the body is decoded, including
        // when decoding throws.
        using (response)
        {
            var cdnCookies = new Dictionary<string, string>(StringComparer.Ordinal);
            // Names are matched ordinally, so only exact case counts as the same name, and a later
            // cookie with the same name overwrites an earlier one.
            foreach (var (name, value) in SetCookieParser.Parse(response))
            {
                cdnCookies[name] = value;
            }
            var info = DecodePlayInfo(body, cdnCookies);
            // The with-expression replaces only Url; cookies and appeal fields carry over from the
            // decoded record.
            return info with { Url = _client.IntranetRewritten(info.Url) };
        }
    }

    /// <summary>
    /// 按音频 ID 取播放地址。
    /// </summary>
    public Task<MusicPlayInfo> PlayInfoAsync(
        string pickCode,
        int musicId,
        string platform = "",
        int topicId = 0,
        CancellationToken ct = default) =>
        PlayInfoAsync(pickCode, platform, topicId, musicId, "0", ct);

    /// <summary>
    /// 获取文件的原始下载 URL。
    /// </summary>
    /// <param name="pickCode">文件标识码。</param>
    /// <param name="platform">客户端平台。</param>
    /// <param name="ct">取消令牌。</param>
    public async Task<Uri> OriginalFileUrlAsync(
        string pickCode,
        string platform = "apple_tv",
        CancellationToken ct = default)
    {
        var parameters = new Dictionary<string, string>
        {
            ["pick_code"] = pickCode,
            ["from_play"] = "1",
            ["dl"] = "0",
            ["format"] = "json",
        };
        if (!string.IsNullOrEmpty(platform))
        {
            parameters["platform"] = platform;
        }
        // Unlike PlayInfoAsync, only the body is used here; no response cookies are collected.
        var body = await _client.RawAsync(Endpoint.Get(DownloadUrl, parameters), ct).ConfigureAwait(false);
        DownloadResponse response;
        try
        {
            // A JSON null root is turned into a JsonException so it takes the same decoding-error
            // path as malformed JSON.
            response = JsonSerializer.Deserialize<DownloadResponse>(body) ?? throw new JsonException("响应根为 null");
        }
        catch (JsonException ex)
        {
            throw ApiException.Decoding($"下载地址解析失败：{ex.Message}");
        }

        // A false state, a missing URL and a non-absolute URL all become an API error; msg_code
        // defaults to 0 and msg to a generic message when absent.
        if (!response.State || string.IsNullOrEmpty(response.FileUrl) || !Uri.TryCreate(response.FileUrl, UriKind.Absolute, out var uri))
        {
            throw ApiException.FromCode(response.MsgCode?.Value ?? 0, response.Msg ?? "获取下载地址失败", null);
        }
        return _client.IntranetRewritten(uri);
    }

    private static MusicPlayInfo DecodePlayInfo(byte[] data, IReadOnlyDictionary<string, string> cdnCookies)
    {
        JsonDocument document;
        try
        {
            // Malformed JSON becomes a decoding ApiException; once the JSON parses, the using
            // block below disposes the document.
            document = JsonDocument.Parse(data);
        }
        catch (JsonException ex)
        {
            throw ApiException.Decoding($"音频播放地址解析失败：{ex.Message}");
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw ApiException.Decoding($"音频播放地址解析失败：响应不是 JSON 对象（实际为 {root.ValueKind}）");
            }

            // Only a literal JSON true counts as success; a missing field, the string "true" or a
            // number is treated as failure.
            if (ReadBoolStrict(root, "state") != true)
            {
                // Either key spelling is accepted, errNo taking precedence, and the code is 0 when
                // both are absent.
                var errNo = (ReadFlexibleInt(root, "errNo") ?? ReadFlexibleInt(root, "errno"))?.Value ?? 0;
                var error = ReadString(root, "error");
                // A play_tip supplied by the server takes precedence over any locally built tip,
                // provided PlayTip.FromJson yields one.
                if (root.TryGetProperty("play_tip", out var tipElement)
                    && PlayTip.FromJson(tipElement) is { } tip)
                {
                    throw ApiException.PlayDenied(errNo, tip);
                }
                // Without a server tip, these two codes still produce PlayDenied, with a locally
                // built upgrade tip. For 990027, which FriendlyMessage does not map, the message
                // is the server error text or "播放失败（990027）".
                if (errNo is 300106 or 990027)
                {
                    var vipTip = new PlayTip(PlayTipKind.Upgrade, FriendlyMessage(errNo, error), "升级VIP后即可播放", "升级VIP", 0, "");
                    throw ApiException.PlayDenied(errNo, vipTip);
                }
                // Other failures carry FriendlyMessage's text: errNo 300101 yields its fixed
                // message, while an unmapped code with an empty error yields "播放失败（code）".
                throw ApiException.FromCode(errNo, FriendlyMessage(errNo, error), null);
            }

            var audioUrl = ReadString(root, "audio_url");
            var legacyUrl = ReadString(root, "url");
            // audio_url wins over url, and an empty audio_url is skipped like a missing one, so
            // audio_url "" with url set uses url.
            var urlString = new[] { audioUrl, legacyUrl }.FirstOrDefault(s => !string.IsNullOrEmpty(s));
            if (urlString is null || !Uri.TryCreate(urlString, UriKind.Absolute, out var playUrl))
            {
                throw ApiException.Decoding("音频播放地址为空");
            }

            // can_appeal is false unless it is literally true, and want_appeal_id stays null when
            // absent.
            var canAppeal = ReadBoolStrict(root, "can_appeal") ?? false;
            int? wantAppealId = ReadFlexibleInt(root, "want_appeal_id")?.Value;
            return new MusicPlayInfo
            {
                Url = playUrl,
                CdnCookies = cdnCookies,
                CanAppeal = canAppeal,
                WantAppealId = wantAppealId,
            };
        }
    }

    /// <summary>
    /// Returns null for a missing key or any non-boolean kind, so callers can tell absence apart
    /// from false.
    /// </summary>
    private static bool? ReadBoolStrict(JsonElement root, string key) =>
        root.TryGetProperty(key, out var element)
            ? element.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                _ => null,
            }
            : null;

    /// <summary>
    /// Numbers, null and other non-string kinds yield null instead of throwing.
    /// </summary>
    private static string? ReadString(JsonElement root, string key) =>
        root.TryGetProperty(key, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// 读取宽松数值字段（字符串或数字）。
    /// </summary>
    private static FlexibleInt? ReadFlexibleInt(JsonElement root, string key) =>
        root.TryGetProperty(key, out var element)
            ? JsonSerializer.Deserialize<FlexibleInt>(element.GetRawText())
            : null;

    /// <summary>
    /// Known codes map to fixed messages that override the server's error text; other codes use
    /// that text, or a default containing the code when it is empty.
    /// </summary>
    private static string FriendlyMessage(int errNo, string? fallback) => errNo switch
    {
        50030 => "文件含违规内容，无法播放",
        50031 => "文件含违规内容，可发起申诉",
        50032 => "文件审核中，暂不支持播放",
        300100 => "获取播放地址失败，请稍后重试",
        300101 => "文件不存在或已删除",
        300104 => "文件超过 500MB，不支持播放",
        300106 => "文件大于 50MB，需开通 VIP 才能播放",
        _ => string.IsNullOrEmpty(fallback) ? $"播放失败（{errNo}）" : fallback!,
    };

    /// <summary>
    /// Typed shape of the download response; msg_code is read as FlexibleInt, and the caller falls
    /// back to 0 when it is absent.
    /// </summary>
    private sealed record DownloadResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("file_url")] string? FileUrl,
        [property: JsonPropertyName("msg")] string? Msg,
        [property: JsonPropertyName("msg_code")] FlexibleInt? MsgCode);
}
