/*
 * Fetches the media entries that sit beside a video in its directory, identified by pick code, and
 * returns them as one MediaListPage. MediaListAsync calls the medialist endpoint and decodes it
 * through DecodeMediaListPage. When that page has no entries but reports a non-zero total and a
 * directory id, it hands off to DirectoryMediaListAsync with the same offset and limit. That
 * method reads the plain directory listing and turns each row into a MediaListItem through
 * RawFilesFallbackItem.ToItem. Both paths turn malformed JSON into a decoding ApiException and
 * turn a false state into a code-based ApiException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Video;

/// <summary>
/// 视频当前目录的媒体列表——<c>GET webapi.115.com/files/medialist</c>。
/// </summary>
public sealed class MediaListService
{
    private readonly ApiClient _client;

    public MediaListService(ApiClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>查询某视频文件所在目录下、与它同级的媒体条目。</summary>
    /// <remarks>
    /// 若响应条目为空、分页总数非 0 且回传了目录 <c>cid</c>，则改用普通目录列表兜底。
    /// </remarks>
    public async Task<MediaListPage> MediaListAsync(
        string pickCode, int offset = 0, int limit = 500, CancellationToken ct = default)
    {
        // Offset and limit are formatted with the invariant culture, so the query digits do not
        // depend on the thread's locale.
        var query = new Dictionary<string, string>
        {
            ["pick_code"] = pickCode,
            ["type"] = "4",
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["o"] = "file_name",
            ["asc"] = "1",
            ["resp_ver"] = "1",
        };
        var data = await _client
            .RawAsync(Endpoint.Get("https://webapi.115.com/files/medialist", query), ct)
            .ConfigureAwait(false);

        var page = DecodeMediaListPage(data, offset);
        // For example, if the response has no items, a count of 12 and cid "abc", the method
        // returns the directory listing for "abc" at the same offset and limit. Because no sort is
        // passed, that listing is ordered by file_name ascending.
        if (page.Items.Count == 0 && page.TotalCount > 0 && page.DirectoryId.Length > 0)
        {
            return await DirectoryMediaListAsync(page.DirectoryId, offset, limit, ct: ct).ConfigureAwait(false);
        }
        return page;
    }

    /// <summary>按目录 <c>cid</c> 兜底读取视频列表；某些账号下 medialist 返回真实 <c>cid</c>，但媒体条目集为空。</summary>
    public async Task<MediaListPage> DirectoryMediaListAsync(
        string cid, int offset = 0, int limit = 500, FileSort? sort = null,
        CancellationToken ct = default)
    {
        var query = new Dictionary<string, string>
        {
            ["cid"] = cid,
            ["aid"] = "1",
            ["type"] = "4",
            ["show_dir"] = "0",
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["o"] = sort?.SortField.ToApiValue() ?? "file_name",
            ["asc"] = sort is null ? "1" : (sort.Ascending ? "1" : "0"),
            ["custom_order"] = "1",
            ["natsort"] = "1",
        };
        var data = await _client
            .RawAsync(Endpoint.Get("https://webapi.115.com/files", query), ct)
            .ConfigureAwait(false);

        RawFilesFallbackResponse raw;
        try
        {
            // A JSON null root is raised as a JsonException so that it reaches the same decoding
            // error as malformed JSON.
            raw = JsonSerializer.Deserialize<RawFilesFallbackResponse>((ReadOnlySpan<byte>)data)
                  ?? throw new JsonException("响应根为 null");
        }
        catch (JsonException e)
        {
            throw ApiException.Decoding($"medialist 兜底 /files 响应解析失败：{e.Message}");
        }
        if (!raw.State)
        {
            // A missing errno is passed as 0 and a missing error message as an empty string.
            throw ApiException.FromCode(raw.Errno?.Value ?? 0, raw.Error ?? "");
        }

        // Rows that lack fid, n or pc are dropped rather than failing the whole page.
        var items = (raw.Data ?? Array.Empty<RawFilesFallbackItem>())
            .Select(item => item.ToItem())
            .Where(item => item is not null)
            .Select(item => item!)
            .ToList();
        // When count is missing, TotalCount falls back to the number of rows kept after filtering.
        // DirectoryId echoes the requested cid rather than a response field.
        return new MediaListPage
        {
            Items = items,
            TotalCount = raw.Count?.Value ?? items.Count,
            Offset = raw.Offset?.Value ?? offset,
            DirectoryId = cid,
        };
    }

    /// <summary>
    /// When count is missing, TotalCount becomes 0 and a missing cid becomes an empty string.
    /// Either one keeps MediaListAsync from taking the directory fallback.
    /// </summary>
    private static MediaListPage DecodeMediaListPage(ReadOnlySpan<byte> data, int requestOffset)
    {
        RawMediaListResponse raw;
        try
        {
            raw = JsonSerializer.Deserialize<RawMediaListResponse>(data)
                  ?? throw new JsonException("响应根为 null");
        }
        catch (JsonException e)
        {
            throw ApiException.Decoding($"medialist 响应解析失败：{e.Message}");
        }
        if (!raw.State)
        {
            throw ApiException.FromCode(raw.Errno?.Value ?? 0, raw.Error ?? "");
        }

        return new MediaListPage
        {
            TotalCount = raw.Count?.Value ?? 0,
            Offset = raw.Offset?.Value ?? requestOffset,
            DirectoryId = raw.Cid ?? "",
            Items = (raw.Data ?? Array.Empty<RawMediaListItem>()).Select(item => item.ToItem()).ToList(),
        };
    }
}

internal sealed record RawFilesFallbackResponse(
    [property: JsonPropertyName("state")] bool State,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("errno")] FlexibleInt? Errno,
    [property: JsonPropertyName("count")] FlexibleInt? Count,
    [property: JsonPropertyName("offset")] FlexibleInt? Offset,
    [property: JsonPropertyName("data")] IReadOnlyList<RawFilesFallbackItem>? Data);

internal sealed record RawFilesFallbackItem(
    [property: JsonPropertyName("fid")] string? Fid,
    [property: JsonPropertyName("n")] string? N,
    [property: JsonPropertyName("pc")] string? Pc,
    [property: JsonPropertyName("s")] FlexibleLong? S,
    [property: JsonPropertyName("play_long")] FlexibleInt? PlayLong,
    [property: JsonPropertyName("current_time")] FlexibleInt? CurrentTime,
    [property: JsonPropertyName("played_end")] FlexibleInt? PlayedEnd,
    [property: JsonPropertyName("u")] string? U,
    [property: JsonPropertyName("vdi")] FlexibleInt? Vdi)
{
    public MediaListItem? ToItem()
    {
        // Returns null when any of the three required fields is missing. Missing numeric fields
        // default to 0.
        if (Fid is null || N is null || Pc is null) return null;
        var item = new MediaListItem
        {
            FileId = Fid,
            Name = N,
            PickCode = Pc,
            Size = S?.Value ?? 0L,
            PlayDuration = PlayLong?.Value ?? 0,
            CurrentPlayTime = CurrentTime?.Value ?? 0,
            IsPlayedEnd = (PlayedEnd?.Value ?? 0) == 1,
            CoverUrl = (U?.Length > 0 && Uri.TryCreate(U, UriKind.Absolute, out var cover)) ? cover : null,
            Definition = Vdi?.Value,
        };
        return item;
    }
}
