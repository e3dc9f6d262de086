/*
 * Decodes a JSON play-info response body into an immutable VideoPlayInfo. Decode deserializes the
 * body into RawVideoResponse and turns a false state into an ApiException. Otherwise it maps each
 * raw field to a typed property with a fallback default, and passes the URLs through the caller's
 * rewrite function. AccessFor, OriginAccess and DefaultDefinitionBitrate then search the decoded
 * Definitions and QualityAccess lists; DefaultDefinitionBitrate gives null when the Vdi is 0 or
 * matches no definition. Decode never fills CdnCookies, so it starts empty and is left for callers
 * to populate.
 */
using System.Text.Json;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Video;

/// <summary>视频播放信息</summary>
public sealed class VideoPlayInfo
{
    /// <summary>文件名</summary>
    public required string FileName { get; init; }
    /// <summary>文件 ID</summary>
    public required string FileId { get; init; }
    /// <summary>PickCode</summary>
    public required string PickCode { get; init; }
    /// <summary>SHA1</summary>
    public required string Sha1 { get; init; }
    /// <summary>文件大小（字节）</summary>
    public required long FileSize { get; init; }
    /// <summary>是否已转码</summary>
    public required bool IsTranscoded { get; init; }
    /// <summary>视频时长（秒）</summary>
    public required double Duration { get; init; }
    /// <summary>视频宽度</summary>
    public required int Width { get; init; }
    /// <summary>视频高度</summary>
    public required int Height { get; init; }
    /// <summary>缩略图 URL</summary>
    public Uri? ThumbUrl { get; init; }
    /// <summary>播放地址（m3u8 等）</summary>
    public Uri? VideoUrl { get; init; }
    /// <summary>下载 URL</summary>
    public Uri? DownloadUrl { get; init; }
    /// <summary>原视频直链</summary>
    public Uri? OriginFileUrl { get; init; }
    /// <summary>视频播放队列 JSON URL</summary>
    public Uri? QueueUrl { get; init; }
    /// <summary>画质列表（按 Bitrate 升序）</summary>
    public required IReadOnlyList<VideoDefinition> Definitions { get; init; }
    /// <summary>用户选择的画质</summary>
    public int? UserDef { get; init; }
    /// <summary>账户是否开启原画优先。</summary>
    public required bool PrefersOriginFile { get; init; }
    /// <summary>多音轨/视轨轨道标题列表。允许为空。</summary>
    public required IReadOnlyList<string> Multitracks { get; init; }
    /// <summary>渲染旋转角度（0/90/180/270）。</summary>
    public required int UserRotate { get; init; }
    /// <summary>HDR 类型，若无则为 null</summary>
    public string? HdrType { get; init; }
    /// <summary>服务端建议的默认清晰度 VdiId。0 表示未指定。</summary>
    public int DefaultDefinitionVdi { get; init; }
    /// <summary>按清晰度/原画区分的播放访问模板。未在响应中返回时为空列表。</summary>
    public IReadOnlyList<PlayQualityAccess> QualityAccess { get; init; } = [];
    /// <summary>CDN 域名 → Cookie 字符串。</summary>
    public IDictionary<string, string> CdnCookies { get; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>按<see cref="Definitions"/>的 Vdi 查非原画的访问模板；原画请用 <see cref="OriginAccess"/>。</summary>
    public PlayQualityAccess? AccessFor(VideoDefinition definition) =>
        definition.Vdi is { } vdi
            ? QualityAccess.FirstOrDefault(a => !a.IsOriginFile && a.Definition == vdi)
            : null;

    /// <summary>原画访问模板。找不到时返回 null。</summary>
    public PlayQualityAccess? OriginAccess => QualityAccess.FirstOrDefault(a => a.IsOriginFile);

    /// <summary>默认清晰度的比特率。找不到时返回 null。</summary>
    public int? DefaultDefinitionBitrate =>
        DefaultDefinitionVdi > 0 && Definitions.Any(d => d.Vdi == DefaultDefinitionVdi)
            ? Definitions.First(d => d.Vdi == DefaultDefinitionVdi).Bitrate
            : null;

    #region 解析

    /// <summary>解码播放信息响应。</summary>
    /// <param name="data">原始 body。</param>
    /// <param name="rewriteUrl">URL 重写函数。默认原样返回。</param>
    public static VideoPlayInfo Decode(ReadOnlySpan<byte> data, Func<Uri, Uri>? rewriteUrl = null)
    {
        // A null rewriteUrl becomes an identity function, so the URL mapping below can call
        // rewrite unconditionally.
        Func<Uri, Uri> rewrite = rewriteUrl ?? (static url => url);

        RawVideoResponse raw;
        try
        {
            // A JSON literal null root is turned into a JsonException so that it takes the same
            // path as malformed JSON.
            raw = JsonSerializer.Deserialize<RawVideoResponse>(data)
                ?? throw new JsonException("响应根为 null");
        }
        catch (JsonException ex)
        {
            // Callers see one ApiException kind for both unparsable bodies and a null root,
            // carrying the parser's message.
            throw ApiException.Decoding(ex.Message);
        }

        // State false means the server refused the request, and no other field is read.
        if (!raw.State)
        {
            // A missing errno becomes 0 and a missing error text becomes an empty string, so an
            // exception can still be built.
            int errno = raw.Errno?.Value ?? 0;
            string err = raw.Error ?? "";
            // 若响应带有 play_tip，则随异常一并抛出
            if (raw.PlayTip is { } tipEl && PlayTip.FromJson(tipEl) is { } tip)
                throw ApiException.PlayDenied(errno, tip);
            // This runs when there is no play_tip, or when PlayTip.FromJson returns null for it; a
            // parsed tip always takes precedence.
            throw ApiException.FromCode(errno, err);
        }

        // A missing definition map or bitrate index counts as empty, which yields an empty
        // Definitions list instead of an error.
        IReadOnlyDictionary<string, string> dlist = raw.DefinitionList ?? new Dictionary<string, string>(StringComparer.Ordinal);
        IReadOnlyDictionary<string, int> defIndex = raw.DefinitionIndex ?? new Dictionary<string, int>(StringComparer.Ordinal);

        // Definition keys that don't parse as an int are dropped, not rejected. Entries are sorted
        // by bitrate and a missing bitrate is 0, which sorts first. For example,
        // {"1":"SD","x":"?"} with index {"1":800} gives one entry with Vdi 1 and Bitrate 800.
        var definitions = dlist
            .Select(pair => int.TryParse(pair.Key, out int vdi)
                ? new VideoDefinition(defIndex.TryGetValue(pair.Key, out int bitrate) ? bitrate : 0, pair.Value, vdi)
                : (VideoDefinition?)null)
            .Where(static def => def.HasValue)
            .Select(static def => def!.Value)
            .OrderBy(static def => def.Bitrate)
            .ToList();

        // Missing strings become empty and missing numbers become 0, so every required property is
        // always set. IsTranscoded and PrefersOriginFile are true only for exactly 1, so a status
        // of 2 gives false. DownloadUrl takes an already parsed UrlValue instead of going through
        // ParseUrl, but it is still rewritten. Multitrack entries with a null title are dropped.
        // DefaultDefinitionVdi falls back to 0 when the value is absent or unreadable, and
        // DefaultDefinitionBitrate treats 0 as unspecified.
        var info = new VideoPlayInfo
        {
            FileName = raw.FileName ?? "",
            FileId = raw.FileId ?? "",
            PickCode = raw.PickCode ?? "",
            Sha1 = raw.Sha1 ?? "",
            FileSize = raw.FileSize?.Value ?? 0,
            IsTranscoded = (raw.FileStatus?.Value ?? 0) == 1,
            Duration = raw.PlayLong?.Value ?? 0,
            Width = raw.Width?.Value ?? 0,
            Height = raw.Height?.Value ?? 0,
            ThumbUrl = ParseUrl(raw.ThumbUrl, rewrite),
            VideoUrl = ParseUrl(raw.VideoUrl, rewrite),
            DownloadUrl = raw.DownloadUrl is { UrlValue: { } dlUrl } ? rewrite(dlUrl) : null,
            OriginFileUrl = string.IsNullOrEmpty(raw.OriginFileUrl) ? null : ParseUrl(raw.OriginFileUrl, rewrite),
            QueueUrl = ParseUrl(raw.QueueUrl, rewrite),
            Definitions = definitions,
            UserDef = raw.UserDef?.Value,
            PrefersOriginFile = (raw.PreferOriginFile?.Value ?? 0) == 1,
            Multitracks = raw.MultitrackList?.Select(static t => t.Title).Where(static t => t is not null).Select(static t => t!).ToList() ?? [],
            UserRotate = raw.UserRotate?.Value ?? 0,
            HdrType = raw.HdrType,
            QualityAccess = raw.PlayQualityAccess is { } qualityAccess
                ? PlayQualityAccess.ListFromJson(qualityAccess)
                : Array.Empty<PlayQualityAccess>(),
            DefaultDefinitionVdi = raw.PlayDefaultDefinition is { } defVal
                ? PlayTip.ReadIntValue(defVal) ?? 0
                : 0,
        };

        // CdnCookies is still empty at this point.
        return info;
    }

    private static Uri? ParseUrl(string? raw, Func<Uri, Uri> rewrite)
    {
        // Empty, relative or malformed strings give null instead of throwing. For example,
        // "/v.m3u8" fails the absolute-URI check and yields null.
        if (string.IsNullOrEmpty(raw) || !Uri.TryCreate(raw, UriKind.Absolute, out Uri? parsed))
            return null;
        // The rewrite is only applied to successfully parsed absolute URIs, so it never sees null.
        return rewrite(parsed);
    }

    #endregion
}
