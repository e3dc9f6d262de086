/*
 * Runs two remote file calls through the shared _client, passing the cancellation token along.
 * SearchAsync builds a GET query from the keyword, folder, paging and one optional filter, then
 * decodes the raw bytes itself into SearchResponse. If the state flag is false it raises an
 * ApiException; otherwise it maps the entries into a FilePage. SwitchCoverDisplayAsync posts a
 * comma-joined ID list with a 1/0 flag through EnvelopeAsync and returns three counts, each
 * defaulting to 0.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Networking.Json;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Files;

/// <summary>文件与文件夹的列表、查询、信息、星标、封面与重命名。</summary>
public sealed partial class FileService
{
    /// <summary>
    /// 搜索文件（关键字 + 条件）。
    /// </summary>
    /// <remarks>
    /// suffix 非空时只按后缀过滤，否则按类型过滤（<see cref="FileTypeFilter.All"/> 时不过滤）。
    /// </remarks>
    /// <param name="keyword">关键字（必填）。</param>
    /// <param name="directoryId">搜索源文件夹 ID，默认根目录 "0"。</param>
    /// <param name="offset">偏移量（默认 0）。</param>
    /// <param name="limit">每页数量，默认 30。</param>
    /// <param name="suffix">文件后缀过滤（优先于 <paramref name="typeFilter"/>）。</param>
    /// <param name="typeFilter">类型过滤，仅在 suffix 为空时生效。</param>
    public async Task<FilePage> SearchAsync(
        string keyword,
        string directoryId = "0",
        int offset = 0,
        int limit = 30,
        string? suffix = null,
        FileTypeFilter typeFilter = FileTypeFilter.All,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(keyword);
        ArgumentNullException.ThrowIfNull(directoryId);
        // Invariant culture keeps offset and limit as plain digits whatever the thread locale;
        // neither value is range-checked here.
        var query = new Dictionary<string, string>
        {
            ["search_value"] = keyword,
            ["cid"] = directoryId,
            ["aid"] = "1",
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["format"] = "json",
        };
        // Suffix wins over type: with suffix "mp4" and any typeFilter, only suffix is sent; an
        // empty string counts as no suffix.
        if (!string.IsNullOrEmpty(suffix))
        {
            query["suffix"] = suffix;
        }
        else if (typeFilter != FileTypeFilter.All)
        {
            // The enum's underlying integer is what the server receives.
            query["type"] = ((int)typeFilter).ToString(CultureInfo.InvariantCulture);
        }

        var bytes = await _client.RawAsync(Endpoint.Get(SearchUrl, query: query), ct).ConfigureAwait(false);
        SearchResponse response;
        // A null result, JsonException and NotSupportedException all become a decoding
        // ApiException, so callers catch one type.
        try
        {
            response = JsonSerializer.Deserialize<SearchResponse>(bytes)
                ?? throw ApiException.Decoding("响应为空");
        }
        catch (JsonException ex) { throw ApiException.Decoding(ex.Message); }
        catch (NotSupportedException ex) { throw ApiException.Decoding(ex.Message); }

        if (!response.State)
        {
            // Uses the first non-null of the three error-code fields, else 0; a missing message
            // becomes an empty string.
            throw ApiException.FromCode(response.ErrCode ?? response.ErrNo ?? response.LowerErrNo ?? 0, response.Error ?? "");
        }

        var page = new FilePage
        {
            Items = (response.Data ?? Array.Empty<RawEntry>())
                .Select(entry => entry.ToSearchFileItem())
                .ToList(),
        };
        page.TotalCount = response.Count ?? 0;
        // Prefers the server's offset, falling back to the requested one.
        page.Offset = response.Offset ?? offset;
        // Search results span folders, so no breadcrumb path is given.
        page.Path = [];
        page.ServerPageSize = response.PageSize?.Value;
        return page;
    }

    /// <summary>
    /// 设置视频文件封面展示：打开或关闭。
    /// </summary>
    /// <param name="fileIds">待设置封面的视频文件 ID 列表。</param>
    /// <param name="show">true 打开 / false 关闭封面展示。</param>
    /// <param name="ct">取消令牌。</param>
    /// <returns>影响的文件数，以及视频/音频文件数（缺失按 0）。</returns>
    public async Task<CoverDisplayResult> SwitchCoverDisplayAsync(
        IReadOnlyList<string> fileIds, bool show, CancellationToken ct = default)
    {
        var data = new Dictionary<string, string>
        {
            ["file_id"] = string.Join(",", fileIds),
            ["show"] = show ? "1" : "0",
        };
        var envelope = await _client.EnvelopeAsync<CoverDisplayData>(
            Endpoint.Post(CoverUrl, query: null, form: data), ct).ConfigureAwait(false);
        // The state check runs before any Data field is read.
        envelope.CheckState();
        return new CoverDisplayResult(
            envelope.Data?.AffectedCount?.Value ?? 0,
            envelope.Data?.VideoCount?.Value ?? 0,
            envelope.Data?.AudioCount?.Value ?? 0);
    }
}
