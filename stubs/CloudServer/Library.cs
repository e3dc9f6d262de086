// Stands in for the listen and watch libraries of the web API (/multimedia/listen, /multimedia/watch and
// /multimedia/relate_file; channel 1 = listen, 5 = watch). Every audio (listen) or video (watch) file of the
// account that no entry holds yet becomes an entry of its own, once (a deleted entry stays deleted); playlists and
// collections are entries made with op=save and filled from drive files. Reads are GET ?ac=…, writes POST op=…;
// shelves: 0 recent, 1 collection, 2 added, 3 not yet played. Types, role categories, people, ratings and covers are kept per library.
using System.Globalization;
using System.Text.Json;

namespace CloudServer;

public sealed class LibEntry
{
    public int Id, ParentId, EnableCover;
    public string Title = "", Description = "", Country = "", Language = "", ReleaseDate = "", Cover = "";
    public long? Duration;
    public bool IsCollection;
    public JsonElement? Extra;
    public DateTimeOffset Created, Updated;
    public DateTimeOffset? Visited;
    public long LastFile;
    public List<int> TypeIds = [], Children = [];
    public List<(int Category, string Value)> People = [];
    public List<(int Type, double Value)> Ratings = [];
    public List<long> Files = [];
}

public sealed class Lib
{
    public List<LibEntry> Entries = [];
    public List<(int Id, string Name, int ParentId)> Types = [];
    public List<(int Id, string Name)> Categories = [];
    public int CoversToday;
    public HashSet<long> Seeded = [];
}

public sealed partial class Account
{
    public Dictionary<int, Lib> Libraries { get; } = new() { [1] = new(), [5] = new() };
}

public static class Library
{
    private static readonly string[] AudioExt = ["mp3", "flac", "m4a", "wav", "ogg", "aac", "ape"];
    private static readonly string[] VideoExt = ["mp4", "mkv", "avi", "mov", "ts", "flv", "wmv", "rmvb", "m4v", "webm", "iso"];
    private static int _nextId = 1000;
    /// <summary>The request's domain, for cover addresses (set under the lock in Run).</summary>
    private static string _domain = "";

    public static void Map(WebApplication app)
    {
        foreach (var (path, channel) in new[] { ("listen", 1), ("watch", 5) })
        {
            app.MapGet($"/webapi/multimedia/{path}", Task<IResult> (HttpContext ctx) => Run(ctx, channel, Read));
            app.MapPost($"/webapi/multimedia/{path}", Task<IResult> (HttpContext ctx) => Run(ctx, channel, Write));
        }
        app.MapGet("/webapi/multimedia/relate_file", Task<IResult> (HttpContext ctx) => Run(ctx, 0, FileList));
        app.MapPost("/webapi/multimedia/relate_file", Task<IResult> (HttpContext ctx) => Run(ctx, 0, RelateFile));
    }

    private static async Task<IResult> Run(HttpContext ctx, int channel, Func<Account, Lib, Dictionary<string, string>, IResult> handler)
    {
        var args = await Api.Args(ctx);
        if (channel == 0) channel = args.Arg("channel") == "5" ? 5 : 1;
        lock (State.Gate)
        {
            if (State.User(ctx, out var error) is not { } a) return error;
            _domain = State.Domain(ctx);
            var lib = a.Libraries[channel];
            var held = lib.Entries.SelectMany(e => e.Files).ToHashSet();
            foreach (var n in Files.Alive(a).Where(n => !n.IsDir && !held.Contains(n.Id) && (channel == 1 ? AudioExt : VideoExt).Contains(Ext(n.Name)) && lib.Seeded.Add(n.Id)))
                lib.Entries.Add(new LibEntry { Id = ++_nextId, Title = Path.GetFileNameWithoutExtension(n.Name), Files = [n.Id], Created = n.Created, Updated = n.Created, Duration = Seconds(n) });
            return handler(a, lib, args);
        }
    }

    private static IResult Read(Account a, Lib lib, Dictionary<string, string> q)
    {
        int offset = Num(q, "offset"), limit = Num(q, "limit") is > 0 and var l ? l : 1000;
        switch (q.Arg("ac"))
        {
            case "index":
                IEnumerable<LibEntry> rows = Num(q, "section") switch
                {
                    0 => lib.Entries.Where(e => e.Visited != null).OrderByDescending(e => e.Visited),
                    1 => lib.Entries.Where(e => e.IsCollection).OrderByDescending(e => e.Updated),
                    2 => q.Arg("asc") == "1" ? lib.Entries.OrderBy(e => e.Created) : lib.Entries.OrderByDescending(e => e.Created),
                    _ => lib.Entries.Where(e => e.Visited == null).OrderByDescending(e => e.Created),
                };
                return Page(a, rows.ToList(), offset, limit);
            case "search":
                var kw = q.Arg("keyword");
                var hits = lib.Entries.Where(e =>
                    (kw.Length == 0 || e.Title.Contains(kw, StringComparison.OrdinalIgnoreCase) || e.Files.Any(f => Node(a, f)?.Name.Contains(kw, StringComparison.OrdinalIgnoreCase) == true))
                    && (q.Arg("type_id") is not { Length: > 0 } t || e.TypeIds.Contains(int.Parse(t, CultureInfo.InvariantCulture)))
                    && (q.Arg("name") is not { Length: > 0 } p || e.People.Any(x => x.Value == p))
                    && e.ReleaseDate.StartsWith(q.Arg("year"), StringComparison.Ordinal)
                    && (q.Arg("country") is not { Length: > 0 } c || e.Country.Contains(c, StringComparison.Ordinal))
                    && (q.Arg("is_collection") is not { Length: > 0 } ic || e.IsCollection == (ic == "1"))
                    && e.Id.ToString(CultureInfo.InvariantCulture) != q.Arg("exclude_id"));
                return Page(a, hits.OrderByDescending(e => e.Updated).ToList(), offset, limit);
            case "types":
                return Api.Ok(new { list = lib.Types.Where(t => q.Arg("parent_id") is not { Length: > 0 } p || t.ParentId.ToString(CultureInfo.InvariantCulture) == p).Select(t => new { id = t.Id, name = t.Name, parent_id = t.ParentId }) });
            case "categories":
                return Api.Ok(new { list = lib.Categories.Select(c => new { id = c.Id, name = c.Name }) });
            case "names":
                return Api.Ok(new
                {
                    list = lib.Entries.SelectMany(e => e.People).Where(p => q.Arg("category_id") is not { Length: > 0 } c || p.Category.ToString(CultureInfo.InvariantCulture) == c).Distinct()
                        .Select(p => new { value = p.Value, related_id = p.Category, role_name = lib.Categories.FirstOrDefault(c => c.Id == p.Category).Name ?? "" }),
                });
            case "years":
                return Api.Ok(new { list = lib.Entries.Select(e => e.ReleaseDate.Length >= 4 ? e.ReleaseDate[..4] : "").Where(y => y.Length > 0).Distinct().OrderDescending().Skip(offset).Take(limit) });
            case "detail":
                return Entry(lib, q) is { } d ? Api.Ok(Detail(a, lib, d)) : Api.Fail(990002, "详情不存在");
            case "children":
                return Entry(lib, q) is { } p2 ? Page(a, p2.Children.Select(id => lib.Entries.FirstOrDefault(e => e.Id == id)).OfType<LibEntry>().ToList(), offset, Num(q, "limit") is > 0 and var cl ? cl : 1000) : Api.Fail(990002, "详情不存在");
        }
        return Api.Fail(990002, "参数错误");
    }

    private static IResult Write(Account a, Lib lib, Dictionary<string, string> f)
    {
        var now = State.Now;
        var e = Entry(lib, f);
        switch (f.Arg("op"))
        {
            case "save":
                if (f.Arg("title").Trim().Length == 0) return Api.Fail(990002, "请输入名称");
                if (f.ContainsKey("multimedia_id") && e is null) return Api.Fail(990002, "详情不存在");
                if (e is null) lib.Entries.Add(e = new LibEntry { Id = ++_nextId, Created = now });
                e.Title = f.Arg("title");
                e.ParentId = Num(f, "parent_id");
                e.Updated = now;
                e.TypeIds = Ints(f.Arg("type_ids"));
                e.People = JsonDocument.Parse(f.GetValueOrDefault("related_people") ?? "[]").RootElement.EnumerateArray()
                    .Select(p => (p.GetProperty("related_id").GetInt32(), p.GetProperty("value").ToString())).ToList();
                e.Ratings = JsonDocument.Parse(f.GetValueOrDefault("ratings") ?? "[]").RootElement.EnumerateArray()
                    .Select(r => (r.GetProperty("rating_type").GetInt32(), r.GetProperty("rating_value").GetDouble())).ToList();
                if (f.TryGetValue("description", out var v)) e.Description = v;
                if (f.TryGetValue("country", out v)) e.Country = v;
                if (f.TryGetValue("language", out v)) e.Language = v;
                if (f.TryGetValue("release_date", out v)) e.ReleaseDate = v;
                if (f.TryGetValue("cover", out v)) e.Cover = v;
                if (f.TryGetValue("duration", out v)) e.Duration = long.Parse(v, CultureInfo.InvariantCulture);
                if (f.TryGetValue("enable_cover", out v)) e.EnableCover = int.Parse(v, CultureInfo.InvariantCulture);
                if (f.TryGetValue("extra", out v)) e.Extra = JsonDocument.Parse(v).RootElement.Clone();
                return Api.Ok(new { id = e.Id });
            case "collection" when e != null:
                e.IsCollection = f.Arg("is_collection") == "1";
                e.Updated = now;
                return Api.Ok();
            case "enable_cover" when e != null:
                e.EnableCover = Num(f, "enable_cover");
                return Api.Ok();
            case "relate" when e != null:
                e.Children.AddRange(Ints(f.Arg("child_ids")).Where(id => id != e.Id && !e.Children.Contains(id) && lib.Entries.Any(x => x.Id == id)));
                return Api.Ok();
            case "unrelate" when e != null:
                e.Children.RemoveAll(Ints(f.Arg("child_ids")).Contains);
                return Api.Ok();
            case "clear_recent":
                lib.Entries.ForEach(x => x.Visited = null);
                return Api.Ok();
            case "delete":
                var gone = Ints(f.Arg("multimedia_ids"));
                lib.Entries.RemoveAll(x => gone.Contains(x.Id));
                lib.Entries.ForEach(x => x.Children.RemoveAll(gone.Contains));
                return Api.Ok();
            case "cover":
                var due = Ints(f.Arg("multimedia_ids")).Select(id => lib.Entries.FirstOrDefault(x => x.Id == id))
                    .OfType<LibEntry>().Where(x => x.Files.Count > 0 && (x.Cover.Length == 0 || f.Arg("force") == "1")).ToList();
                // This class resets nothing in CoversToday, so the cap of 10 counts every cover
                // made since the library was created, where the service's daily_limit counts per
                // day.
                var take = due.Take(Math.Max(0, 10 - lib.CoversToday)).ToList();
                foreach (var x in take) x.Cover = Node(a, x.Files[0])?.PickCode ?? "";
                lib.CoversToday += take.Count;
                return Api.Ok(new { submitted = take.Count, skipped = due.Count - take.Count, today_count = lib.CoversToday, daily_limit = 10 });
            case "save_type":
                if (Num(f, "id") is > 0 and var tid)
                {
                    var i = lib.Types.FindIndex(t => t.Id == tid);
                    if (i < 0) return Api.Fail(990002, "类型不存在");
                    lib.Types[i] = (tid, f.Arg("name"), Num(f, "parent_id"));
                    return Api.Ok(new { id = tid });
                }
                lib.Types.Add((++_nextId, f.Arg("name"), Num(f, "parent_id")));
                return Api.Ok(new { id = _nextId });
            case "delete_type":
                if (lib.Types.Any(t => t.ParentId == Num(f, "id"))) return Api.Fail(990002, "请先删除该类型下的分类");
                lib.Types.RemoveAll(t => t.Id == Num(f, "id"));
                lib.Entries.ForEach(x => x.TypeIds.Remove(Num(f, "id")));
                return Api.Ok();
            case "save_category":
                if (Num(f, "id") is > 0 and var cid)
                {
                    var i = lib.Categories.FindIndex(c => c.Id == cid);
                    if (i < 0) return Api.Fail(990002, "分类不存在");
                    lib.Categories[i] = (cid, f.Arg("name"));
                    return Api.Ok(new { id = cid });
                }
                lib.Categories.Add((++_nextId, f.Arg("name")));
                return Api.Ok(new { id = _nextId });
            case "delete_category":
                lib.Categories.RemoveAll(c => c.Id == Num(f, "id"));
                lib.Entries.ForEach(x => x.People.RemoveAll(p => p.Category == Num(f, "id")));
                return Api.Ok();
            case "rename_name" or "delete_name":
                foreach (var x in lib.Entries)
                    for (var i = x.People.Count - 1; i >= 0; i--)
                        if (x.People[i] == (Num(f, "category_id"), f.Arg("value")))
                        {
                            if (f.Arg("op") == "delete_name") x.People.RemoveAt(i);
                            else x.People[i] = (Num(f, "category_id"), f.Arg("new_value"));
                        }
                return Api.Ok();
        }
        return e is null && f.ContainsKey("multimedia_id") ? Api.Fail(990002, "详情不存在") : Api.Fail(990002, "参数错误");
    }

    private static IResult FileList(Account a, Lib lib, Dictionary<string, string> q)
    {
        if (Entry(lib, q) is not { } e) return Api.Fail(990002, "详情不存在");
        var files = e.Files.Select(id => Node(a, id)).OfType<Node>().ToList();
        IEnumerable<Node> sorted = q.Arg("sort") switch
        {
            "file_name" => files.OrderBy(n => n.Name, StringComparer.Ordinal),
            "file_size" or "bit_rate" => files.OrderBy(n => n.Data?.Length ?? 0),
            "user_ptime" => files.OrderBy(n => n.Created),
            _ => files,
        };
        if (q.Arg("asc") != "1" && q.Arg("sort") is "file_name" or "file_size" or "bit_rate" or "user_ptime") sorted = sorted.Reverse();
        var page = sorted.Skip(Num(q, "offset")).Take(Num(q, "limit") is > 0 and var l ? l : 1000).ToList();
        return Api.Ok(new
        {
            count = files.Count,
            last_file_id = page.Count > 0 && Num(q, "offset") + page.Count < files.Count ? page[^1].Id.ToString(CultureInfo.InvariantCulture) : "",
            list = page.Select(n => new
            {
                file_id = n.Id.ToString(CultureInfo.InvariantCulture), file_name = n.Name, pick_code = n.PickCode, file_size = n.Data?.Length ?? 0,
                file_type = 1, is_mark = false, created_time = n.Created.ToUnixTimeSeconds(), user_ptime = n.Created.ToUnixTimeSeconds(), sha1 = n.Sha1,
                is_video = VideoExt.Contains(Ext(n.Name)), sort = e.Files.IndexOf(n.Id), play_long = Seconds(n),
            }),
        });
    }

    private static IResult RelateFile(Account a, Lib lib, Dictionary<string, string> f)
    {
        if (Entry(lib, f) is not { } e) return Api.Fail(990002, "详情不存在");
        var ids = f.Arg("file_ids").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => long.TryParse(s, out var id) ? id : 0).ToList();
        switch (f.Arg("op"))
        {
            case "add":
                if (ids.Any(id => Node(a, id) is not { IsDir: false })) return Files.Missing();
                if (f.Arg("replace") == "1") e.Files.Clear();
                e.Files.AddRange(ids.Where(id => !e.Files.Contains(id)));
                break;
            case "remove":
                e.Files.RemoveAll(ids.Contains);
                break;
            case "sort":
                e.Files = [.. ids.Where(e.Files.Contains), .. e.Files.Where(id => !ids.Contains(id))];
                break;
            case "listened":
                e.Visited = State.Now;
                e.LastFile = ids.FirstOrDefault(e.Files.Contains);
                break;
            case "unlistened":
                e.Visited = null;
                break;
            default:
                return Api.Fail(990002, "参数错误");
        }
        e.Updated = State.Now;
        return Api.Ok();
    }

    private static IResult Page(Account a, List<LibEntry> rows, int offset, int limit) =>
        Api.Ok(new { count = rows.Count, offset, list = rows.Skip(offset).Take(limit).Select(e => Row(a, e)) });

    private static object Row(Account a, LibEntry e)
    {
        var n = Node(a, e.LastFile) ?? e.Files.Select(id => Node(a, id)).FirstOrDefault(x => x != null);
        return new
        {
            id = e.Id, multimedia_id = e.Id, title = e.Title, file_name = e.Files.Count == 1 ? n?.Name : null, cover = e.Cover, cover_url = CoverUrl(a, e),
            duration = e.Duration ?? e.Files.Sum(id => Node(a, id) is { } x ? Seconds(x) : 0), files_count = e.Files.Count,
            file_id = n?.Id.ToString(CultureInfo.InvariantCulture), pick_code = n?.PickCode, sha1 = n?.Sha1, file_size = n?.Data?.Length,
            created_time = e.Created.ToUnixTimeSeconds(), visited_time = e.Visited?.ToUnixTimeSeconds(), is_mark = e.IsCollection,
        };
    }

    private static object Detail(Account a, Lib lib, LibEntry e) => new
    {
        id = e.Id, parent_id = e.ParentId, title = e.Title, cover = e.Cover, cover_url = CoverUrl(a, e), description = e.Description, country = e.Country,
        language = e.Language, release_date = e.ReleaseDate, duration = e.Duration, created_time = e.Created.ToUnixTimeSeconds(),
        updated_time = e.Updated.ToUnixTimeSeconds(), visited_time = e.Visited?.ToUnixTimeSeconds(),
        last_file_id = e.LastFile > 0 ? e.LastFile.ToString(CultureInfo.InvariantCulture) : "",
        types = lib.Types.Where(t => e.TypeIds.Contains(t.Id)).Select(t => new { id = t.Id, name = t.Name, parent_id = t.ParentId }),
        related_people = e.People.Select((p, i) => new { id = i + 1, related_id = p.Category, value = p.Value, role_name = lib.Categories.FirstOrDefault(c => c.Id == p.Category).Name ?? "" }),
        ratings = e.Ratings.Select(r => new { rating_type = r.Type, rating_value = r.Value, name = "" }),
        extra = e.Extra, children_count = e.Children.Count, enable_cover = e.EnableCover, is_collection = e.IsCollection,
    };

    private static LibEntry? Entry(Lib lib, Dictionary<string, string> args) =>
        lib.Entries.FirstOrDefault(e => e.Id.ToString(CultureInfo.InvariantCulture) == args.Arg("multimedia_id"));

    /// <summary>The stored cover image's thumbnail address, as the file list gives an image's; none for another file.</summary>
    private static string? CoverUrl(Account a, LibEntry e) =>
        Files.Alive(a).FirstOrDefault(n => n.PickCode == e.Cover && !n.IsDir) is { } n && Files.TypeExts["2"].Contains(Ext(n.Name))
            ? $"https://webapi.{_domain}/files/thumb/{n.PickCode}" : null;

    private static Node? Node(Account a, long id) => Files.Alive(a).FirstOrDefault(n => n.Id == id);

    private static int Num(Dictionary<string, string> args, string key) => int.TryParse(args.Arg(key), out var n) ? n : 0;

    private static List<int> Ints(string csv) => csv.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToList();

    private static string Ext(string name) => Path.GetExtension(name).TrimStart('.').ToLowerInvariant();

    /// <summary>Media length as the media endpoints give it: one second per 4 KB, 10 s to 1 h.</summary>
    private static int Seconds(Node n) => Math.Clamp((n.Data?.Length ?? 0) / 4096, 10, 3600);
}
