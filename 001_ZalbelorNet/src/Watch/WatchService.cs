/*
 * Wraps one MultimediaApi bound to the watch library and turns its JSON replies into records. Read
 * methods build a query dictionary, usually starting from Paging, call GetAsync with an action
 * name, and map the elements through the static helpers or the private Type and Item mappers.
 * Write methods post a form or a relation action, and the save methods return the "id" field of
 * the reply. Shelf and search pages carry back the offset that was passed in, not one taken from
 * the reply.
 */
using System.Text.Json;
using Zalbelor.Net.Listen;
using Zalbelor.Net.Networking;
using static Zalbelor.Net.Listen.MultimediaApi;

namespace Zalbelor.Net.Watch;

/// <summary>
/// 我看（影视库）：书架四栏、搜索与筛选、详情与关联文件、类型/人物编辑。
/// 读走 GET <c>/multimedia/watch?ac=…</c>，写走 POST <c>op=…</c>，文件关联走 <c>/multimedia/relate_file</c>。
/// </summary>
public sealed class WatchService(ApiClient client)
{
    /// <summary>
    /// All requests go through this one instance, built with "watch" and WatchChannel.Watch; Client
    /// exposes its session.
    /// </summary>
    private readonly MultimediaApi _api = new(client, "watch", WatchChannel.Watch);

    /// <summary>同一会话的客户端（页面取文件服务时沿用）。</summary>
    public ApiClient Client => _api.Client;

    /// <summary>
    /// Shared by the four shelf methods below.
    /// </summary>
    private async Task<WatchPage> SectionAsync(WatchSection section, int limit, int offset, CancellationToken ct, Dictionary<string, string>? extra = null)
    {
        var args = Paging(limit, offset);
        args["section"] = I((int)section);
        // Extras are copied after paging and section, so an extra key with the same name replaces
        // those values.
        foreach (var (k, v) in extra ?? []) args[k] = v;
        var (items, count) = Page(await _api.GetAsync("index", args, ct).ConfigureAwait(false), Item);
        return new WatchPage(items, count, offset);
    }

    public Task<WatchPage> RecentWatchAsync(int limit, int offset, CancellationToken ct = default) =>
        SectionAsync(WatchSection.Recent, limit, offset, ct);

    public Task<WatchPage> CollectionWatchAsync(int fileId, int userId, int limit, int offset, CancellationToken ct = default) =>
        SectionAsync(WatchSection.Collection, limit, offset, ct, new() { ["file_id"] = I(fileId), ["user_id"] = I(userId) });

    public Task<WatchPage> RecentAddedAsync(int limit, int offset, bool asc, CancellationToken ct = default) =>
        SectionAsync(WatchSection.Added, limit, offset, ct, new() { ["asc"] = asc ? "1" : "0" });

    /// <summary>
    /// The not-watched shelf is requested with the Unlistened section value.
    /// </summary>
    public Task<WatchPage> NotWatchedAsync(int limit, int offset, CancellationToken ct = default) =>
        SectionAsync(WatchSection.Unlistened, limit, offset, ct);

    /// <summary>
    /// Marking files watched and removing them from recent reuse the relation actions "listened"
    /// and "unlistened" for the given files.
    /// </summary>
    public Task MarkWatchedAsync(int multimediaId, IReadOnlyList<string> fileIds, CancellationToken ct = default) =>
        _api.RelateFilesAsync("listened", multimediaId, fileIds, ct);

    public Task DeleteRecentWatchAsync(int multimediaId, IReadOnlyList<string> fileIds, CancellationToken ct = default) =>
        _api.RelateFilesAsync("unlistened", multimediaId, fileIds, ct);

    /// <summary>
    /// Posts clear_recent with no form at all.
    /// </summary>
    public Task ClearRecentWatchAsync(CancellationToken ct = default) => _api.PostAsync("clear_recent", null, ct);

    public Task SetCollectionAsync(int multimediaId, bool collection, CancellationToken ct = default) =>
        _api.PostAsync("collection", new() { ["multimedia_id"] = I(multimediaId), ["is_collection"] = collection ? "1" : "0" }, ct);

    public async Task<WatchPage> SearchAsync(string? keyword, int? typeId = null, string? person = null, string? date = null,
        string? country = null, int? collection = null, int? excludeDetailId = null, int sort = 0, bool asc = false,
        int offset = 0, int limit = 60, CancellationToken ct = default)
    {
        var args = Paging(limit, offset);
        // Of the filters below, only those with a non-empty value are sent, so a null person
        // leaves out "name" while collection 0 is still sent as "0".
        void Opt(string k, string? v) { if (!string.IsNullOrEmpty(v)) args[k] = v; }
        Opt("keyword", keyword);
        Opt("type_id", typeId?.ToString());
        Opt("name", person);
        // The date filter is sent under the "year" key.
        Opt("year", date);
        Opt("country", country);
        Opt("is_collection", collection?.ToString());
        Opt("exclude_id", excludeDetailId?.ToString());
        // Sort and direction are always sent, even at their defaults of 0 and "0".
        args["sort"] = I(sort);
        args["asc"] = asc ? "1" : "0";
        var (items, count) = Page(await _api.GetAsync("search", args, ct).ConfigureAwait(false), Item);
        return new WatchPage(items, count, offset);
    }

    public async Task<IReadOnlyList<WatchType>> TypeListAsync(int? parentId = null, CancellationToken ct = default)
    {
        // parent_id is sent only when a parent is given.
        var data = await _api.GetAsync("types", parentId is { } p ? new() { ["parent_id"] = I(p) } : null, ct).ConfigureAwait(false);
        return List(data).Select(Type).ToList();
    }

    public async Task<int> SaveTypeAsync(string name, int? id = null, int parentId = 0, int isCollection = 0, CancellationToken ct = default)
    {
        var form = new Dictionary<string, string> { ["name"] = name, ["parent_id"] = I(parentId), ["is_collection"] = I(isCollection) };
        // The id is sent only when it is positive, so null or 0 creates a new type; in either case
        // the reply's "id" is returned.
        if (id is > 0) form["id"] = I(id.Value);
        return Int(await _api.PostAsync("save_type", form, ct).ConfigureAwait(false), "id");
    }

    public Task DeleteTypeAsync(int id, CancellationToken ct = default) => _api.PostAsync("delete_type", new() { ["id"] = I(id) }, ct);

    public async Task<IReadOnlyList<WatchRelatedCategory>> RelatedCategoriesAsync(CancellationToken ct = default) =>
        List(await _api.GetAsync("categories", null, ct).ConfigureAwait(false)).Select(c => new WatchRelatedCategory(Int(c, "id"), Str(c, "name") ?? "")).ToList();

    public async Task<int> SaveRelatedCategoryAsync(string name, int? id, CancellationToken ct = default)
    {
        var form = new Dictionary<string, string> { ["name"] = name };
        // Same rule as SaveTypeAsync: without a positive id, a new category is made.
        if (id is > 0) form["id"] = I(id.Value);
        return Int(await _api.PostAsync("save_category", form, ct).ConfigureAwait(false), "id");
    }

    public Task DeleteRelatedCategoryAsync(int id, CancellationToken ct = default) =>
        _api.PostAsync("delete_category", new() { ["id"] = I(id) }, ct);

    /// <summary>
    /// Each name sits in the element's "value" field; a missing one becomes an empty string.
    /// </summary>
    public async Task<IReadOnlyList<string>> RelatedNamesAsync(int categoryId, CancellationToken ct = default) =>
        List(await _api.GetAsync("names", new() { ["category_id"] = I(categoryId) }, ct).ConfigureAwait(false)).Select(n => Str(n, "value") ?? "").ToList();

    /// <summary>
    /// Same action without category_id; each entry also keeps its role_name.
    /// </summary>
    public async Task<IReadOnlyList<(string Name, string Role)>> AllRelatedNamesWithRoleAsync(CancellationToken ct = default) =>
        List(await _api.GetAsync("names", null, ct).ConfigureAwait(false)).Select(n => (Str(n, "value") ?? "", Str(n, "role_name") ?? "")).ToList();

    public Task RenameRelatedValueAsync(int categoryId, string name, string newName, CancellationToken ct = default) =>
        _api.PostAsync("rename_name", new() { ["category_id"] = I(categoryId), ["value"] = name, ["new_value"] = newName }, ct);

    public Task DeleteRelatedValueAsync(int categoryId, string name, CancellationToken ct = default) =>
        _api.PostAsync("delete_name", new() { ["category_id"] = I(categoryId), ["value"] = name }, ct);

    /// <summary>
    /// Years may arrive as JSON strings or as other values; a non-string element keeps its raw JSON
    /// text, so a number reads as its digits.
    /// </summary>
    public async Task<IReadOnlyList<string>> YearListAsync(int limit, int offset, CancellationToken ct = default) =>
        List(await _api.GetAsync("years", Paging(limit, offset), ct).ConfigureAwait(false)).Select(y => y.ValueKind == JsonValueKind.String ? y.GetString()! : y.GetRawText()).ToList();

    public async Task<WatchDetail> DetailAsync(int multimediaId, CancellationToken ct = default)
    {
        var d = await _api.GetAsync("detail", new() { ["multimedia_id"] = I(multimediaId) }, ct).ConfigureAwait(false);
        // A missing extra object falls back to a default element, so WatchExtraInfo is still built
        // from it.
        var x = Get(d, "extra") ?? default;
        // Missing text fields become empty strings, while numeric and time fields keep whatever
        // the helpers return.
        return new WatchDetail(Int(d, "id"), Int(d, "parent_id"), Str(d, "title") ?? "", Str(d, "cover") ?? "", Url(d, "cover_url"),
            Str(d, "description") ?? "", Str(d, "country") ?? "", Str(d, "language") ?? "", Str(d, "release_date") ?? "", Long(d, "duration"),
            Time(d, "created_time"), Time(d, "updated_time"), Time(d, "visited_time"), Str(d, "last_file_id") ?? "",
            List(d, "types").Select(Type).ToList(),
            List(d, "related_people").Select(p => new WatchRelatedPerson(Int(p, "id"), Int(p, "related_id"), Str(p, "value") ?? "", Str(p, "role_name") ?? "")).ToList(),
            List(d, "ratings").Select(r => new WatchRating(Int(r, "rating_type"), Double(r, "rating_value"), Str(r, "name") ?? "")).ToList(),
            new WatchExtraInfo(Str(x, "version") ?? "", Str(x, "timbre") ?? "", Str(x, "track") ?? "", Str(x, "scene") ?? ""),
            Int(d, "children_count"), Int(d, "enable_cover"));
    }

    public async Task<WatchFilePage> RelateFilesAsync(int multimediaId, int offset, int limit, WatchFileSort sort, bool asc, CancellationToken ct = default)
    {
        var args = Paging(limit, offset);
        args["multimedia_id"] = I(multimediaId);
        args["sort"] = sort.RawValue();
        args["asc"] = asc ? "1" : "0";
        // The extra "relate_file" argument sends this read to the file-relation endpoint rather
        // than the watch one.
        var data = await _api.GetAsync("list", args, ct, "relate_file").ConfigureAwait(false);
        // A missing size or play length becomes 0, and vdi is narrowed from long to a nullable
        // int.
        var (files, count) = Page(data, e => new WatchFile(Str(e, "file_id") ?? "", Str(e, "file_name") ?? "", Str(e, "pick_code") ?? "",
            Long(e, "file_size") ?? 0, Int(e, "file_type"), Bool(e, "is_mark"), Time(e, "created_time"), Time(e, "user_ptime"),
            Str(e, "sha1") ?? "", Bool(e, "is_video"), (int?)Long(e, "vdi"), Int(e, "sort"), Long(e, "play_long") ?? 0, Url(e, "cover_url")));
        // last_file_id is read from the reply's top level and may stay null.
        return new WatchFilePage(files, count, Str(data, "last_file_id"));
    }

    /// <summary>
    /// The replace flag is sent as "1" or "0" alongside the relation action "add".
    /// </summary>
    public Task AddFilesAsync(int multimediaId, IReadOnlyList<string> fileIds, bool replace, CancellationToken ct = default) =>
        _api.RelateFilesAsync("add", multimediaId, fileIds, ct, new() { ["replace"] = replace ? "1" : "0" });

    /// <summary>
    /// A single id is sent under the plural multimedia_ids key.
    /// </summary>
    public Task DeleteDetailAsync(int multimediaId, CancellationToken ct = default) =>
        _api.PostAsync("delete", new() { ["multimedia_ids"] = I(multimediaId) }, ct);

    /// <summary>新建（无 MultimediaId）或保存详情，返回条目 id。</summary>
    public async Task<int> EditDetailAsync(WatchDetailEdit edit, CancellationToken ct = default)
    {
        // A null edit throws before any request is made.
        ArgumentNullException.ThrowIfNull(edit);
        var x = edit.Extra;
        // People and ratings are flattened to (id, value) pairs, and a null Extra is passed on as
        // null rather than as empty fields.
        var form = EditForm(edit.MultimediaId, edit.ParentId, edit.Title, edit.Description, edit.Country, edit.Language, edit.ReleaseDate,
            edit.Cover, edit.TypeIds, edit.RelatedPeople.Select(p => (p.Id, p.Position)), edit.Ratings.Select(r => (r.PlatformId, r.Rating)),
            edit.Duration, edit.EnableCover, x is null ? null : (x.Version, x.Timbre, x.Track, x.Scene));
        return Int(await _api.PostAsync("save", form, ct).ConfigureAwait(false), "id");
    }

    private static WatchType Type(JsonElement t) => new(Int(t, "id"), Str(t, "name") ?? "", Int(t, "parent_id"));

    /// <summary>
    /// Maps one shelf or search element; missing text fields become empty strings.
    /// </summary>
    private static WatchItem Item(JsonElement e) => new(Int(e, "id"), Int(e, "multimedia_id"), Str(e, "title") ?? "", Str(e, "file_name") ?? "",
        Str(e, "cover") ?? "", Url(e, "cover_url")!, Long(e, "duration"), (int?)Long(e, "files_count"), Str(e, "file_id") ?? "", Str(e, "pick_code") ?? "",
        Str(e, "sha1") ?? "", Long(e, "file_size"), Time(e, "created_time"), Time(e, "visited_time"), Bool(e, "is_mark"));
}
