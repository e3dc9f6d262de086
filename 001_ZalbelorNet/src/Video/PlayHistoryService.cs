/*
 * Reads and reports a file's playback position in seconds through a single play_history endpoint.
 * A GET with the pick code and category returns the stored time, and a POST with the same pair
 * plus time and silenced stores a new one.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Video;

/// <summary>
/// 播放记录：读取与上报某文件的播放进度（秒）。category 1 = 视频，3 = 音频。
/// <c>GET/POST webapi/files/play_history</c>。
/// </summary>
public sealed class PlayHistoryService
{
    /// <summary>
    /// Built once from OwnDomains[0], so that collection must be non-empty when the type is first
    /// used.
    /// </summary>
    private static readonly string Url = $"https://webapi.{InsecureRedirectUpgrade.OwnDomains[0]}/files/play_history";
    private readonly ApiClient _client;

    public PlayHistoryService(ApiClient client)
    {
        // A null client throws at construction rather than on the first request.
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>上次播放到的秒数；没有记录时为 null。</summary>
    public async Task<int?> PlayHistoryAsync(string pickCode, int category, CancellationToken ct = default)
    {
        var envelope = await _client.EnvelopeAsync<PlayHistoryData>(
            Endpoint.Get(Url, new Dictionary<string, string>
            {
                ["pick_code"] = pickCode,
                ["category"] = category.ToString(CultureInfo.InvariantCulture),
            }), ct).ConfigureAwait(false);
        envelope.CheckState();
        // A missing data object, a missing time, or a value of zero or less all give null, meaning
        // there is no saved position.
        return envelope.Data?.Time?.Value is > 0 and var t ? t : null;
    }

    /// <summary>上报播放进度；silenced = 1 时服务端不把本次记入最近播放列表的排序。</summary>
    public async Task ReportProgressAsync(
        string pickCode, int seconds, int category = 1, int silenced = 0, CancellationToken ct = default)
    {
        var envelope = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post(Url, form: new Dictionary<string, string>
            {
                ["pick_code"] = pickCode,
                ["time"] = seconds.ToString(CultureInfo.InvariantCulture),
                ["category"] = category.ToString(CultureInfo.InvariantCulture),
                ["silenced"] = silenced.ToString(CultureInfo.InvariantCulture),
            }), ct).ConfigureAwait(false);
        envelope.CheckState();
    }

    internal sealed record PlayHistoryData(
        [property: JsonPropertyName("time")] FlexibleInt? Time);
}
