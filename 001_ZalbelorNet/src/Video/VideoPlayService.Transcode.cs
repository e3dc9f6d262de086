/*
 * Polls transcode progress from a queue URL and requests accelerated transcoding for a pick code.
 * Each sends one request through the shared client and hands the body to a response decoder, which
 * throws ApiException on bad or failed replies.
 */
using System.Text.Json;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Video;

public sealed partial class VideoPlayService
{
    /// <inheritdoc cref="TranscodeStatus"/>
    public async Task<TranscodeStatus> CheckTranscodeAsync(
        Uri queueUrl, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(queueUrl);
        var url = MakeHttpsUrl(queueUrl); // 服务端多返回 http://；https 以免明文
        var data = await _client
            .RawAsync(Endpoint.Get(url.AbsoluteUri), ct)
            .ConfigureAwait(false);
        return TranscodeStatus.Decode(data);
    }

    private static Uri MakeHttpsUrl(Uri queueUrl)
    {
        // Only http URLs are rewritten; https and other schemes are returned unchanged.
        if (!string.Equals(queueUrl.Scheme, "http", StringComparison.OrdinalIgnoreCase))
        {
            return queueUrl;
        }
        var text = queueUrl.OriginalString;
        if (!text.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            return queueUrl;
        }
        // If the rewritten text does not parse as an absolute URI, the original URL is used.
        return Uri.TryCreate(
            "https://" + text["http://".Length..],
            UriKind.Absolute,
            out var secured) ? secured : queueUrl;
    }

    /// <summary>申请加速转码。</summary>
    /// <exception cref="Zalbelor.Net.Networking.ApiException">body 非法或业务失败。</exception>
    public async Task AccelerateTranscodeAsync(
        string pickCode, CancellationToken ct = default)
    {
        var query = new Dictionary<string, string>
        {
            ["ct"] = "play",
            ["ac"] = "push",
        };
        var form = new Dictionary<string, string>
        {
            ["op"] = "vip_push",
            ["pickcode"] = pickCode,
        };
        var data = await _client
            .RawAsync(Endpoint.Post("https://115.com/", query, form), ct)
            .ConfigureAwait(false);
        TranscodeAccelerateResponse.Validate(data);
    }
}
