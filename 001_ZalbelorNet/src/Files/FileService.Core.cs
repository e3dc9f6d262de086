/*
 * Wraps the file-storage web API for folders, files, labels, shortcuts, history, batch renaming
 * and image previews, turning typed calls into GET or POST forms on fixed endpoints and the
 * replies into the library's own records. Most calls go through the injected client: plain actions
 * post a form and only check the reply's state (PostAsync), while list and info calls decode a
 * typed data payload. A few replies have their own top-level shape and are decoded from raw bytes,
 * falling back to the error envelope when that shape does not parse. The label list is the only
 * state kept between calls, cached in one field and cleared by label edits and deletes.
 * ExtractLivePhotoVideo is a pure byte scan and needs no client.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Files;

/// <summary>文件与文件夹：构造、地址、解码与各项操作。</summary>
public sealed partial class FileService
{
    /// <summary>
    /// Every endpoint below is concatenated onto this base, so the first entry of the own-domain
    /// list decides the host for all of them.
    /// </summary>
    private static readonly string Api = $"https://webapi.{InsecureRedirectUpgrade.OwnDomains[0]}";
    private static readonly string ListUrl = Api + "/files/list";
    private static readonly string SearchUrl = Api + "/files/search";
    private static readonly string HistoryListUrl = Api + "/history/list";
    private static readonly string HistoryReceiveListUrl = Api + "/history/receive_list";
    private static readonly string HistoryDeleteUrl = Api + "/history/delete";
    private static readonly string LabelAddUrl = Api + "/label/add";
    private static readonly string LabelListUrl = Api + "/label/list";
    private static readonly string LabelEditUrl = Api + "/label/edit";
    private static readonly string LabelDeleteUrl = Api + "/label/delete";
    private static readonly string LabelSetUrl = Api + "/label/set_files";
    private static readonly string LabelFilesUrl = Api + "/label/files";
    private static readonly string BlankDocumentUrl = Api + "/files/blank_doc";
    private static readonly string ExportDirUrl = Api + "/files/export_dir";
    private static readonly string CoverUrl = Api + "/files/cover_display";
    private static readonly string AddFolderUrl = Api + "/files/add_folder";
    private static readonly string RenameUrl = Api + "/files/rename";
    private static readonly string MoveUrl = Api + "/files/move";
    private static readonly string CopyUrl = Api + "/files/copy";
    private static readonly string DeleteUrl = Api + "/files/delete";
    private static readonly string EditUrl = Api + "/files/edit";
    private static readonly string InfoUrl = Api + "/files/info";
    private static readonly string RemarkUrl = Api + "/files/remark";
    private static readonly string PathUrl = Api + "/files/path";
    private static readonly string StarTimesUrl = Api + "/files/star_times";
    private static readonly string ShortcutUrl = Api + "/files/shortcut";
    private static readonly string DuplicatesUrl = Api + "/files/duplicates";
    private static readonly string HiddenModeUrl = Api + "/files/hidden_mode";
    private static readonly string ImageUrl = Api + "/files/image";
    private static readonly string ExifUrl = Api + "/files/exif";
    private static readonly string RenameSetNamesUrl = Api + "/batch_rename/set_names";
    private static readonly string RenameResetNamesUrl = Api + "/batch_rename/reset_names";
    private static readonly string RenameCleanNamesUrl = Api + "/batch_rename/clean_names";
    private static readonly string RenameSaveUrl = Api + "/batch_rename/save";
    private static readonly string RenameHistoryUrl = Api + "/batch_rename/history";
    private static readonly string RenameRulesUrl = Api + "/batch_rename/rules";

    /// <summary>Code of a delete the server asks to confirm (e.g. a shared folder among the targets).</summary>
    public const int DeleteWarningCode = 990101;
    /// <summary>Code of the delete warning for hidden files among the targets.</summary>
    public const int HiddenFileDeleteWarningCode = 990102;

    /// <summary>
    /// Shared by every request; the constructor rejects null, so members can use it without checks.
    /// </summary>
    private readonly ApiClient _client;
    /// <summary>
    /// Cached label list: null means not loaded or invalidated. LabelListAsync fills it, and
    /// EditLabelAsync and DeleteLabelsAsync reset it.
    /// </summary>
    private IReadOnlyList<FileLabel>? _labels;

    public FileService(ApiClient client) => _client = client ?? throw new ArgumentNullException(nameof(client));

    /// <summary>
    /// Formats with the invariant culture so numbers in forms and queries never pick up
    /// locale-specific digits or separators.
    /// </summary>
    private static string Num(long v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Used where the reply has state, errNo and data at the top level rather than inside an
    /// envelope. A JSON literal null and malformed JSON both become decoding errors, so callers
    /// only see ApiException.
    /// </summary>
    private static ListResponse DecodeListResponse(byte[] raw)
    {
        try { return JsonSerializer.Deserialize<ListResponse>(raw) ?? throw ApiException.Decoding("响应为空"); }
        catch (JsonException ex) { throw ApiException.Decoding(ex.Message); }
    }

    /// <summary>Decodes a reply with its own top-level shape; a reply that is only an error envelope
    /// (no such shape) throws the envelope's error.</summary>
    private static T DecodeWithEnvelopeFallback<T>(byte[] raw)
    {
        // Deserializing to null is reported as a decoding error, not returned.
        try { return JsonSerializer.Deserialize<T>(raw) ?? throw ApiException.Decoding("响应为空"); }
        catch (JsonException ex)
        {
            // When the typed shape fails, the bytes are read again as a bare envelope; if its
            // state reports failure, CheckState throws the server's own error, which is more
            // useful than the parse message.
            var envelope = ApiEnvelope<EmptyData>.Parse(raw);
            envelope.CheckState();
            // Reached only when the envelope does not report a failure, so the original parse
            // message is what the caller gets.
            throw ApiException.Decoding(ex.Message);
        }
    }

    /// <summary>
    /// Shared path for actions whose reply carries no data: any reply whose state is false is
    /// raised through CheckState.
    /// </summary>
    private async Task PostAsync(string url, Dictionary<string, string> form, CancellationToken ct) =>
        (await _client.EnvelopeAsync<EmptyData>(Endpoint.Post(url, form: form), ct).ConfigureAwait(false)).CheckState();

    /// <summary>
    /// Builds a one-entry form with the ids comma-joined, e.g. ["1","2","3"] gives "1,2,3"; an
    /// empty sequence gives an empty value.
    /// </summary>
    private static Dictionary<string, string> Ids(string key, IEnumerable<string> ids) => new() { [key] = string.Join(",", ids) };

    #region 列表 / 搜索 / 信息

    /// <summary>Every hit of a search, paged through up to <paramref name="max"/> items.</summary>
    public async Task<FileSearchResults> SearchAllAsync(string keyword, string? directoryId, FileTypeFilter typeFilter,
        string? suffix, int max = FileSearchResults.MaximumRecords, CancellationToken ct = default)
    {
        // Page size for each request; the last request is trimmed so the total never asks for more
        // than max.
        const int pageSize = 1000;
        var items = new List<FileItem>();
        int total = 0;
        // Trace with max 2500 and a server total of 1200: the first request asks offset 0, limit
        // 1000 and gets 1000; the second asks offset 1000, limit 1000, gets 200, and the loop
        // stops because 1200 reaches the total. With max at zero or below no request is made and
        // the total stays 0.
        while (items.Count < max)
        {
            // Offset is the count collected so far, so pages follow each other without gaps; a
            // null folder is sent as "0".
            var page = await SearchAsync(keyword, directoryId ?? "0", items.Count, Math.Min(pageSize, max - items.Count), suffix, typeFilter, ct).ConfigureAwait(false);
            // The total is taken from the latest page, so a total that changes between pages is
            // what is returned.
            total = page.TotalCount;
            items.AddRange(page.Items);
            // An empty page also stops the loop, so a server total larger than the real hit count
            // cannot make it spin.
            if (page.Items.Count == 0 || items.Count >= total) break;
        }
        return new FileSearchResults(items, total);
    }

    public async Task<Dictionary<string, DateTime>> StarTimesAsync(IEnumerable<string> fileIds, CancellationToken ct = default)
    {
        // Values arrive as flexible longs keyed by file id; the ids go out comma-joined under
        // file_ids.
        var data = await _client.SendAsync<Dictionary<string, FlexibleLong>>(Endpoint.Post(StarTimesUrl, form: Ids("file_ids", fileIds)), ct).ConfigureAwait(false);
        var result = new Dictionary<string, DateTime>();
        foreach (var (id, t) in data)
            if (HistoryEntryHelpers.ToDate(t) is { } date) result[id] = date;
        return result;
    }

    public async Task<FilePage> ListByLabelAsync(string labelId, int offset = 0, int limit = 30, CancellationToken ct = default)
    {
        // Paged by offset and limit; the reply is asked for as JSON and has the list shape, not an
        // envelope.
        var p = new Dictionary<string, string> { ["label_id"] = labelId, ["offset"] = Num(offset), ["limit"] = Num(limit), ["format"] = "json" };
        var decoded = DecodeListResponse(await _client.RawAsync(Endpoint.Get(LabelFilesUrl, p), ct).ConfigureAwait(false));
        // A failed state becomes an error with the server's number and message, or 0 and an empty
        // message when they are missing.
        if (!decoded.State) throw ApiException.FromCode(decoded.ErrNo ?? 0, decoded.Error ?? "");
        // The request offset is handed on so the page knows where it starts.
        return MapPage(decoded, offset);
    }

    public async Task<FileProperties> FileInfoAsync(string fileId, bool isFolder = false, CancellationToken ct = default)
    {
        // Missing fields fall back to empty strings, zero or null below; flag fields count as true
        // only when the server sends exactly 1.
        var d = await _client.SendAsync<InfoData>(Endpoint.Get(InfoUrl, new Dictionary<string, string> { ["file_id"] = fileId }), ct).ConfigureAwait(false);
        // The path runs from the root down; with no path both the joined text and the node list
        // are empty.
        var path = d.Paths ?? [];
        // The item is a folder if the server says so or if the caller already knows it is one, so
        // a reply without is_folder still keeps a known folder.
        return new FileProperties(d.FileName ?? "", d.IsFolder?.Value == 1 || isFolder, d.SizeText ?? "", d.FileCount?.Value ?? 0, d.FolderCount?.Value ?? 0,
            d.PlayLong?.Value ?? 0, d.ShowPlayLong?.Value == 1, d.Sha1 ?? "", d.PickCode ?? "", d.Score?.Value ?? 0, d.Star?.Value == 1, d.Desc ?? "",
            HistoryEntryHelpers.ToDate(d.CreateTime), HistoryEntryHelpers.ToDate(d.UploadTime), HistoryEntryHelpers.ToDate(d.ModifyTime),
            HistoryEntryHelpers.ToDate(d.OpenTime), HistoryEntryHelpers.ToDate(d.ReceiveTime), d.Labels ?? [],
            string.Join("/", path.Select(n => n.Name)), path.Select(n => new FilePathNode(n.Cid?.Value ?? "", n.Name ?? "")).ToList());
    }

    /// <summary>
    /// A missing remark comes back as an empty string rather than null.
    /// </summary>
    public async Task<string> GetRemarkAsync(string fileId, CancellationToken ct = default) =>
        (await _client.SendAsync<RemarkData>(Endpoint.Get(RemarkUrl, new Dictionary<string, string> { ["file_id"] = fileId }), ct).ConfigureAwait(false)).Desc ?? "";

    /// <summary>
    /// Posted with the same remark endpoint as the read, using desc as the new text.
    /// </summary>
    public Task SetRemarkAsync(string fileId, string remark, CancellationToken ct = default) =>
        PostAsync(RemarkUrl, new() { ["file_id"] = fileId, ["desc"] = remark }, ct);

    /// <summary>Names from the root to the folder; null when the folder no longer exists.</summary>
    public async Task<IReadOnlyList<string>?> FolderPathNamesAsync(string folderId, CancellationToken ct = default)
    {
        // The envelope is fetched without throwing so the not-found case can be told apart first.
        var envelope = await _client.EnvelopeAsync<List<PathItem>>(Endpoint.Get(PathUrl, new Dictionary<string, string> { ["cid"] = folderId }), ct).ConfigureAwait(false);
        // Only a failed state with the not-found code maps to null; the order matters, since
        // CheckState would throw for this case too.
        if (!envelope.State && envelope.Code == NotFoundCode) return null;
        envelope.CheckState();
        // Null data gives an empty list, and nameless nodes give empty strings.
        return (envelope.Data ?? []).Select(n => n.Name ?? "").ToList();
    }

    /// <summary>Server code for a file or folder that no longer exists.</summary>
    public const int NotFoundCode = 70002;

    public async Task<IReadOnlyList<DuplicateFile>> DuplicatesAsync(string fileId, CancellationToken ct = default)
    {
        // The file id of each duplicate is required in the reply; all other fields fall back to
        // empty, zero or null.
        var list = await _client.SendAsync<List<DuplicateRaw>>(Endpoint.Get(DuplicatesUrl, new Dictionary<string, string> { ["file_id"] = fileId }), ct).ConfigureAwait(false);
        return list.Select(r => new DuplicateFile(r.FileId.Value, r.Sha1 ?? "", r.PickCode ?? "", HistoryEntryHelpers.ToDate(r.UploadTime), r.FileName ?? "",
            r.FileSize?.Value ?? 0, r.Status?.Value ?? 0, r.Ico ?? "", r.ParentId?.Value ?? "", r.ParentName ?? "")).ToList();
    }

    #endregion

    #region 文件操作

    public async Task<string> CreateFolderReturningIdAsync(string parentId, string name, CancellationToken ct = default)
    {
        // Parent id goes under pid and the new name under cname; the id of the created folder is
        // read from the reply's cid.
        var data = await _client.SendAsync<FolderData>(Endpoint.Post(AddFolderUrl, form: new Dictionary<string, string> { ["pid"] = parentId, ["cname"] = name }), ct).ConfigureAwait(false);
        return data.Cid.Value;
    }

    /// <summary>
    /// The file id is part of the form key, the same key shape that BatchRenameSaveAsync builds for
    /// many files at once.
    /// </summary>
    public Task RenameAsync(string fileId, string newName, CancellationToken ct = default) =>
        PostAsync(RenameUrl, new() { [$"files_new_name[{fileId}]"] = newName }, ct);

    /// <summary>Moves the files. With <paramref name="checkConflict"/> the server moves nothing when
    /// names clash and reports the clashes; <paramref name="resolutions"/> then says per source id what to do.</summary>
    public async Task<MoveConflictCheck> MoveAsync(IReadOnlyList<string> fileIds, string targetId, bool checkConflict = false,
        IReadOnlyDictionary<string, MoveConflictAction>? resolutions = null, CancellationToken ct = default)
    {
        // All sources go to one target folder; ids are comma-joined under fid.
        var form = Ids("fid", fileIds);
        form["pid"] = targetId;
        // Only sent when asked for, so a plain move sends no conflict flag.
        if (checkConflict) form["show_conflict"] = "1";
        // A null resolution map adds no keys; each entry adds one key with the source id in
        // brackets and the action's API value.
        foreach (var (id, action) in resolutions ?? new Dictionary<string, MoveConflictAction>())
            form[$"conflict_action[{id}]"] = action.ToApiValue();
        var envelope = await _client.EnvelopeAsync<MoveConflictCheck>(Endpoint.Post(MoveUrl, form: form), ct).ConfigureAwait(false);
        envelope.CheckState();
        // Without data in the reply, the result is built from false, the number of requested ids
        // and an empty list, e.g. three ids give (false, 3, []).
        return envelope.Data ?? new MoveConflictCheck(false, fileIds.Count, []);
    }

    public Task CopyAsync(IReadOnlyList<string> fileIds, string targetId, CancellationToken ct = default)
    {
        var form = Ids("fid", fileIds);
        form["pid"] = targetId;
        return PostAsync(CopyUrl, form, ct);
    }

    /// <summary>Moves the files to the recycle bin. Without <paramref name="ignoreWarning"/> the server may
    /// refuse with a warning (<see cref="IsDeleteWarning"/>) that the user confirms.</summary>
    public Task DeleteAsync(IReadOnlyList<string> fileIds, string? parentId = null, bool ignoreWarning = false, CancellationToken ct = default)
    {
        var form = Ids("fid", fileIds);
        // The parent folder is sent only when non-empty, so null and an empty string both leave it
        // out.
        if (!string.IsNullOrEmpty(parentId)) form["pid"] = parentId;
        // A caller that caught a delete warning repeats the same call with this flag set to
        // confirm.
        if (ignoreWarning) form["ignore_warn"] = "1";
        return PostAsync(DeleteUrl, form, ct);
    }

    /// <summary>
    /// Matches both warning codes, so it is true for the hidden-file warning as well; use
    /// IsHiddenFileDeleteWarning to tell the two apart.
    /// </summary>
    public static bool IsDeleteWarning(Exception ex) =>
        ex is ApiException { Code: DeleteWarningCode or HiddenFileDeleteWarningCode };

    public static bool IsHiddenFileDeleteWarning(Exception ex) => ex is ApiException { Code: HiddenFileDeleteWarningCode };

    /// <summary>
    /// Every per-file flag setter below goes through here: same ids key, one field name and one
    /// value per request.
    /// </summary>
    private Task EditAsync(IReadOnlyList<string> fileIds, string field, string value, CancellationToken ct)
    {
        var form = Ids("fid", fileIds);
        form[field] = value;
        return PostAsync(EditUrl, form, ct);
    }

    public Task SetStarAsync(IReadOnlyList<string> fileIds, bool starred, CancellationToken ct = default) => EditAsync(fileIds, "star", starred ? "1" : "0", ct);
    public Task SetTopAsync(IReadOnlyList<string> fileIds, bool top, CancellationToken ct = default) => EditAsync(fileIds, "top", top ? "1" : "0", ct);
    public Task SetHiddenAsync(IReadOnlyList<string> fileIds, bool hidden, CancellationToken ct = default) => EditAsync(fileIds, "hidden", hidden ? "1" : "0", ct);
    public Task SetScoreAsync(IReadOnlyList<string> fileIds, int score, CancellationToken ct = default) => EditAsync(fileIds, "score", Num(score), ct);
    public Task SetShowPlayDurationAsync(IReadOnlyList<string> fileIds, bool show, CancellationToken ct = default) => EditAsync(fileIds, "show_play_long", show ? "1" : "0", ct);
    /// <summary>
    /// The folder is the only target id, and the cover image's file id is sent as the value.
    /// </summary>
    public Task SetCoverAsync(string folderId, string imageFileId, CancellationToken ct = default) => EditAsync([folderId], "cover", imageFileId, ct);

    /// <summary>Checks the 6-digit safe password; true lets the hidden files show.</summary>
    public async Task<bool> VerifyHiddenModeAsync(string password, CancellationToken ct = default)
    {
        // The password goes out as safe_pwd together with show=1.
        var envelope = await _client.EnvelopeAsync<EmptyData>(Endpoint.Post(HiddenModeUrl, form: new Dictionary<string, string> { ["show"] = "1", ["safe_pwd"] = password }), ct).ConfigureAwait(false);
        // The state is returned as is, without CheckState, so a rejected password comes back as
        // false rather than as an exception.
        return envelope.State;
    }

    /// <summary>
    /// Leaving hidden mode goes through PostAsync, so a failed state there does throw.
    /// </summary>
    public Task ExitHiddenModeAsync(CancellationToken ct = default) => PostAsync(HiddenModeUrl, new() { ["show"] = "0" }, ct);

    public Task DeleteHistoryAsync(IReadOnlyList<string> historyIds, bool receive, CancellationToken ct = default)
    {
        // The type field picks which history list the ids belong to: received items or the main
        // history.
        var form = Ids("ids", historyIds);
        form["type"] = receive ? "receive" : "history";
        return PostAsync(HistoryDeleteUrl, form, ct);
    }

    /// <summary>
    /// Clears a whole list with all=1; delete_source says whether the source files go too.
    /// </summary>
    public Task ClearHistoryAsync(bool receive, bool deleteSources, CancellationToken ct = default) =>
        PostAsync(HistoryDeleteUrl, new() { ["type"] = receive ? "receive" : "history", ["all"] = "1", ["delete_source"] = deleteSources ? "1" : "0" }, ct);

    #endregion

    #region 标签 / 快捷入口

    /// <summary>All labels of the account; kept after the first load unless <paramref name="force"/>.</summary>
    public async Task<IReadOnlyList<FileLabel>> LabelListAsync(bool force = false, CancellationToken ct = default)
    {
        // Served from the cache unless forced, so a forced call always reloads and replaces it.
        if (!force && _labels is { } cached) return cached;
        // Asks for up to 1000 labels in one request; a reply with no list caches an empty list.
        var data = await _client.SendAsync<LabelListData>(Endpoint.Get(LabelListUrl, new Dictionary<string, string> { ["limit"] = "1000" }), ct).ConfigureAwait(false);
        return _labels = data.List ?? [];
    }

    public async Task EditLabelAsync(string labelId, string? name, string? color, CancellationToken ct = default)
    {
        var form = new Dictionary<string, string> { ["id"] = labelId };
        // Null name or color are left out of the form, so only the given fields are sent.
        if (name is not null) form["name"] = name;
        if (color is not null) form["color"] = color;
        // The cache is dropped before posting, so the next list call reloads even when the post
        // fails.
        _labels = null;
        await PostAsync(LabelEditUrl, form, ct).ConfigureAwait(false);
    }

    public async Task DeleteLabelsAsync(IEnumerable<string> labelIds, CancellationToken ct = default)
    {
        // Same order as in EditLabelAsync: the cache is invalidated first, then the ids are posted
        // comma-joined under id.
        _labels = null;
        await PostAsync(LabelDeleteUrl, Ids("id", labelIds), ct).ConfigureAwait(false);
    }

    public Task SetFileLabelsAsync(IReadOnlyList<string> fileIds, IReadOnlyList<string> labelIds, FileLabelAction action, CancellationToken ct = default)
    {
        // Sets labels on files rather than changing the labels themselves, so the cached label
        // list stays as it is.
        var form = Ids("fid", fileIds);
        form["label_ids"] = string.Join(",", labelIds);
        form["action"] = action.ToApiValue();
        return PostAsync(LabelSetUrl, form, ct);
    }

    public async Task<IReadOnlyList<ShortcutEntry>> ShortcutListAsync(CancellationToken ct = default) =>
        (await _client.SendAsync<List<ShortcutEntry>>(Endpoint.Get(ShortcutUrl), ct).ConfigureAwait(false));

    public Task SetShortcutAsync(string fileId, bool on, CancellationToken ct = default) =>
        PostAsync(ShortcutUrl, new() { ["file_id"] = fileId, ["op"] = on ? "add" : "delete" }, ct);

    #endregion

    #region 批量重命名

    /// <summary>Opens a rename session with the files and their fixed names; returns its request id.</summary>
    public async Task<string> BatchRenameSetNamesAsync(IReadOnlyList<BatchRenameEntry> entries, CancellationToken ct = default)
    {
        // Each entry becomes four indexed keys, e.g. the second entry fills files[1][file_id],
        // files[1][file_name], files[1][new_name] and files[1][ignore].
        var form = new Dictionary<string, string>();
        for (int i = 0; i < entries.Count; i++)
        {
            form[$"files[{i}][file_id]"] = entries[i].Item.Id;
            form[$"files[{i}][file_name]"] = entries[i].Item.Name;
            form[$"files[{i}][new_name]"] = entries[i].NewName;
            form[$"files[{i}][ignore]"] = entries[i].Ignored ? "1" : "0";
        }
        // The request id returned here names the session for BatchRenameResetNamesAsync and
        // BatchRenameCleanNamesAsync.
        return (await _client.SendAsync<RenameReqData>(Endpoint.Post(RenameSetNamesUrl, form: form), ct).ConfigureAwait(false)).ReqId.Value;
    }

    /// <summary>New names of the session's files under the rules.</summary>
    public async Task<BatchRenameResetResult> BatchRenameResetNamesAsync(string reqId, IReadOnlyList<RenameRule> rules, CancellationToken ct = default)
    {
        // The rule form is copied into a new dictionary, then req_id is set; the indexer
        // overwrites any req_id already in the rule form.
        var form = new Dictionary<string, string>(RenameRule.FuncListForm(rules)) { ["req_id"] = reqId };
        // This reply has its own top-level shape, so it is read from raw bytes through the
        // envelope fallback.
        var r = DecodeWithEnvelopeFallback<ResetNamesResponse>(await _client.RawAsync(Endpoint.Post(RenameResetNamesUrl, form: form), ct).ConfigureAwait(false));
        // A failed state throws with the server's errno, or 0 when it is missing.
        if (!r.State) throw ApiException.FromCode(r.Errno?.Value ?? 0, r.Error);
        // Each data item is split into id and new name; the errno is kept in the result even on
        // success, with 0 when absent.
        return new BatchRenameResetResult((r.Data ?? []).Select(d => { var (id, name) = d; return new BatchRenamePreviewName(id.Value, name); }).ToList(), r.Errno?.Value ?? 0);
    }

    public async Task BatchRenameCleanNamesAsync(string reqId, CancellationToken ct = default)
    {
        // Cleanup is best effort: a server error is swallowed, while other exceptions, including
        // cancellation, still propagate.
        try { await PostAsync(RenameCleanNamesUrl, new() { ["req_id"] = reqId }, ct).ConfigureAwait(false); }
        catch (ApiException) { }
    }

    /// <summary>Renames each file id to its name.</summary>
    public Task BatchRenameSaveAsync(IReadOnlyDictionary<string, string> names, CancellationToken ct = default) =>
        PostAsync(RenameSaveUrl, names.ToDictionary(kv => $"files_new_name[{kv.Key}]", kv => kv.Value), ct);

    public async Task<RenameHistoryPage> BatchRenameHistoryAsync(IReadOnlyList<string> fileIds, int offset, int limit, CancellationToken ct = default)
    {
        var form = Ids("file_ids", fileIds);
        form["offset"] = Num(offset);
        form["limit"] = Num(limit);
        // Decoded like the reset reply; failure here is judged by code and message rather than
        // errno.
        var r = DecodeWithEnvelopeFallback<HistoryResponse>(await _client.RawAsync(Endpoint.Post(RenameHistoryUrl, form: form), ct).ConfigureAwait(false));
        if (!r.State) throw ApiException.FromCode(r.Code?.Value ?? 0, r.Message);
        // A category of "0" is passed as the folder flag; a create time that is not a valid
        // integer string gives a null date.
        var items = (r.Data?.List ?? []).Select(h => new RenameHistoryEntry(h.FileId.Value, h.FileName, h.FileOldName, h.FileCategory?.Value == "0",
            h.FileIco ?? "", long.TryParse(h.CreateTime?.Value, out var t) ? HistoryEntryHelpers.ToDate(t) : null)).ToList();
        // When the server sends no total, the number of returned entries stands in for it.
        return new RenameHistoryPage(r.Data?.Total?.Value ?? items.Count, items);
    }

    public async Task<IReadOnlyList<BatchRenameCommonRule>> BatchRenameCommonRulesAsync(CancellationToken ct = default)
    {
        var raw = await _client.SendAsync<List<BatchRenameCommonRule.Raw>>(Endpoint.Get(RenameRulesUrl), ct).ConfigureAwait(false);
        // Rules that do not normalize come back as null and are dropped by OfType.
        return raw.Select(r => r.Normalize()).OfType<BatchRenameCommonRule>().ToList();
    }

    public async Task<IReadOnlyList<RenameRule>> BatchRenameCommonRuleDetailAsync(int id, CancellationToken ct = default)
    {
        var raw = await _client.SendAsync<BatchRenameCommonRule.Raw>(Endpoint.Get(RenameRulesUrl, new Dictionary<string, string> { ["id"] = Num(id) }), ct).ConfigureAwait(false);
        // The same endpoint with an id returns one rule; if it does not normalize, the result is
        // an empty list.
        return raw.Normalize()?.Rules ?? [];
    }

    public Task BatchRenameAddCommonRuleAsync(string name, IReadOnlyList<RenameRule> rules, CancellationToken ct = default) =>
        PostAsync(RenameRulesUrl, new() { ["op"] = "add", ["rule_name"] = name, ["rules"] = RenameRule.RulesJSONString(rules) }, ct);

    public Task BatchRenameEditCommonRuleNameAsync(int id, string name, CancellationToken ct = default) =>
        PostAsync(RenameRulesUrl, new() { ["op"] = "edit", ["id"] = Num(id), ["rule_name"] = name }, ct);

    public Task BatchRenameDeleteCommonRuleAsync(int id, CancellationToken ct = default) =>
        PostAsync(RenameRulesUrl, new() { ["op"] = "delete", ["id"] = Num(id) }, ct);

    #endregion

    #region 图片预览

    public async Task<ImagePreviewInfo?> ImagePreviewAsync(string pickCode, CancellationToken ct = default) =>
        (await ImagePreviewWithCookiesAsync(pickCode, ct).ConfigureAwait(false)).Preview;

    /// <summary>The preview addresses and the cookies the image host wants with them.</summary>
    public async Task<(ImagePreviewInfo Preview, IReadOnlyDictionary<string, string> Cookies)> ImagePreviewWithCookiesAsync(string pickCode, CancellationToken ct = default)
    {
        // The raw response is needed because the cookies come from its headers and not from the
        // body.
        var (body, response) = await _client.RawResponseAsync(Endpoint.Get(ImageUrl, new Dictionary<string, string> { ["pickcode"] = pickCode }), ct).ConfigureAwait(false);
        // The response is disposed only after both the body and its cookies have been read.
        using (response)
        {
            var preview = ApiEnvelope<ImagePreviewInfo>.Parse(body).Result();
            // Cookie names compare by exact characters; when a name repeats, the later value
            // overwrites the earlier one.
            var cookies = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (name, value) in SetCookieParser.Parse(response)) cookies[name] = value;
            return (preview, cookies);
        }
    }

    public async Task<PhotoExifInfo?> PhotoExifAsync(string fileId, string? sha1, CancellationToken ct = default) =>
        await _client.SendAsync<PhotoExifInfo>(Endpoint.Get(ExifUrl, new Dictionary<string, string> { ["file_id"] = fileId, ["sha1"] = sha1 ?? "" }), ct).ConfigureAwait(false);

    /// <summary>The video a live photo carries after its image: the MP4/QuickTime data from its
    /// <c>ftyp</c> box to the end, or null when the image holds none.</summary>
    public static byte[]? ExtractLivePhotoVideo(byte[] imageBytes)
    {
        // Inputs shorter than 16 bytes are rejected at once.
        if (imageBytes.Length < 16) return null;
        ReadOnlySpan<byte> ftyp = "ftyp"u8;
        // The search starts at byte 8, so at least four bytes precede each match and the size can
        // be read. When nothing is found IndexOf gives -1, so at becomes 7 and the loop does not
        // run.
        for (int at = imageBytes.AsSpan(8).IndexOf(ftyp) + 8; at >= 8; )
        {
            int start = at - 4;
            // The box size is the big-endian 32-bit value in the four bytes before the match, e.g.
            // 00 00 00 20 gives 32.
            long size = (long)imageBytes[start] << 24 | (long)imageBytes[start + 1] << 16 | (long)imageBytes[start + 2] << 8 | imageBytes[start + 3];
            // Trace: with size 32 at start 100, a buffer of at least 132 bytes returns a new array
            // holding bytes 100 to the end; a size outside 8 to 4096, or one that runs past the
            // end, moves the search on.
            if (size is >= 8 and <= 4096 && start + size <= imageBytes.Length) return imageBytes[start..];
            // The search resumes just after the current match, so every later occurrence gets
            // checked in order.
            int next = imageBytes.AsSpan(at + 4).IndexOf(ftyp);
            at = next < 0 ? -1 : at + 4 + next;
        }
        return null;
    }

    #endregion

    #region 响应记录

    /// <summary>
    /// One node of a folder path: its id and its name.
    /// </summary>
    private sealed record PathItem([property: JsonPropertyName("cid")] FlexibleString? Cid, [property: JsonPropertyName("name")] string? Name);

    /// <summary>
    /// Top-level shape of a listing reply, with state and error fields next to the rows rather than
    /// in an envelope.
    /// </summary>
    private sealed record ListResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("errNo")] int? ErrNo,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("data")] IReadOnlyList<RawEntry>? Data,
        [property: JsonPropertyName("count")] int? Count,
        [property: JsonPropertyName("offset")] int? Offset,
        [property: JsonPropertyName("path")] IReadOnlyList<PathItem>? Path,
        [property: JsonPropertyName("use_cache")] int UseCache,
        [property: JsonPropertyName("cid")] FlexibleString? Cid,
        [property: JsonPropertyName("last_utime")] FlexibleLong? LastUtime,
        [property: JsonPropertyName("order")] string? Order,
        [property: JsonPropertyName("is_asc")] FlexibleInt? IsAsc,
        [property: JsonPropertyName("fc_mix")] FlexibleInt? FcMix);

    /// <summary>
    /// Top-level shape of a search reply, which can carry its error number under errCode, errNo or
    /// errno.
    /// </summary>
    private sealed record SearchResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("errCode")] int? ErrCode,
        [property: JsonPropertyName("errNo")] int? ErrNo,
        [property: JsonPropertyName("errno")] int? LowerErrNo,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("data")] IReadOnlyList<RawEntry>? Data,
        [property: JsonPropertyName("count")] int? Count,
        [property: JsonPropertyName("offset")] int? Offset,
        [property: JsonPropertyName("page_size")] FlexibleInt? PageSize);

    /// <summary>One row of a listing or search.</summary>
    private sealed record RawEntry(
        [property: JsonPropertyName("fid")] FlexibleId Fid,
        [property: JsonPropertyName("pid")] FlexibleId? Pid,
        [property: JsonPropertyName("n")] string? Name,
        [property: JsonPropertyName("fc")] FlexibleInt? Category,
        [property: JsonPropertyName("s")] FlexibleLong? Size,
        [property: JsonPropertyName("ico")] string? Ico,
        [property: JsonPropertyName("sha")] string? Sha1,
        [property: JsonPropertyName("pc")] string? PickCode,
        [property: JsonPropertyName("m")] FlexibleInt? Star,
        [property: JsonPropertyName("top")] FlexibleInt? Top,
        [property: JsonPropertyName("hdf")] FlexibleInt? Hidden,
        [property: JsonPropertyName("tp")] FlexibleLong? CreateTime,
        [property: JsonPropertyName("te")] FlexibleLong? UpdateTime,
        [property: JsonPropertyName("to")] FlexibleLong? OpenTime,
        [property: JsonPropertyName("star_time")] FlexibleLong? StarTime,
        [property: JsonPropertyName("fl")] IReadOnlyList<FileLabel>? Labels,
        [property: JsonPropertyName("u")] string? Thumb,
        [property: JsonPropertyName("play_long")] FlexibleInt? PlayLong,
        [property: JsonPropertyName("current_time")] FlexibleInt? Watched,
        [property: JsonPropertyName("played_end")] FlexibleInt? PlayedEnd,
        [property: JsonPropertyName("vdi")] FlexibleInt? Definition,
        [property: JsonPropertyName("score")] FlexibleInt? Score,
        [property: JsonPropertyName("remark")] FlexibleInt? HasRemark,
        [property: JsonPropertyName("show_play_long")] FlexibleInt? ShowPlayLong,
        [property: JsonPropertyName("is_share")] FlexibleInt? Shared,
        [property: JsonPropertyName("fvs")] FlexibleInt? Fvs,
        [property: JsonPropertyName("parent_name")] string? ParentName)
    {
        // The item is a folder when the category is 0; flags are true only for the value 1, and
        // missing numbers fall back to 0.
        public FileItem ToFileItem()
        {
            bool folder = Category?.Value == 0;
            string name = Name ?? "";
            return new FileItem
            {
                Id = Fid.Value, ParentId = Pid?.Value ?? "", Name = name, IsFolder = folder, Size = Size?.Value ?? 0,
                Ext = HistoryEntryHelpers.DeriveExt(folder, name, Ico ?? ""), Sha1 = Sha1, PickCode = PickCode,
                IsStarred = Star?.Value == 1, IsTop = Top?.Value == 1, IsHidden = Hidden?.Value == 1,
                CreateTime = HistoryEntryHelpers.ToDate(CreateTime), UpdateTime = HistoryEntryHelpers.ToDate(UpdateTime),
                ModifiedTime = HistoryEntryHelpers.ToDate(UpdateTime), OpenTime = HistoryEntryHelpers.ToDate(OpenTime),
                StarTime = HistoryEntryHelpers.ToDate(StarTime), Labels = Labels ?? [], ThumbUrl = HistoryEntryHelpers.DeriveThumbUrl(Thumb),
                PlayDuration = PlayLong?.Value, WatchedSeconds = Watched?.Value ?? 0, IsPlayedEnd = PlayedEnd?.Value == 1,
                VideoDefinition = Definition?.Value, Score = Score?.Value ?? 0, HasRemark = HasRemark?.Value == 1,
                ShowsPlayDuration = ShowPlayLong?.Value == 1, IsShared = Shared?.Value == 1, Fvs = Fvs?.Value ?? 0, ParentName = ParentName,
            };
        }

        /// <summary>Search rows carry no star time; it is looked up later (StarTimesAsync).</summary>
        public FileItem ToSearchFileItem() => ToFileItem() with { StarTime = null };
    }

    /// <summary>
    /// Receive-list replies report failure with code and message rather than errNo.
    /// </summary>
    private sealed record ReceiveListResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("code")] int? Code,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("data")] ReceiveListData? Data);

    private sealed partial record ReceiveListData
    {
        [JsonPropertyName("list")] public IReadOnlyList<ReceiveEntry> List { get; init; }
    }

    private sealed partial record ResetNamesItem
    {
        [JsonPropertyName("file_id")] public FlexibleString FileId { get; init; }
        [JsonPropertyName("file_name")] public string FileName { get; init; } = "";
    }

    /// <summary>
    /// Small payload records, each read from one or a few named reply fields.
    /// </summary>
    private sealed record CreateLabelData([property: JsonPropertyName("id")] FlexibleString? Id);
    private sealed record LabelListData([property: JsonPropertyName("list")] IReadOnlyList<FileLabel>? List);
    private sealed record FolderData([property: JsonPropertyName("cid")] FlexibleString Cid);
    private sealed record RemarkData([property: JsonPropertyName("desc")] string? Desc);
    private sealed record RenameReqData([property: JsonPropertyName("req_id")] FlexibleString ReqId);

    /// <summary>
    /// Counts read from a cover-display reply.
    /// </summary>
    private sealed record CoverDisplayData(
        [property: JsonPropertyName("affected")] FlexibleInt? AffectedCount,
        [property: JsonPropertyName("video")] FlexibleInt? VideoCount,
        [property: JsonPropertyName("audio")] FlexibleInt? AudioCount);

    /// <summary>
    /// Identifiers of a blank document, read from file_id, pick_code and file_name.
    /// </summary>
    private sealed record BlankDocData(
        [property: JsonPropertyName("file_id")] FlexibleString? FileId,
        [property: JsonPropertyName("pick_code")] string? PickCode,
        [property: JsonPropertyName("file_name")] string? FileName);

    /// <summary>
    /// A reply with its own state, message and error fields around the document data.
    /// </summary>
    private sealed record BlankDocResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("data")] BlankDocData? Data);

    /// <summary>
    /// Holds the id of an export.
    /// </summary>
    private sealed record ExportDirData([property: JsonPropertyName("export_id")] FlexibleString? ExportId);

    /// <summary>
    /// Identifiers of an export's file, read from the same three fields as the blank-document data.
    /// </summary>
    private sealed record ExportDirStatusData(
        [property: JsonPropertyName("file_id")] FlexibleString? FileId,
        [property: JsonPropertyName("pick_code")] string? PickCode,
        [property: JsonPropertyName("file_name")] string? FileName);

    /// <summary>
    /// Payload of the info endpoint. Times arrive as flexible longs and go through the same date
    /// conversion as the other replies.
    /// </summary>
    private sealed record InfoData(
        [property: JsonPropertyName("file_name")] string? FileName,
        [property: JsonPropertyName("is_folder")] FlexibleInt? IsFolder,
        [property: JsonPropertyName("size")] string? SizeText,
        [property: JsonPropertyName("count")] FlexibleInt? FileCount,
        [property: JsonPropertyName("folder_count")] FlexibleInt? FolderCount,
        [property: JsonPropertyName("play_long")] FlexibleInt? PlayLong,
        [property: JsonPropertyName("show_play_long")] FlexibleInt? ShowPlayLong,
        [property: JsonPropertyName("sha1")] string? Sha1,
        [property: JsonPropertyName("pick_code")] string? PickCode,
        [property: JsonPropertyName("score")] FlexibleInt? Score,
        [property: JsonPropertyName("star")] FlexibleInt? Star,
        [property: JsonPropertyName("desc")] string? Desc,
        [property: JsonPropertyName("ptime")] FlexibleLong? CreateTime,
        [property: JsonPropertyName("utime")] FlexibleLong? UploadTime,
        [property: JsonPropertyName("mtime")] FlexibleLong? ModifyTime,
        [property: JsonPropertyName("otime")] FlexibleLong? OpenTime,
        [property: JsonPropertyName("rtime")] FlexibleLong? ReceiveTime,
        [property: JsonPropertyName("labels")] IReadOnlyList<FileLabel>? Labels,
        [property: JsonPropertyName("paths")] IReadOnlyList<PathItem>? Paths);

    /// <summary>
    /// One row of the duplicates reply; only the file id is required.
    /// </summary>
    private sealed record DuplicateRaw(
        [property: JsonPropertyName("file_id")] FlexibleString FileId,
        [property: JsonPropertyName("sha1")] string? Sha1,
        [property: JsonPropertyName("pick_code")] string? PickCode,
        [property: JsonPropertyName("user_ptime")] FlexibleLong? UploadTime,
        [property: JsonPropertyName("file_name")] string? FileName,
        [property: JsonPropertyName("file_size")] FlexibleLong? FileSize,
        [property: JsonPropertyName("status")] FlexibleInt? Status,
        [property: JsonPropertyName("ico")] string? Ico,
        [property: JsonPropertyName("parent_id")] FlexibleString? ParentId,
        [property: JsonPropertyName("parent_name")] string? ParentName);

    #endregion
}
