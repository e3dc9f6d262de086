/*
 * Wraps the file listing, label, blank-document and directory-tree export calls. Each method
 * builds a string dictionary of form or query parameters, sends it through `_client`, checks the
 * decoded envelope's state and turns the payload into a result or an `ApiException`. Directory
 * listings go through `DecodeListResponse` and `MapPage`. The receive and history lists use
 * `DecodeWithEnvelopeFallback` and build their `FilePage` directly, with an empty path. Exporting
 * takes two calls: `ExportDirTreeAsync` returns an export id, then `GetExportDirStatusAsync` is
 * polled with it until it stops returning null.
 */
using System.Globalization;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Files;

public sealed partial class FileService
{
    #region 私有内核

    /// <summary>
    /// Fills every page field from nullable response fields with explicit defaults. A missing
    /// `Count` gives 0, and a missing server offset falls back to the offset that was requested.
    /// `ServerAscending` and `ServerFolderFirst` stay null when the server omits them, so callers
    /// can tell "not reported" from false. `ServerFolderFirst` is true only when `fc_mix` is 0,
    /// which is the same inversion `ListAsync` uses when sending it.
    /// </summary>
    private static FilePage MapPage(ListResponse response, int requestedOffset)
    {
        FilePage page = new()
        {
            Items = response.Data?.Select(static e => e.ToFileItem()).ToList() ?? [],
            TotalCount = response.Count ?? 0,
            Offset = response.Offset ?? requestedOffset,
            Path = response.Path?.Select(static node => new PathNode(node.Cid?.Value ?? "", node.Name ?? "")).ToList() ?? [],
            UsedCache = response.UseCache == 1,
            DirectoryId = response.Cid?.Value is { Length: > 0 } cidText ? cidText : null,
            ServerUtime = response.LastUtime?.Value ?? 0,
            ServerOrder = string.IsNullOrEmpty(response.Order) ? null : response.Order,
            ServerAscending = response.IsAsc is { } ascending ? ascending.Value == 1 : null,
            ServerFolderFirst = response.FcMix is { } fcMix ? fcMix.Value == 0 : null
        };
        return page;
    }

    #endregion

    #region 所有权

    public async Task<string> CreateLabelAsync(string name, CancellationToken ct = default)
    {
        var envelope = await _client
                             .EnvelopeAsync<CreateLabelData>(Endpoint.Post(LabelAddUrl, form: new Dictionary<string, string>{ ["name"] = name }),
                                                             ct)
                             .ConfigureAwait(false);
        envelope.CheckState();
        // After the state check, a missing or empty id is raised as a decoding error, so this
        // method never returns an empty label id.
        string id = envelope.Data?.Id?.Value ?? "";
        if (string.IsNullOrEmpty(id))
        {
            throw ApiException.Decoding("新建标签未返回 id");
        }

        return id;
    }

    #region 新建空白 Office 文档

    /// <summary>新建空白 Office 文档：〖parentId〗为父目录 fid、〖name〗为文件名（含扩展名）、
    /// 〖type〗决定模板。返回 (newFileId, pickCode, fileName)。</summary>
    public async Task<(string FileId, string PickCode, string FileName)> CreateBlankDocAsync(
            string parentId, string name, BlankDocType type = BlankDocType.Word,
            CancellationToken ct = default)
    {
        // Both checks run before any request is sent.
        ArgumentNullException.ThrowIfNull(parentId);
        ArgumentNullException.ThrowIfNull(name);

        var form = new Dictionary<string, string>
        {
            ["pid"] = parentId,
            ["file_name"] = name,
            ["type"] = ((int)type).ToString(CultureInfo.InvariantCulture)
        };
        byte[] raw = await _client.RawAsync(
                                           Endpoint.Post(BlankDocumentUrl, form: form),
                                           ct)
                                  .ConfigureAwait(false);
        // Only a missing or empty `PickCode` counts as failure here, so the returned `FileId` can
        // still be an empty string.
        var envelope = DecodeWithEnvelopeFallback<BlankDocResponse>(raw);
        if (!envelope.State || envelope.Data is not { PickCode.Length: > 0 } data)
        {
            // Error code 0 is used because this response carries no numeric code; the text prefers
            // `Message`, then `Error`, then a fixed default.
            throw ApiException.FromCode(0, envelope.Message ?? envelope.Error ?? "新建文档失败");
        }

        string newFileId = data.FileId?.Value ?? "";
        // When the server does not echo a file name, the requested name is returned instead.
        return (newFileId, data.PickCode!, data.FileName ?? name);
    }

    #endregion

    #region 生成 115 目录树 txt

    /// <summary>提交生成 115 目录树 txt 的任务，返回 export_id，
    /// 之后用 <see cref="GetExportDirStatusAsync"/> 轮询结果。</summary>
    public async Task<string> ExportDirTreeAsync(
            IReadOnlyList<string> fileIds, string target = "U_1_0", int? layerLimit = null,
            CancellationToken ct = default)
    {
        var form = new Dictionary<string, string>
        {
            ["file_ids"] = string.Join(",", fileIds),
            ["target"] = target
        };
        if (layerLimit is { } depth)
        {
            // The depth is clamped to 1..25, so 0 is sent as 1 and 40 as 25; when `layerLimit` is
            // null the key is omitted entirely.
            form["layer_limit"] = Math.Clamp(depth, 1, 25).ToString(CultureInfo.InvariantCulture);
        }

        ApiEnvelope<ExportDirData> envelope = await _client
                                                  .EnvelopeAsync<ExportDirData>(Endpoint.Post(ExportDirUrl, form: form), ct)
                                                  .ConfigureAwait(false);
        envelope.CheckState();
        string exportId = envelope.Data?.ExportId?.Value ?? "";
        return string.IsNullOrEmpty(exportId) ? throw ApiException.Decoding("导出未返回 export_id") : exportId;
    }

    /// <summary>轮询导出目录树当前状态。
    /// 尚未得到 file_id 与 pick_code 时返回 null。</summary>
    public async Task<DirTreeExport?> GetExportDirStatusAsync(string exportId, CancellationToken ct = default)
    {
        // The same export URL is used as for submission, but as a GET carrying the `export_id`
        // query.
        ApiEnvelope<ExportDirStatusData> envelope = await _client
                                                          .EnvelopeAsync<ExportDirStatusData>(Endpoint.Get(ExportDirUrl, new Dictionary<string, string>{ ["export_id"] = exportId }),
                                                                                              ct)
                                                          .ConfigureAwait(false);
        envelope.CheckState();
        string fileId = envelope.Data?.FileId?.Value ?? "", pickCode = envelope.Data?.PickCode ?? "";
        // Null means "not ready yet": both the file id and pick code must be non-empty before a
        // result is built, and a missing file name gets a fixed default.
        return string.IsNullOrEmpty(fileId) || string.IsNullOrEmpty(pickCode) ? null : new DirTreeExport(fileId, envelope.Data?.FileName ?? "目录树.txt", pickCode);
    }

    #endregion

    #region 列表 / 搜索

    public async Task<FilePage> ListAsync(
            string directoryId, int offset = 0, int limit = 30, FileSort? sort = null,
            FileTypeFilter typeFilter = FileTypeFilter.All, string? extFilter = null,
            bool starredOnly = false, bool folderPin = true, long lastOpenedSinceTicks = 0,
            bool useServerSortMemory = false, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(directoryId);
        // With no sort given, the default is update time, descending.
        sort ??= new FileSort(FileSort.Field.UpdateTime, false);

        Dictionary<string, string> p = new()
        {
            ["aid"] = "1",
            ["cid"] = directoryId,
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["custom_order"] = useServerSortMemory ? "0" : "1",
            ["natsort"] = "1",
            ["format"] = "json",
            ["last_utime"] = lastOpenedSinceTicks.ToString(CultureInfo.InvariantCulture)
        };
        if (!useServerSortMemory)
        {
            p["o"] = sort.SortField.ToApiValue();
            p["asc"] = sort.Ascending ? "1" : "0";
            // The flag is inverted: folderPin true sends "0". MapPage reads the same field back
            // with the same inversion.
            p["fc_mix"] = folderPin ? "0" : "1";
        }

        if (!string.IsNullOrEmpty(extFilter))
        {
            p["suffix"] = extFilter; // 按后缀过滤优先于类型
        }
        else if (typeFilter != FileTypeFilter.All)
        {
            p["type"] = ((int)typeFilter).ToString(CultureInfo.InvariantCulture);
        }

        if (starredOnly)
        {
            p["star"] = "1"; // 仅星标
        }

        // Unlike `ListAsync`'s `limit`, the receive and history lists clamp theirs, but here the
        // values are passed through unchecked.
        byte[] raw = await _client.RawAsync(Endpoint.Get(ListUrl, p), ct).ConfigureAwait(false);
        ListResponse decoded = DecodeListResponse(raw);
        if (!decoded.State)
        {
            // A missing error number becomes 0 and a missing message becomes "".
            throw ApiException.FromCode(decoded.ErrNo ?? 0, decoded.Error ?? "");
        }

        // The requested offset is passed along so `MapPage` can use it when the response has none.
        return MapPage(decoded, offset);
    }

    /// <summary>最近接收列表。</summary>
    public async Task<FilePage> ListReceiveAsync(
            int offset = 0, int limit = 30, FileTypeFilter typeFilter = FileTypeFilter.All,
            CancellationToken ct = default)
    {
        Dictionary<string, string> p = new()
        {
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
            ["limit"] = Math.Min(Math.Max(limit, 1), 100).ToString(CultureInfo.InvariantCulture),
            ["version"] = "0",
            ["format"] = "json"
        };
        if (typeFilter != FileTypeFilter.All)
        {
            p["file_type"] = ((int)typeFilter).ToString(CultureInfo.InvariantCulture);
        }

        byte[] raw = await _client.RawAsync(Endpoint.Get(HistoryReceiveListUrl, p), ct).ConfigureAwait(false);
        // The state test and the error fields come from the decoded envelope, and a failing state
        // throws before any items are read.
        ReceiveListResponse env = DecodeWithEnvelopeFallback<ReceiveListResponse>(raw);
        if (!env.State)
        {
            throw ApiException.FromCode(env.Code ?? 0, env.Message ?? "");
        }

        // The page is built directly, without `MapPage`. Offset echoes the request, the path is
        // empty, and the cache and server-sort fields keep their defaults.
        FilePage page = new()
        {
            Items = env.Data?.List?.Select(static e => e.ToFileItem()).ToList() ?? [],
            TotalCount = env.Data?.Total?.Value ?? 0,
            Offset = offset,
            Path = []
        };
        return page;
    }

    /// <summary>最近使用列表。</summary>
    public async Task<FilePage> ListHistoryAsync(
            int offset = 0, int limit = 30, FileTypeFilter typeFilter = FileTypeFilter.All,
            CancellationToken ct = default)
    {
        Dictionary<string, string> p = new()
        {
            ["type"] = "4", // 4=最近使用历史
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
            ["limit"] = Math.Min(Math.Max(limit, 1), 100).ToString(CultureInfo.InvariantCulture),
            ["format"] = "json"
        };
        if (typeFilter != FileTypeFilter.All)
        {
            // The type filter goes under `file_type` here, unlike `ListAsync`, which sends it as
            // `type`; in this request `type` is already fixed to the history kind.
            p["file_type"] = ((int)typeFilter).ToString(CultureInfo.InvariantCulture);
        }

        byte[] raw = await _client.RawAsync(Endpoint.Get(HistoryListUrl, p), ct).ConfigureAwait(false);
        HistoryListResponse env = DecodeWithEnvelopeFallback<HistoryListResponse>(raw);
        if (!env.State)
        {
            throw ApiException.FromCode(env.Code ?? 0, env.Message ?? "");
        }

        // Mapped the same way as the receive list: missing list or total gives an empty page with
        // count 0.
        FilePage page = new()
        {
            Items = env.Data?.List?.Select(static e => e.ToFileItem()).ToList() ?? [],
            TotalCount = env.Data?.Total?.Value ?? 0,
            Offset = offset,
            Path = []
        };
        return page;
    }

    #endregion

    #endregion
}
