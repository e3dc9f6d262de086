/*
 * Wraps the listen library of the multimedia API, sending every call through one MultimediaApi
 * fixed to library "listen" and the listen channel. Readers build a query dictionary, usually
 * starting from Paging, send it as a GET under an ac, and turn the returned JsonElement into
 * records with the static helpers. Writers post a form under an op; calls that link files go to
 * the relate_file path instead. Page results carry the requested offset back so callers can ask
 * for the next page, and the Item and File parsers are internal so other code can reuse them.
 */
using System.Text.Json;
using Zalbelor.Net.Networking;
using static Zalbelor.Net.Listen.MultimediaApi;

namespace Zalbelor.Net.Listen;

/// <summary>
/// 我听（听单/有声库）：书架四栏、搜索与筛选、详情与关联文件、类型/人物/评分编辑。
/// 读走 GET <c>/multimedia/listen?ac=…</c>，写走 POST <c>op=…</c>，文件关联走 <c>/multimedia/relate_file</c>。
/// </summary>
public sealed class ListenService(ApiClient client)
{
    /// <summary>
    /// Channel and library are fixed here, so no method below sends them itself.
    /// </summary>
    private readonly MultimediaApi _api = new(client, "listen", ListenChannel.Listen);

    /// <summary>同一会话的客户端（页面取文件、联系人服务时沿用）。</summary>
    public ApiClient Client => _api.Client;

    /// <summary>
    /// Every bookshelf column is the same index read, told apart by section. For Recent with limit
    /// 20 and offset 40, the query holds limit=20, offset=40 and the section number, then GetAsync
    /// adds ac and channel. Extra keys are copied last and overwrite any earlier key of the same
    /// name.
    /// </summary>
    private Task<ListenPage> SectionAsync(ListenSection section, int limit, int offset, CancellationToken ct, Dictionary<string, string>? extra = null)
    {
        var args = Paging(limit, offset);
        args["section"] = I((int)section);
        foreach (var (k, v) in extra ?? []) args[k] = v;
        return PageAsync("index", args, offset, ct);
    }

    /// <summary>
    /// Page reads rows from list and the total from count, using the row count when count is
    /// absent. The offset is not in the response, so it is passed through.
    /// </summary>
    private async Task<ListenPage> PageAsync(string ac, Dictionary<string, string> args, int offset, CancellationToken ct)
    {
        var (items, count) = Page(await _api.GetAsync(ac, args, ct).ConfigureAwait(false), Item);
        return new ListenPage(items, count, offset);
    }

    public Task<ListenPage> RecentListenAsync(int limit, int offset, CancellationToken ct = default) =>
        SectionAsync(ListenSection.Recent, limit, offset, ct);

    /// <summary>
    /// The collection column also names its owner: file_id and user_id go out as extra query keys.
    /// </summary>
    public Task<ListenPage> CollectionListenAsync(int fileId, int userId, int limit, int offset, CancellationToken ct = default) =>
        SectionAsync(ListenSection.Collection, limit, offset, ct, new() { ["file_id"] = I(fileId), ["user_id"] = I(userId) });

    /// <summary>最近添加；<paramref name="isNotCounter"/> 作升序标志随 <c>asc</c> 发出。</summary>
    public Task<ListenPage> RecentAddedAsync(int limit, int offset, bool isNotCounter, CancellationToken ct = default) =>
        SectionAsync(ListenSection.Added, limit, offset, ct, new() { ["asc"] = isNotCounter ? "1" : "0" });

    public Task<ListenPage> NotListenedAsync(int limit, int offset, CancellationToken ct = default) =>
        SectionAsync(ListenSection.Unlistened, limit, offset, ct);

    /// <summary>
    /// Marking and unmarking listened files are two ops of the same relate_file post, with the ids
    /// joined by commas.
    /// </summary>
    public Task MarkListenedAsync(int multimediaId, IReadOnlyList<string> fileIds, CancellationToken ct = default) =>
        _api.RelateFilesAsync("listened", multimediaId, fileIds, ct);

    public Task DeleteRecentListenAsync(int multimediaId, IReadOnlyList<string> fileIds, CancellationToken ct = default) =>
        _api.RelateFilesAsync("unlistened", multimediaId, fileIds, ct);

    /// <summary>
    /// Posts only op and channel; no item id is sent.
    /// </summary>
    public Task ClearRecentListenAsync(CancellationToken ct = default) => _api.PostAsync("clear_recent", null, ct);

    public Task SetCollectionAsync(int multimediaId, bool collection, CancellationToken ct = default) =>
        _api.PostAsync("collection", new() { ["multimedia_id"] = I(multimediaId), ["is_collection"] = collection ? "1" : "0" }, ct);

    /// <summary>筛选搜索（类型/人物/年份/地区/收藏）。</summary>
    public Task<ListenPage> SearchAsync(string? keyWord, int? styleId = null, string? name = null, string? year = null,
        string? country = null, int? collection = null, int start = 0, int count = 60, CancellationToken ct = default)
    {
        // count fills the limit key and start fills the offset key.
        var args = Paging(count, start);
        // Opt drops null and empty values, so an empty year or country is left out of the query
        // rather than sent blank. A styleId or collection of 0 is still sent, because "0" is not
        // empty.
        void Opt(string k, string? v) { if (!string.IsNullOrEmpty(v)) args[k] = v; }
        Opt("keyword", keyWord);
        Opt("type_id", styleId?.ToString());
        Opt("name", name);
        Opt("year", year);
        Opt("country", country);
        Opt("is_collection", collection?.ToString());
        return PageAsync("search", args, start, ct);
    }

    /// <summary>按名搜索，可排除一条（关联子集时排除自身）。</summary>
    public Task<ListenPage> SearchAsync(string? keyword, int excludeId = 0, int offset = 0, int limit = 60, CancellationToken cancellationToken = default)
    {
        // Unlike the filter overload, keyword is always sent (an empty string when null), while
        // exclude_id is sent only when positive.
        var args = Paging(limit, offset);
        args["keyword"] = keyword ?? "";
        if (excludeId > 0) args["exclude_id"] = I(excludeId);
        return PageAsync("search", args, offset, cancellationToken);
    }

    public async Task<IReadOnlyList<ListenType>> TypeListAsync(int? parentId = null, CancellationToken cancellationToken = default)
    {
        // Without a parent id no arguments are passed and GetAsync starts from an empty
        // dictionary. List accepts either an object holding a list array or a bare array.
        var data = await _api.GetAsync("types", parentId is { } p ? new() { ["parent_id"] = I(p) } : null, cancellationToken).ConfigureAwait(false);
        return List(data).Select(Type).ToList();
    }

    /// <summary>
    /// The id is sent only when positive, so null or 0 creates a type. The result is the id field
    /// of the response, or 0 when that field is absent.
    /// </summary>
    public async Task<int> SaveTypeAsync(string name, int? id = null, int parentId = 0, int isCollection = 0, CancellationToken cancellationToken = default)
    {
        var form = new Dictionary<string, string> { ["name"] = name, ["parent_id"] = I(parentId), ["is_collection"] = I(isCollection) };
        if (id is > 0) form["id"] = I(id.Value);
        return Int(await _api.PostAsync("save_type", form, cancellationToken).ConfigureAwait(false), "id");
    }

    public Task DeleteTypeAsync(int id, CancellationToken ct = default) => _api.PostAsync("delete_type", new() { ["id"] = I(id) }, ct);

    public async Task<IReadOnlyList<ListenRelatedCategory>> RelatedCategoriesAsync(CancellationToken ct = default) =>
        List(await _api.GetAsync("categories", null, ct).ConfigureAwait(false)).Select(c => new ListenRelatedCategory(Int(c, "id"), Str(c, "name"))).ToList();

    /// <summary>
    /// Follows the same create-or-update pattern as SaveTypeAsync.
    /// </summary>
    public async Task<int> SaveRelatedCategoryAsync(string name, int? id, CancellationToken ct = default)
    {
        var form = new Dictionary<string, string> { ["name"] = name };
        if (id is > 0) form["id"] = I(id.Value);
        return Int(await _api.PostAsync("save_category", form, ct).ConfigureAwait(false), "id");
    }

    /// <summary>
    /// Missing values become empty strings, so the result keeps one entry per row.
    /// </summary>
    public async Task<IReadOnlyList<string>> RelatedNamesAsync(int categoryId, CancellationToken ct = default) =>
        List(await _api.GetAsync("names", new() { ["category_id"] = I(categoryId) }, ct).ConfigureAwait(false)).Select(n => Str(n, "value") ?? "").ToList();

    /// <summary>
    /// Reads names without category_id, keeping role_name beside each value.
    /// </summary>
    public async Task<IReadOnlyList<(string Name, string Role)>> AllRelatedNamesWithRoleAsync(CancellationToken ct = default) =>
        List(await _api.GetAsync("names", null, ct).ConfigureAwait(false)).Select(n => (Str(n, "value") ?? "", Str(n, "role_name") ?? "")).ToList();

    /// <summary>
    /// String elements are kept as they are and anything else as raw JSON, so 2019 and "2019" both
    /// become "2019".
    /// </summary>
    public async Task<IReadOnlyList<string>> YearListAsync(int limit, int offset, CancellationToken ct = default) =>
        List(await _api.GetAsync("years", Paging(limit, offset), ct).ConfigureAwait(false)).Select(y => y.ValueKind == JsonValueKind.String ? y.GetString()! : y.GetRawText()).ToList();

    public async Task<ListenDetail> DetailAsync(int multimediaId, CancellationToken ct = default)
    {
        var d = await _api.GetAsync("detail", new() { ["multimedia_id"] = I(multimediaId) }, ct).ConfigureAwait(false);
        // When extra is missing or null this falls back to a default JsonElement. Get treats that
        // as not an object, so every extra field ends up an empty string.
        var x = Get(d, "extra") ?? default;
        return new ListenDetail(Int(d, "id"), Int(d, "parent_id"), Str(d, "title"), Str(d, "cover"), Url(d, "cover_url"),
            Str(d, "description"), Str(d, "country"), Str(d, "language"), Str(d, "release_date"), Long(d, "duration"),
            Time(d, "created_time"), Time(d, "updated_time"), Time(d, "visited_time"), Str(d, "last_file_id"),
            List(d, "types").Select(Type).ToList(),
            List(d, "related_people").Select(p => new ListenRelatedPerson(Int(p, "id"), Int(p, "related_id"), Str(p, "value"), Str(p, "role_name"))).ToList(),
            List(d, "ratings").Select(r => new ListenRating(Int(r, "rating_type"), Double(r, "rating_value"), Str(r, "name"))).ToList(),
            new ListenExtraInfo(Str(x, "version") ?? "", Str(x, "timbre") ?? "", Str(x, "track") ?? "", Str(x, "scene") ?? ""),
            Int(d, "children_count"), Int(d, "enable_cover"));
    }

    public async Task<ListenFilePage> RelateFilesAsync(int multimediaId, int offset, int limit, ListenFileSort sort, bool asc, CancellationToken ct = default)
    {
        var args = Paging(limit, offset);
        args["multimedia_id"] = I(multimediaId);
        args["sort"] = sort.ToApiValue();
        args["asc"] = asc ? "1" : "0";
        // ac=list is sent to the relate_file path instead of the library path. last_file_id is
        // empty when the response omits it.
        var data = await _api.GetAsync("list", args, ct, "relate_file").ConfigureAwait(false);
        var (files, count) = Page(data, File);
        return new ListenFilePage(files, count, Str(data, "last_file_id") ?? "");
    }

    /// <summary>关联的子集；<paramref name="limit"/> 为 0 取全部。</summary>
    public async Task<ListenItemPage> RelatedDetailsAsync(int multimediaId, int sort, bool asc, int offset, int limit, CancellationToken ct = default)
    {
        // Here sort goes out as a plain number, unlike the enum used for related files.
        var args = Paging(limit, offset);
        args["multimedia_id"] = I(multimediaId);
        args["sort"] = I(sort);
        args["asc"] = asc ? "1" : "0";
        var (items, count) = Page(await _api.GetAsync("children", args, ct).ConfigureAwait(false), Item);
        return new ListenItemPage(items, count);
    }

    /// <summary>
    /// mode is added to the relate_file form next to multimedia_id and file_ids.
    /// </summary>
    public Task ReorderFilesAsync(int multimediaId, IReadOnlyList<string> fileIds, int mode, CancellationToken ct = default) =>
        _api.RelateFilesAsync("sort", multimediaId, fileIds, ct, new() { ["mode"] = I(mode) });

    /// <summary>添加文件；<paramref name="replace"/> 时先清空已有的关联。</summary>
    public Task AddFilesAsync(int multimediaId, IReadOnlyList<string> fileIds, bool replace, CancellationToken ct = default) =>
        _api.RelateFilesAsync("add", multimediaId, fileIds, ct, new() { ["replace"] = replace ? "1" : "0" });

    public Task RemoveFilesAsync(int multimediaId, IReadOnlyList<string> fileIds, CancellationToken ct = default) =>
        _api.RelateFilesAsync("remove", multimediaId, fileIds, ct);

    /// <summary>
    /// Child ids go out comma-separated, e.g. 3, 5 and 8 as "3,5,8".
    /// </summary>
    public Task RelateDetailsAsync(int multimediaId, IReadOnlyList<int> childIds, CancellationToken ct = default) =>
        _api.PostAsync("relate", new() { ["multimedia_id"] = I(multimediaId), ["child_ids"] = Ids(childIds) }, ct);

    public Task UnrelateDetailsAsync(int multimediaId, IReadOnlyList<int> childIds, CancellationToken ct = default) =>
        _api.PostAsync("unrelate", new() { ["multimedia_id"] = I(multimediaId), ["child_ids"] = Ids(childIds) }, ct);

    public async Task<ListenCoverResult> GenerateCoverAsync(IReadOnlyList<int> multimediaIds, bool force, CancellationToken ct = default)
    {
        var r = await _api.PostAsync("cover", new() { ["multimedia_ids"] = Ids(multimediaIds), ["force"] = force ? "1" : "0" }, ct).ConfigureAwait(false);
        // The response reports how many ids were submitted or skipped, plus today's count and the
        // daily limit; any missing number reads as 0.
        return new ListenCoverResult(Int(r, "submitted"), Int(r, "skipped"), Int(r, "today_count"), Int(r, "daily_limit"));
    }

    /// <summary>封面开关：1 展示、2 隐藏（见 <see cref="ListenDetail.ShowCover"/>）。</summary>
    public Task SetEnableCoverAsync(ListenDetail detail, bool show, CancellationToken ct = default) =>
        _api.PostAsync("enable_cover", new() { ["multimedia_id"] = I(detail.Id), ["enable_cover"] = show ? "1" : "2" }, ct);

    /// <summary>
    /// A single id is sent under the plural multimedia_ids key.
    /// </summary>
    public Task DeleteDetailAsync(int multimediaId, CancellationToken ct = default) =>
        _api.PostAsync("delete", new() { ["multimedia_ids"] = I(multimediaId) }, ct);

    /// <summary>新建（无 MultimediaId）或保存详情，返回条目 id。</summary>
    public async Task<int> EditDetailAsync(ListenDetailEdit edit, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(edit);
        // Extra is optional; when it is null, EditForm sends no extra field.
        var x = edit.Extra;
        // People and ratings are flattened into the tuple shape EditForm takes.
        var form = EditForm(edit.MultimediaId, edit.ParentId, edit.Title, edit.Description, edit.Country, edit.Language, edit.ReleaseDate,
            edit.Cover, edit.TypeIds, edit.RelatedPeople.Select(p => (p.RelatedPeopleType, p.RelatedPeopleId)),
            edit.Ratings.Select(r => (r.RatingType, r.RatingValue)), edit.Duration, edit.EnableCover,
            x is null ? null : (x.Version, x.Timbre, x.Track, x.Scene));
        // The saved entry's id is read from the response; it is 0 if the field is missing.
        return Int(await _api.PostAsync("save", form, ct).ConfigureAwait(false), "id");
    }

    private static ListenType Type(JsonElement t) => new(Int(t, "id"), Str(t, "name"), Int(t, "parent_id"));

    /// <summary>
    /// files_count is read as a long and narrowed to int?, staying null when absent.
    /// </summary>
    internal static ListenItem Item(JsonElement e) => new(Int(e, "id"), Int(e, "multimedia_id"), Str(e, "title"), Str(e, "file_name"),
        Str(e, "cover"), Url(e, "cover_url"), Long(e, "duration"), (int?)Long(e, "files_count"), Str(e, "file_id"), Str(e, "pick_code"),
        Str(e, "sha1"), Long(e, "file_size"), Time(e, "created_time"), Time(e, "visited_time"), Bool(e, "is_mark"));

    /// <summary>
    /// Unlike Item, missing strings become empty and a missing size or play length becomes 0.
    /// </summary>
    internal static ListenFile File(JsonElement e) => new(Str(e, "file_id") ?? "", Str(e, "file_name") ?? "", Str(e, "pick_code") ?? "",
        Long(e, "file_size") ?? 0, Int(e, "file_type"), Bool(e, "is_mark"), Time(e, "created_time"), Time(e, "user_ptime"),
        Str(e, "sha1") ?? "", Bool(e, "is_video"), (int?)Long(e, "vdi"), Int(e, "sort"), Long(e, "play_long") ?? 0, Url(e, "cover_url"));
}
