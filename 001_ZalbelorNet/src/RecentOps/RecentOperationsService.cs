/*
 * Lists, pages, deletes and clears the server's "recent operations" records, and reads and writes
 * the switch that controls whether they are recorded. Every public method follows the same path:
 * it builds a string form, resolves the route with ClientInfo.LifeUrl, calls EnvelopeAsync with a
 * private response record, and runs CheckState before it reads Data. Raw records are then turned
 * into RecentOperationGroup, RecentOperationItem and FileItem values, with defaults for any
 * missing field. The only shared state is the client; the calls are independent, except that the
 * last_data cursor returned by ListAsync can be passed back to ListAsync or DeleteAsync.
 */
namespace Zalbelor.Net.RecentOps;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

/// <summary>
/// “最近打开”伪文件夹服务。
///
/// 语义要点：
/// - 列表：<c>ListAsync</c> 拉取服务端分组结果（<see cref="RecentOperationGroup"/>）与 tab 列表，
///   并透出 <c>count</c>（总数，缺省时为分组数）与 <c>last_data</c>（下一页游标）。
/// - 子页：<c>ItemsAsync</c> 拉某分组下的条目（路由 <c>life/recent_operation_items</c>）。
/// - 删除 / 清空：<c>DeleteAsync</c>（<c>delete_data[i].behavior_type / relation_id</c> 请求体）
///   与 <c>ClearAsync</c>（<c>tab_type</c>）。
/// - 开关：<c>IsRecordingEnabledAsync</c> / <c>SetRecordingEnabledAsync</c> 映射
///   <c>recent_operations_getoption</c> / <c>recent_operations_setoption</c>（形参 <c>open_life</c>）。
/// </summary>
public sealed class RecentOperationsService
{
    /// <summary>
    /// The option routes sit under calendar/ but are still resolved through LifeUrl, like the life/
    /// routes.
    /// </summary>
    private const string ListPath = "life/recent_operations";
    private const string ItemsPath = "life/recent_operation_items";
    private const string DeletePath = "life/recent_operations_del";
    private const string ClearPath = "life/recent_operations_clear";
    private const string GetOptionPath = "calendar/recent_operations_getoption";
    private const string SetOptionPath = "calendar/recent_operations_setoption";
    /// <summary>
    /// Set once in the constructor and used by every request.
    /// </summary>
    private readonly ApiClient _client;

    public RecentOperationsService(ApiClient client)
    {
        // A null client is rejected here, so no method has to check it again.
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    // ── 读：列表 ──

    /// <summary>
    /// 刷新最近打开列表。
    /// </summary>
    /// <param name="startTime">起始秒级时间戳。</param>
    /// <param name="endTime">截止秒级时间戳。</param>
    /// <param name="start">起始偏移（从 0 开始）。</param>
    /// <param name="limit">页大小，取值区间 [1, 100]。</param>
    /// <param name="lastData">续页游标（首次传 null）。</param>
    /// <param name="operationType">操作类型。</param>
    /// <param name="ct">取消令牌。</param>
    public async Task<RecentOperationsPage> ListAsync(
        long startTime = 0,
        long endTime = 0,
        int start = 0,
        int limit = 20,
        string? lastData = null,
        int operationType = 0,
        CancellationToken ct = default)
    {
        // All numbers are formatted with the invariant culture so no locale separators reach the
        // server. The limit is clamped, so 0 is sent as 1 and 500 as 100. A zero start or end time
        // is sent as "0" rather than left out.
        var form = new Dictionary<string, string>(6)
        {
            ["start_time"] = startTime.ToString(CultureInfo.InvariantCulture),
            ["end_time"] = endTime.ToString(CultureInfo.InvariantCulture),
            ["start"] = start.ToString(CultureInfo.InvariantCulture),
            ["limit"] = Math.Clamp(limit, 1, 100).ToString(CultureInfo.InvariantCulture),
            ["operation_type"] = operationType.ToString(CultureInfo.InvariantCulture)
        };

        // last_data is only sent when it is non-empty, so null and "" both request the first page.
        if (!string.IsNullOrEmpty(lastData))
        {
            form["last_data"] = lastData!;
        }

        var url = _client.ClientInfo.LifeUrl(ListPath);
        var env = await _client.EnvelopeAsync<RawData>(Endpoint.Get(url, form), ct).ConfigureAwait(false);
        // CheckState runs before Data is touched, so a failed envelope is handled before any
        // parsing.
        env.CheckState();

        var data = env.Data;
        // A missing list gives an empty group list rather than null.
        var groups = (data?.List ?? Array.Empty<RawGroup>()).Select(g => g.ToGroup()).ToList();
        // Tabs that lack a type or a name are dropped without notice, so the tab list may be
        // shorter than the server's array.
        var tabs = (data?.OperationType ?? Array.Empty<RawTab>())
            .Where(t => t.Type.HasValue && !string.IsNullOrEmpty(t.Name))
            .Select(t => new RecentOperationTab(t.Type!.Value.Value, t.Name!))
            .ToList();

        // If count is missing, the number of groups parsed in this page is used: three groups and
        // no count gives 3. LastData is passed through and stays null when the server omits it.
        return new RecentOperationsPage(data?.Count?.Value ?? groups.Count, data?.LastData, groups, tabs);
    }

    /// <summary>
    /// 拉取最近打开某分组下的条目（路由 <c>life/recent_operation_items</c>）。
    /// </summary>
    /// <param name="date">所属分组的日期。</param>
    /// <param name="behaviorType">所属分组的 <c>behavior_type</c>。</param>
    /// <param name="start">起始偏移（从 0 开始）。</param>
    /// <param name="limit">页大小，取值区间 [1, 100]。</param>
    /// <param name="ct">取消令牌。</param>
    public async Task<(IReadOnlyList<RecentOperationItem> Items, int Count)> ItemsAsync(
        string date,
        string behaviorType,
        int start = 0,
        int limit = 100,
        CancellationToken ct = default)
    {
        // Null date or behaviorType throws, but empty strings are still sent.
        ArgumentNullException.ThrowIfNull(date);
        ArgumentNullException.ThrowIfNull(behaviorType);
        // The limit here defaults to 100 and is clamped to the same [1, 100] range as in
        // ListAsync.
        var form = new Dictionary<string, string>(5)
        {
            ["date"] = date,
            ["behavior_type"] = behaviorType,
            ["start"] = start.ToString(CultureInfo.InvariantCulture),
            ["limit"] = Math.Clamp(limit, 1, 100).ToString(CultureInfo.InvariantCulture)
        };

        var url = _client.ClientInfo.LifeUrl(ItemsPath);
        var env = await _client.EnvelopeAsync<ItemsData>(Endpoint.Get(url, form), ct).ConfigureAwait(false);
        env.CheckState();

        var items = (env.Data?.List ?? Array.Empty<RawItem>()).Select(i => i.ToItem()).ToList();
        // As in ListAsync, the total falls back to the number of items parsed when count is
        // absent.
        return (items, env.Data?.Count?.Value ?? items.Count);
    }

    // ── 写：删除 / 清空 ──

    /// <summary>
    /// 删除指定条目（请求体：<c>delete_data[i].behavior_type / relation_id</c>）。
    ///
    /// <c>behaviorType</c> 或 <c>relationId</c> 任一为空的项会被过滤；
    /// 过滤后为空则直接返回，不发送请求。
    /// </summary>
    /// <param name="entries">待删除的 <c>(behaviorType, relationId)</c> 列表。</param>
    /// <param name="lastData">可选的 last_data。</param>
    /// <param name="ct">取消令牌。</param>
    public async Task DeleteAsync(IReadOnlyList<(string? BehaviorType, string? RelationId)> entries, string? lastData = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // Pairs with a null or empty part are removed: [("a","1"), ("b",null)] keeps only
        // ("a","1").
        var cleaned = entries.Where(e => !string.IsNullOrEmpty(e.BehaviorType) && !string.IsNullOrEmpty(e.RelationId)).ToList();
        if (cleaned.Count == 0)
        {
            // If every pair was removed, no request is sent and the call completes quietly.
            return;
        }

        // Default serializer options are used and the names come from the JsonPropertyName
        // attributes, so the field holds JSON such as [{"behavior_type":"a","relation_id":"1"}] as
        // a single form value.
        var deleteJson = JsonSerializer.Serialize(cleaned.Select(e => new DeleteEntryDto(e.BehaviorType!, e.RelationId!)).ToList(), (JsonSerializerOptions?)null);

        var form = new Dictionary<string, string>(2) { ["delete_data"] = deleteJson };
        if (!string.IsNullOrEmpty(lastData))
        {
            form["last_data"] = lastData!;
        }

        var url = _client.ClientInfo.LifeUrl(DeletePath);
        // Sent as a POST with the form, and only the envelope state is checked because there is no
        // payload to read.
        var env = await _client.EnvelopeAsync<EmptyData>(Endpoint.Post(url, null, form), ct).ConfigureAwait(false);
        env.CheckState();
    }

    /// <summary>
    /// 清空最近打开列表（<c>life/recent_operations_clear</c>）。
    /// </summary>
    /// <param name="tabType">清空目标 tab 类型。</param>
    /// <param name="ct">取消令牌。</param>
    public async Task ClearAsync(int tabType = 0, CancellationToken ct = default)
    {
        var url = _client.ClientInfo.LifeUrl(ClearPath);
        // tab_type defaults to 0 when the caller gives no tab.
        var form = new Dictionary<string, string>(1) { ["tab_type"] = tabType.ToString(CultureInfo.InvariantCulture) };
        var env = await _client.EnvelopeAsync<EmptyData>(Endpoint.Post(url, null, form), ct).ConfigureAwait(false);
        env.CheckState();
    }

    // ── 设置：记录开关 ──

    /// <summary>
    /// 读取“记录最近打开”开关（<c>open_life == 1</c> 视为开启）。
    /// </summary>
    public async Task<bool> IsRecordingEnabledAsync(CancellationToken ct = default)
    {
        var url = _client.ClientInfo.LifeUrl(GetOptionPath);
        var env = await _client.EnvelopeAsync<OptionData>(Endpoint.Get(url, null), ct).ConfigureAwait(false);
        env.CheckState();
        // Only exactly 1 counts as enabled. Missing data, a missing open_life or any other value
        // such as 2 reads as false.
        return env.Data?.OpenLife is { } v && v.Value == 1;
    }

    /// <summary>
    /// 写入“记录最近打开”开关：写 <c>open_life=1</c> 启用、<c>open_life=0</c> 关闭，
    /// 调用方无需自行取反。
    /// </summary>
    /// <param name="enabled">目标开关状态。</param>
    /// <param name="ct">取消令牌。</param>
    public async Task SetRecordingEnabledAsync(bool enabled, CancellationToken ct = default)
    {
        var url = _client.ClientInfo.LifeUrl(SetOptionPath);
        // The flag is written directly as "1" or "0", the same encoding that
        // IsRecordingEnabledAsync reads back.
        var form = new Dictionary<string, string>(1) { ["open_life"] = enabled ? "1" : "0" };
        var env = await _client.EnvelopeAsync<EmptyData>(Endpoint.Post(url, null, form), ct).ConfigureAwait(false);
        env.CheckState();
    }

    // ── DTO ──

    private sealed record DeleteEntryDto(
        [property: JsonPropertyName("behavior_type")] string BehaviorType,
        [property: JsonPropertyName("relation_id")] string RelationId);

    /// <summary>
    /// Shape of the list response; every field is nullable, so a partial payload still parses.
    /// </summary>
    private sealed record RawData(
        [property: JsonPropertyName("count")] FlexibleInt? Count,
        [property: JsonPropertyName("last_data")] string? LastData,
        [property: JsonPropertyName("list")] IReadOnlyList<RawGroup>? List,
        [property: JsonPropertyName("operation_type")] IReadOnlyList<RawTab>? OperationType);

    /// <summary>
    /// One tab entry, kept by ListAsync only when both type and name are present.
    /// </summary>
    private sealed record RawTab(
        [property: JsonPropertyName("type")] FlexibleInt? Type,
        [property: JsonPropertyName("name")] string? Name);

    /// <summary>
    /// Response of the get-option route; only open_life is read.
    /// </summary>
    private sealed record OptionData([property: JsonPropertyName("open_life")] FlexibleInt? OpenLife);

    /// <summary>
    /// Response of the items route; count is optional, as in RawData.
    /// </summary>
    private sealed record ItemsData(
        [property: JsonPropertyName("count")] FlexibleInt? Count,
        [property: JsonPropertyName("list")] IReadOnlyList<RawItem>? List);

    /// <summary>
    /// ToGroup turns every null string into "". Total is taken from total, then from the length of
    /// items, then 0: no total and four items gives 4.
    /// </summary>
    private sealed record RawGroup(
        [property: JsonPropertyName("total")] FlexibleInt? Total,
        [property: JsonPropertyName("update_time")] FlexibleLong? UpdateTime,
        [property: JsonPropertyName("source")] string? Source,
        [property: JsonPropertyName("date")] string? Date,
        [property: JsonPropertyName("behavior_type")] string? BehaviorType,
        [property: JsonPropertyName("tab_title")] string? TabTitle,
        [property: JsonPropertyName("relation_id")] string? RelationId,
        [property: JsonPropertyName("items")] IReadOnlyList<RawItem>? Items)
    {
        // 服务端不带 total 时，按 items 长度兜底。
        public RecentOperationGroup ToGroup() => new(
            Total: Total?.Value ?? Items?.Count ?? 0,
            UpdateTime: RawItem.TsDate(UpdateTime),
            Source: Source ?? "",
            Date: Date ?? "",
            BehaviorType: BehaviorType ?? "",
            TabTitle: TabTitle ?? "",
            RelationId: RelationId ?? "",
            Items: (Items ?? Array.Empty<RawItem>()).Select(i => i.ToItem()).ToList());
    }

    /// <summary>
    /// One record as the server sends it; ToItem maps it to a FileItem plus an optional old name.
    /// </summary>
    private sealed record RawItem(
        [property: JsonPropertyName("id")] FlexibleId? Id,
        [property: JsonPropertyName("file_id")] FlexibleId? FileId,
        [property: JsonPropertyName("parent_id")] FlexibleId? ParentId,
        [property: JsonPropertyName("file_name")] string? FileName,
        [property: JsonPropertyName("file_category")] FlexibleInt? FileCategory,
        [property: JsonPropertyName("file_type")] FlexibleInt? FileType,
        [property: JsonPropertyName("file_size")] FlexibleLong? FileSize,
        [property: JsonPropertyName("sha1")] string? Sha1,
        [property: JsonPropertyName("pick_code")] string? PickCode,
        [property: JsonPropertyName("update_time")] FlexibleLong? UpdateTime,
        [property: JsonPropertyName("create_time")] FlexibleLong? CreateTime,
        [property: JsonPropertyName("source")] string? Source,
        [property: JsonPropertyName("iv")] FlexibleInt? Iv,
        [property: JsonPropertyName("isv")] FlexibleInt? Isv,
        [property: JsonPropertyName("is_mark")] FlexibleInt? IsMark,
        [property: JsonPropertyName("parent_name")] string? ParentName,
        [property: JsonPropertyName("ico")] string? Ico,
        [property: JsonPropertyName("d_img")] string? DImg,
        [property: JsonPropertyName("thumb_l")] string? ThumbL,
        [property: JsonPropertyName("play_long")] FlexibleInt? PlayLong,
        [property: JsonPropertyName("vdi")] FlexibleInt? Vdi,
        [property: JsonPropertyName("current_time")] FlexibleInt? CurrentTime,
        [property: JsonPropertyName("old_file_name")] string? OldFileName)
    {
        // 秒级时间戳转本地时间，仅当值 > 0 时转换。
        public static DateTime? TsDate(FlexibleLong? value)
        {
            // Null, zero or negative timestamps become null, so a missing time never shows up as
            // the 1970 epoch.
            if (value is not { } v || v.Value <= 0)
            {
                return null;
            }

            // The result depends on the machine's time zone. Values beyond the range
            // DateTimeOffset supports make FromUnixTimeSeconds throw.
            return DateTimeOffset.FromUnixTimeSeconds(v.Value).LocalDateTime;
        }

        public RecentOperationItem ToItem()
        {
            // file_category == 0 表示目录（缺省按文件处理）。
            var isDir = (FileCategory?.Value ?? 1) == 0;
            // Folders always get an empty extension; files try ico first and then the name.
            var extName = isDir ? "" : DeriveExt(FileName ?? "", Ico);
            // iv takes precedence: if iv is present but 0, isv is not consulted and the item is
            // not treated as video.
            var videoFlag = Iv?.Value ?? Isv?.Value ?? 0;
            var isVideo = videoFlag == 1;
            // thumb_l is preferred over d_img. A string that is not an absolute URI leaves
            // ThumbUrl null instead of throwing.
            var thumbRaw = !string.IsNullOrEmpty(ThumbL) ? ThumbL : !string.IsNullOrEmpty(DImg) ? DImg : null;
            Uri? thumbUri = thumbRaw is not null && Uri.TryCreate(thumbRaw, UriKind.Absolute, out var parsed) ? parsed : null;

            var modifiedTime = TsDate(UpdateTime);
            var created = TsDate(CreateTime);

            // Id comes from file_id, while the record's own id becomes HistoryId. ModifiedTime
            // falls back to the creation time, and VideoDefinition is set only for video items.
            var fileItem = new FileItem
            {
                Id = FileId?.Value ?? "",
                ParentId = ParentId?.Value ?? "",
                Name = FileName ?? "",
                IsFolder = isDir,
                Size = FileSize?.Value ?? 0,
                ModifiedTime = modifiedTime ?? created,
                Ext = extName,
                Sha1 = Sha1,
                PickCode = PickCode,
                IsStarred = IsMark?.Value == 1,
                ThumbUrl = thumbUri,
                PlayDuration = PlayLong?.Value,
                CreateTime = created,
                UpdateTime = modifiedTime,
                OpenTime = null,
                VideoDefinition = isVideo ? Vdi?.Value : null,
                // 服务端给出的当前播放秒，透传为续播秒。
                WatchedSeconds = CurrentTime?.Value ?? 0,
                HistoryId = Id?.Value
            };

            // An empty parent name is stored as null so that callers only need a null check.
            fileItem.ParentName = string.IsNullOrEmpty(ParentName) ? null : ParentName;

            // 显式传出旧名，便于上层在需要的场景自行拼接。
            var oldName = string.IsNullOrEmpty(OldFileName) ? null : OldFileName;

            // The old file name is null unless the server sent a non-empty one.
            return new RecentOperationItem(fileItem, oldName);
        }

        /// <summary>
        /// 优先服务端 <c>ico</c>，否则回退到文件名末尾 `.ext`，两端均空返回空字符串。
        /// </summary>
        private static string DeriveExt(string name, string? ico)
        {
            // A non-empty ico is returned as-is, without checking it against the file name.
            if (!string.IsNullOrEmpty(ico))
            {
                return ico!;
            }

            var dot = name.LastIndexOf('.');
            // dot <= 0 covers names with no dot (-1) and a leading dot (".bashrc" gives ""); a
            // trailing dot ("a.") also gives "".
            if (dot <= 0 || dot == name.Length - 1)
            {
                return "";
            }

            // Only the last segment is returned, so "movie.tar.gz" gives "gz".
            return name[(dot + 1)..];
        }
    }
}
