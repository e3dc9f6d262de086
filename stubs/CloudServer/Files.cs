// Stand-in for the service's file endpoints (API host "webapi"): listing, search, folders, rename,
// move/copy with name conflicts, delete to the recycle bin and back, star/top/hide/score, remarks,
// labels, shortcuts, folder covers and image thumbnails, file info and paths, and a plain page standing in for the
// web document preview. Works on each account's folder tree in State (Node); what it returns is computed from that
// tree. /_admin/files puts a file with its bytes on an account.
using System.Globalization;

namespace CloudServer;

public sealed partial class Node
{
    public bool Starred { get; set; }
    public DateTimeOffset? StarTime { get; set; }
    public bool Top { get; set; }
    public bool Hidden { get; set; }
    public int Score { get; set; }
    public string Remark { get; set; } = "";
    public bool ShowPlayLong { get; set; }
    public long CoverId { get; set; }
    public DateTimeOffset? Opened { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public List<long> LabelIds { get; } = [];
}

public sealed partial class Account
{
    public List<Label> Labels { get; } = [];
    public HashSet<long> Shortcuts { get; } = [];
    public bool HiddenMode { get; set; }
}

public sealed record Label(long Id, string Name, string Color, DateTimeOffset Created)
{
    public string Name { get; set; } = Name;
    public string Color { get; set; } = Color;
}

public static class Files
{
    /// <summary>The stand-in's safe password for hidden mode (the account config has none).</summary>
    public const string SafePassword = "123456";
    private static readonly Dictionary<string, Node> Exports = [];
    private const int NotFound = 70002, Exists = 20004, DeleteWarning = 990102;

    public static void Map(WebApplication app)
    {
        void Route(string method, string path, Func<HttpContext, Account, Dictionary<string, string>, IResult> handler) =>
            app.MapMethods("/webapi/" + path, [method], async (HttpContext ctx) =>
            {
                var args = await Api.Args(ctx);
                lock (State.Gate) return State.User(ctx, out var error) is { } a ? handler(ctx, a, args) : error;
            });
        Route("GET", "files/list", List);
        Route("GET", "files/search", Search);
        Route("POST", "files/add_folder", AddFolder);
        Route("POST", "files/rename", Rename);
        Route("POST", "files/move", Move);
        Route("POST", "files/copy", Copy);
        Route("POST", "files/delete", Delete);
        Route("POST", "files/edit", Edit);
        Route("GET", "files/info", Info);
        Route("GET", "files/remark", (_, a, args) => Find(a, args.Arg("file_id")) is { } n ? Api.Ok(new { desc = n.Remark }) : Missing());
        Route("POST", "files/remark", (_, a, args) => Change(a, args.Arg("file_id"), n => n.Remark = args.Arg("desc")));
        Route("GET", "files/path", (_, a, args) => args.Arg("cid") is "0" ? Api.Ok(Array.Empty<object>())
            : Find(a, args.Arg("cid")) is { IsDir: true } n ? Api.Ok(PathOf(a, n.Id).Skip(1)) : Missing());
        Route("POST", "files/star_times", (_, a, args) => Api.Ok(Ids(args, "file_ids").Select(id => Find(a, id)).OfType<Node>()
            .Where(n => n.StarTime is not null).ToDictionary(n => n.Id.ToString(), n => n.StarTime!.Value.ToUnixTimeSeconds())));
        Route("POST", "files/hidden_mode", (_, a, args) =>
        {
            if (args.Arg("show") == "1" && args.Arg("safe_pwd") != SafePassword) return Api.Fail(990103, "安全密钥错误");
            a.HiddenMode = args.Arg("show") == "1";
            return Api.Ok();
        });
        Route("GET", "files/shortcut", (_, a, _) => Api.Ok(a.Shortcuts.Select(id => Find(a, id.ToString())).OfType<Node>()
            .Select(n => new { file_id = n.Id.ToString(), file_name = n.Name })));
        Route("POST", "files/shortcut", (_, a, args) =>
        {
            if (Find(a, args.Arg("file_id")) is not { } n) return Missing();
            if (args.Arg("op") == "add") a.Shortcuts.Add(n.Id); else a.Shortcuts.Remove(n.Id);
            return Api.Ok();
        });
        Route("GET", "label/list", (_, a, _) => Api.Ok(new { list = a.Labels.Select(l => LabelJson(a, l)) }));
        Route("POST", "label/add", (_, a, args) =>
        {
            if (args.Arg("name").Trim().Length == 0) return Api.Fail(21001, "标签名不能为空");
            if (a.Labels.Any(l => l.Name == args.Arg("name"))) return Api.Fail(Exists, "标签已存在");
            var label = new Label(State.NextId(), args.Arg("name"), args.GetValueOrDefault("color") ?? "", State.Now);
            a.Labels.Add(label);
            return Api.Ok(new { id = label.Id.ToString() });
        });
        Route("POST", "label/edit", (_, a, args) =>
        {
            if (a.Labels.FirstOrDefault(l => l.Id.ToString() == args.Arg("id")) is not { } l) return Missing();
            if (args.TryGetValue("name", out var name)) l.Name = name;
            if (args.TryGetValue("color", out var color)) l.Color = color;
            return Api.Ok();
        });
        Route("POST", "label/delete", (_, a, args) =>
        {
            var ids = Ids(args, "id").ToHashSet();
            a.Labels.RemoveAll(l => ids.Contains(l.Id.ToString()));
            foreach (var n in a.Nodes) n.LabelIds.RemoveAll(id => ids.Contains(id.ToString()));
            return Api.Ok();
        });
        Route("POST", "label/set_files", (_, a, args) =>
        {
            var labels = Ids(args, "label_ids").Select(long.Parse).ToList();
            foreach (var n in Ids(args, "fid").Select(id => Find(a, id)).OfType<Node>())
            {
                if (args.Arg("action") == "reset") n.LabelIds.Clear();
                if (args.Arg("action") == "remove") n.LabelIds.RemoveAll(labels.Contains);
                else n.LabelIds.AddRange(labels.Where(l => !n.LabelIds.Contains(l)));
            }
            return Api.Ok();
        });
        Route("GET", "label/files", (ctx, a, args) =>
        {
            var hits = Alive(a).Where(n => n.LabelIds.Any(l => l.ToString() == args.Arg("label_id"))).OrderBy(n => n.Name, StringComparer.Ordinal).ToList();
            return Page(ctx, a, hits, args, "0");
        });
        Extract.Map(Route);
        BatchRename.Map(Route);
        Route("POST", "files/blank_doc", (_, a, args) =>
        {
            var pid = long.TryParse(args.Arg("pid"), out var p) ? p : 0;
            if (args.Arg("file_name").Trim().Length == 0) return Api.Fail(20001, "文件名不能为空");
            var doc = NewNode(a, pid, FreeName(a, pid, args.Arg("file_name").Trim()), false);
            doc.Data = [];
            RecentOps.Record(a, "upload", doc);
            return Api.Ok(new { file_id = doc.Id.ToString(), pick_code = doc.PickCode, file_name = doc.Name });
        });
        Route("POST", "files/export_dir", (_, a, args) =>
        {
            var roots = Ids(args, "file_ids").Select(id => Find(a, id)).OfType<Node>().ToList();
            int depth = int.TryParse(args.Arg("layer_limit"), out var d) ? d : 25;
            var text = new System.Text.StringBuilder();
            void Walk(Node n, int level)
            {
                text.Append(new string(' ', level * 2)).AppendLine(n.Name);
                if (level + 1 < depth) foreach (var c in Children(a, n.Id).OrderBy(c => c.Name, StringComparer.Ordinal)) Walk(c, level + 1);
            }
            roots.ForEach(r => Walk(r, 0));
            var file = NewNode(a, roots.FirstOrDefault()?.ParentId ?? 0, FreeName(a, roots.FirstOrDefault()?.ParentId ?? 0, "目录树.txt"), false);
            file.Data = System.Text.Encoding.UTF8.GetBytes(text.ToString());
            Exports[file.Id.ToString()] = file;
            return Api.Ok(new { export_id = file.Id.ToString() });
        });
        Route("GET", "files/export_dir", (_, a, args) => Exports.TryGetValue(args.Arg("export_id"), out var f)
            ? Api.Ok(new { file_id = f.Id.ToString(), pick_code = f.PickCode, file_name = f.Name }) : Missing());
        Route("POST", "files/cover_display", (_, a, args) =>
        {
            var targets = Ids(args, "file_id").Select(id => Find(a, id)).OfType<Node>().ToList();
            foreach (var n in targets) n.ShowPlayLong = args.Arg("show") == "1";
            string Ext(Node n) => Path.GetExtension(n.Name).TrimStart('.').ToLowerInvariant();
            return Api.Ok(new { affected = targets.Count, video = targets.Count(n => TypeExts["4"].Contains(Ext(n))), audio = targets.Count(n => TypeExts["3"].Contains(Ext(n))) });
        });
        Route("GET", "files/duplicates", (_, a, args) => Find(a, args.Arg("file_id")) is { IsDir: false } n
            ? Api.Ok(Alive(a).Where(x => !x.IsDir && x.Id != n.Id && x.Sha1 == n.Sha1).Select(x => new
            {
                file_id = x.Id.ToString(), sha1 = x.Sha1, pick_code = x.PickCode, user_ptime = x.Created.ToUnixTimeSeconds(), file_name = x.Name,
                file_size = x.Data?.Length ?? 0, status = 1, ico = Path.GetExtension(x.Name).TrimStart('.'), parent_id = x.ParentId.ToString(),
                parent_name = x.ParentId == 0 ? "根目录" : a.Nodes.FirstOrDefault(p => p.Id == x.ParentId)?.Name ?? "",
            }))
            : Missing());
        // The upload history and the receive list: one page of (record id, node, time) rows, newest first.
        static IResult HistoryPage(Account a, Dictionary<string, string> args, IEnumerable<(long Id, long NodeId, DateTimeOffset Time)> records)
        {
            var rows = records.Where(r => Find(a, r.NodeId.ToString()) is not null).OrderByDescending(r => r.Time).ToList();
            int offset = int.TryParse(args.Arg("offset"), out var o) ? o : 0, limit = int.TryParse(args.Arg("limit"), out var l) ? l : 30;
            return Api.Ok(new
            {
                total = rows.Count,
                list = rows.Skip(offset).Take(limit).Select(r => a.Nodes.First(n => n.Id == r.NodeId) is var n ? new
                {
                    id = r.Id.ToString(), file_id = n.Id.ToString(), parent_id = n.ParentId.ToString(), file_name = n.Name, file_category = n.IsDir ? 0 : 1,
                    file_size = n.Data?.Length ?? 0, sha1 = n.Sha1, pick_code = n.PickCode, ico = Path.GetExtension(n.Name).TrimStart('.'),
                    create_time = r.Time.ToUnixTimeSeconds(), update_time = r.Time.ToUnixTimeSeconds(), share_state = 1,
                    parent_name = n.ParentId == 0 ? "" : a.Nodes.FirstOrDefault(p => p.Id == n.ParentId)?.Name ?? "",
                } : null),
            });
        }
        Route("GET", "history/list", (_, a, args) =>
            HistoryPage(a, args, a.Operations.Where(o => o.Behavior == "upload").Select(o => (o.Id, o.NodeId, o.Time))));
        Route("GET", "history/receive_list", (_, a, args) => HistoryPage(a, args, a.Received));
        Route("POST", "history/delete", (_, a, args) =>
        {
            var ids = Ids(args, "ids").ToHashSet();
            var receive = args.Arg("type") == "receive";
            var gone = a.Operations.Where(o => !receive && o.Behavior == "upload" && (args.Arg("all") == "1" || ids.Contains(o.Id.ToString()))).ToList();
            var goneReceived = a.Received.Where(r => receive && (args.Arg("all") == "1" || ids.Contains(r.Id.ToString()))).ToList();
            if (args.Arg("delete_source") == "1")
                foreach (var n in gone.Select(o => o.NodeId).Concat(goneReceived.Select(r => r.NodeId)).Select(id => Find(a, id.ToString())).OfType<Node>()) { n.Deleted = true; n.DeletedAt = State.Now; }
            a.Operations.RemoveAll(gone.Contains);
            a.Received.RemoveAll(goneReceived.Contains);
            return Api.Ok();
        });
        Route("GET", "files/image", (ctx, a, args) =>
        {
            if (Alive(a).FirstOrDefault(n => !n.IsDir && n.PickCode == args.Arg("pickcode")) is not { } n) return Missing();
            ctx.Response.Headers.Append("Set-Cookie", $"img_token={State.Sha1Hex(n.PickCode)}; path=/");
            string Url(int width) => $"https://webapi.{State.Domain(ctx)}/files/image_data/{n.PickCode}_{width}";
            return Api.Ok(new { url = Url(800), all_url = new[] { Url(200), Url(800), Url(1440) }, origin_url = Url(0), source_url = Url(0), file_name = n.Name, file_sha1 = n.Sha1, pick_code = n.PickCode });
        });
        app.MapGet("/webapi/files/image_data/{name}", (HttpContext ctx, string name) =>
        {
            lock (State.Gate)
            {
                var pickCode = name[..Math.Max(0, name.LastIndexOf('_'))];
                var n = State.Accounts.SelectMany(x => x.Nodes).FirstOrDefault(x => x.PickCode == pickCode && !x.Deleted);
                return n is not null && ctx.Request.Cookies["img_token"] == State.Sha1Hex(pickCode)
                    ? Results.Bytes(n.Data ?? [], "image/" + Path.GetExtension(n.Name).TrimStart('.').ToLowerInvariant()) : Results.StatusCode(403);
            }
        });
        app.MapGet("/webapi/files/thumb/{pickCode}", (string pickCode) =>
        {
            lock (State.Gate)
                return State.Accounts.SelectMany(x => x.Nodes).FirstOrDefault(x => x.PickCode == pickCode && !x.Deleted) is { Data: { } data } n
                    ? Results.Bytes(data, "image/" + Path.GetExtension(n.Name).TrimStart('.').ToLowerInvariant()) : Results.NotFound();
        });
        Route("GET", "files/exif", (_, a, args) => Find(a, args.Arg("file_id")) is { IsDir: false } n
            ? Api.Ok(ImageSize(n.Data ?? []) is var (w, h) ? new { w, h, e = ExifTags(n.Data ?? []) } : null) : Missing());
        Route("GET", "rb", RecycleList);
        Route("POST", "rb/revert", RecycleRevert);
        Route("POST", "rb/clean", RecycleClean);
        Route("GET", "user/vip_limit", (_, a, _) => Results.Json(new { state = true, data = new { user_limit = new { limit_numbers = a.VipMark != 0 ? 30 : 15 } } }));

        // The web document preview page (main host, ?ct=preview&ac=location&pickcode=): a plain page naming the file.
        app.MapGet("/{label}/", (HttpContext ctx) =>
        {
            string? pickCode = ctx.Request.Query["pickcode"];
            lock (State.Gate)
                return ctx.Items["host"] is string host && host.Count(c => c == '.') == 1 && ctx.Request.Query["ct"] == "preview" && State.Accounts.SelectMany(x => x.Nodes).FirstOrDefault(x => x.PickCode == pickCode && !x.Deleted) is { } n
                    ? Results.Content($"<html><body><h3>{System.Net.WebUtility.HtmlEncode(n.Name)}</h3><p>{n.Data?.Length ?? 0} B</p></body></html>", "text/html; charset=utf-8")
                    : Results.NotFound();
        });

        app.MapPost("/_admin/files", async (HttpContext ctx, long user_id, string pid, string name) =>
        {
            using var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            lock (State.Gate)
            {
                var a = State.Accounts.First(x => x.UserId == user_id);
                var n = NewNode(a, long.Parse(pid), name, false);
                n.Data = body.ToArray();
                RecentOps.Record(a, "upload", n);
                return Results.Json(new { id = n.Id.ToString(), pick_code = n.PickCode });
            }
        });
    }

    /// <summary>Width and height from a PNG header or a JPEG frame marker; 0, 0 for anything else.</summary>
    private static (int, int) ImageSize(byte[] d)
    {
        if (d.Length > 24 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            return (d[16] << 24 | d[17] << 16 | d[18] << 8 | d[19], d[20] << 24 | d[21] << 16 | d[22] << 8 | d[23]);
        for (var i = 2; d.Length > 1 && d[0] == 0xFF && d[1] == 0xD8 && i + 9 < d.Length; i += 2 + (d[i + 2] << 8 | d[i + 3]))
            if (d[i + 1] is 0xC0 or 0xC1 or 0xC2) return (d[i + 7] << 8 | d[i + 8], d[i + 5] << 8 | d[i + 6]);
        return (0, 0);
    }

    /// <summary>The tags of a JPEG's EXIF segment (IFD0 and the Exif IFD) under the names the client reads
    /// ("Image.Make", "Photo.FNumber"); empty for anything else.</summary>
    internal static Dictionary<string, string> ExifTags(byte[] d)
    {
        var names = new Dictionary<int, string> { [0x010F] = "Image.Make", [0x0110] = "Image.Model", [0x829A] = "Photo.ExposureTime",
            [0x829D] = "Photo.FNumber", [0x8827] = "Photo.ISOSpeedRatings", [0x9003] = "Photo.DateTimeOriginal", [0x9209] = "Photo.Flash",
            [0x920A] = "Photo.FocalLength", [0xA403] = "Photo.WhiteBalance", [0xA434] = "Photo.LensModel" };
        var tags = new Dictionary<string, string>();
        for (var i = 2; d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8 && i + 10 < d.Length; i += 2 + (d[i + 2] << 8 | d[i + 3]))
        {
            if (d[i + 1] != 0xE1 || d[i + 4] != 'E' || d[i + 5] != 'x') continue;
            int t = i + 10;
            bool le = d[t] == 'I';
            int U(int at, int n) { var v = 0; for (var k = 0; k < n; k++) v |= d[t + at + k] << (8 * (le ? k : n - 1 - k)); return v; }
            void Ifd(int at)
            {
                for (int e = 0, count = U(at, 2); e < count; e++)
                {
                    int p = at + 2 + 12 * e, tag = U(p, 2), type = U(p + 2, 2), n = U(p + 4, 4);
                    int off = type == 5 || type == 2 && n > 4 ? U(p + 8, 4) : p + 8;
                    if (tag == 0x8769) Ifd(U(p + 8, 4));
                    else if (names.TryGetValue(tag, out var name))
                        tags[name] = type switch
                        {
                            2 => System.Text.Encoding.ASCII.GetString(d, t + off, n).TrimEnd('\0'),
                            3 => U(off, 2).ToString(CultureInfo.InvariantCulture),
                            5 => $"{(uint)U(off, 4)}/{(uint)U(off + 4, 4)}",
                            _ => U(off, 4).ToString(CultureInfo.InvariantCulture),
                        };
                }
            }
            try { Ifd(U(4, 4)); } catch (IndexOutOfRangeException) { }
            break;
        }
        return tags;
    }

    // ---- tree helpers

    internal static IResult Missing() => Api.Fail(NotFound, "文件不存在或已删除");

    private static IEnumerable<string> Ids(Dictionary<string, string> args, string key) =>
        args.Arg(key).Split(',', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>A live node: not deleted and under live folders up to the root.</summary>
    private static Node? Find(Account a, string id)
    {
        var n = a.Nodes.FirstOrDefault(x => x.Id.ToString() == id);
        for (var p = n; p is not null; p = p.ParentId == 0 ? null : a.Nodes.FirstOrDefault(x => x.Id == p.ParentId))
            if (p.Deleted) return null;
        return n;
    }

    internal static IEnumerable<Node> Alive(Account a) => a.Nodes.Where(n => Find(a, n.Id.ToString()) is not null);

    private static IEnumerable<Node> Children(Account a, long pid) => a.Nodes.Where(n => n.ParentId == pid && !n.Deleted);

    private static bool IsUnder(Account a, long id, long ancestor)
    {
        for (var n = a.Nodes.FirstOrDefault(x => x.Id == id); n is not null; n = a.Nodes.FirstOrDefault(x => x.Id == n.ParentId))
            if (n.Id == ancestor) return true;
        return false;
    }

    private static List<object> PathOf(Account a, long cid)
    {
        var path = new List<object>();
        for (var n = a.Nodes.FirstOrDefault(x => x.Id == cid); n is not null; n = a.Nodes.FirstOrDefault(x => x.Id == n.ParentId))
            path.Insert(0, new { cid = n.Id.ToString(), name = n.Name });
        path.Insert(0, new { cid = "0", name = "根目录" });
        return path;
    }

    internal static Node NewNode(Account a, long pid, string name, bool dir)
    {
        var n = new Node
        {
            Id = State.NextId(), ParentId = pid, Name = name, IsDir = dir, Created = State.Now, Modified = State.Now,
            PickCode = "pc" + State.RandomHex(8),
        };
        a.Nodes.Add(n);
        return n;
    }

    internal static string FreeName(Account a, long pid, string name)
    {
        var dot = name.LastIndexOf('.');
        var (stem, ext) = dot > 0 ? (name[..dot], name[dot..]) : (name, "");
        var candidate = name;
        for (var i = 1; Children(a, pid).Any(c => c.Name == candidate); i++) candidate = $"{stem}({i}){ext}";
        return candidate;
    }

    private static long Size(Account a, Node n) => n.IsDir ? Children(a, n.Id).Sum(c => Size(a, c)) : n.Data?.Length ?? 0;

    private static object LabelJson(Account a, Label l) => new
    {
        id = l.Id.ToString(), name = l.Name, color = l.Color, create_time = l.Created.ToUnixTimeSeconds(),
        file_count = Alive(a).Count(n => n.LabelIds.Contains(l.Id)),
    };

    /// <summary>The thumbnail address the list gives ("u"): an image file's own, a folder's cover image's.</summary>
    private static string Thumb(HttpContext ctx, Account a, Node n) =>
        (n.IsDir ? Find(a, n.CoverId.ToString()) : n) is { IsDir: false } img && TypeExts["2"].Contains(Path.GetExtension(img.Name).TrimStart('.').ToLowerInvariant())
            ? $"https://webapi.{State.Domain(ctx)}/files/thumb/{img.PickCode}" : "";

    private static object Row(HttpContext ctx, Account a, Node n) => new
    {
        fid = n.Id.ToString(), pid = n.ParentId.ToString(), n = n.Name, fc = n.IsDir ? 0 : 1, s = Size(a, n),
        ico = n.IsDir ? "" : Path.GetExtension(n.Name).TrimStart('.').ToLowerInvariant(), sha = n.Sha1, pc = n.PickCode,
        m = n.Starred ? 1 : 0, top = n.Top ? 1 : 0, hdf = n.Hidden ? 1 : 0, score = n.Score, remark = n.Remark.Trim().Length > 0 ? 1 : 0,
        show_play_long = n.ShowPlayLong ? 1 : 0, u = Thumb(ctx, a, n), is_share = State.FamilySpaces.Any(s => s.OwnerId == a.UserId && s.FolderId == n.Id) ? 1 : 0,
        tp = n.Created.ToUnixTimeSeconds(), te = n.Modified.ToUnixTimeSeconds(), to = n.Opened?.ToUnixTimeSeconds() ?? 0,
        star_time = n.StarTime?.ToUnixTimeSeconds() ?? 0,
        fl = n.LabelIds.Select(id => a.Labels.FirstOrDefault(l => l.Id == id)).OfType<Label>().Select(l => LabelJson(a, l)),
    };

    private static readonly Dictionary<string, Func<Node, IComparable>> SortKeys = new()
    {
        ["file_name"] = n => n.Name, ["file_size"] = n => n.Data?.Length ?? 0, ["user_ptime"] = n => n.Created,
        ["user_utime"] = n => n.Modified, ["user_otime"] = n => n.Opened ?? DateTimeOffset.MinValue,
        ["star_time"] = n => n.StarTime ?? DateTimeOffset.MinValue,
    };

    internal static readonly Dictionary<string, string[]> TypeExts = new()
    {
        ["1"] = ["txt", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "pdf", "md"], ["2"] = ["jpg", "jpeg", "png", "gif", "bmp", "webp"],
        ["3"] = ["mp3", "flac", "wav", "aac", "m4a"], ["4"] = ["mp4", "mkv", "avi", "mov", "ts"], ["5"] = ["zip", "rar", "7z", "tar", "gz"],
        ["6"] = ["exe", "apk", "deb", "dmg"], ["7"] = ["epub", "mobi", "azw3"],
    };

    private static IEnumerable<Node> Filter(Account a, IEnumerable<Node> nodes, Dictionary<string, string> args)
    {
        if (!a.HiddenMode) nodes = nodes.Where(n => !n.Hidden);
        string Ext(Node n) => Path.GetExtension(n.Name).TrimStart('.').ToLowerInvariant();
        if (args.Arg("suffix") is { Length: > 0 } suffix) nodes = nodes.Where(n => !n.IsDir && Ext(n) == suffix.TrimStart('.').ToLowerInvariant());
        else if (TypeExts.TryGetValue(args.Arg("type"), out var exts)) nodes = nodes.Where(n => !n.IsDir && exts.Contains(Ext(n)));
        if (args.Arg("star") == "1") nodes = nodes.Where(n => n.Starred);
        return nodes;
    }

    private static IResult Page(HttpContext ctx, Account a, List<Node> nodes, Dictionary<string, string> args, string cid, object? extra = null)
    {
        int offset = int.TryParse(args.Arg("offset"), out var o) ? o : 0, limit = int.TryParse(args.Arg("limit"), out var l) ? l : 30;
        return Results.Json(new
        {
            state = true, error = "", errNo = 0, count = nodes.Count, offset, cid, page_size = limit,
            path = cid == "0" || !long.TryParse(cid, out var c) ? PathOf(a, -1) : PathOf(a, c),
            data = nodes.Skip(offset).Take(limit).Select(n => Row(ctx, a, n)),
            order = args.GetValueOrDefault("o") ?? "user_utime", is_asc = args.Arg("asc") == "1" ? 1 : 0,
            fc_mix = args.Arg("fc_mix") == "1" ? 1 : 0, last_utime = State.Now.ToUnixTimeSeconds(),
        });
    }

    // ---- listing and search

    private static IResult List(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var cid = args.GetValueOrDefault("cid") ?? "0";
        if (cid != "0" && Find(a, cid) is not { IsDir: true }) return Results.Json(new { state = false, errNo = NotFound, error = "目录不存在或已删除" });
        long pid = cid == "0" ? 0 : long.Parse(cid);
        // star=1 (the starred page) lists starred items anywhere under the folder, not only its children.
        var nodes = Filter(a, args.Arg("star") == "1" ? Alive(a).Where(n => pid == 0 || IsUnder(a, n.ParentId, pid)) : Children(a, pid), args);
        var key = SortKeys.GetValueOrDefault(args.GetValueOrDefault("o") ?? "user_utime") ?? SortKeys["user_utime"];
        var ordered = nodes.OrderByDescending(n => n.Top);
        if (args.Arg("fc_mix") != "1") ordered = ordered.ThenByDescending(n => n.IsDir);
        ordered = args.Arg("asc") == "1" ? ordered.ThenBy(key) : ordered.ThenByDescending(key);
        return Page(ctx, a, ordered.ThenBy(n => n.Id).ToList(), args, cid);
    }

    private static IResult Search(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var cid = long.TryParse(args.Arg("cid"), out var c) ? c : 0;
        var keyword = args.Arg("search_value");
        var hits = Filter(a, Alive(a).Where(n => (c == 0 || IsUnder(a, n.ParentId, c)) && n.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)), args)
            .OrderByDescending(n => n.Modified).ThenBy(n => n.Id).ToList();
        return Page(ctx, a, hits, args, c.ToString());
    }

    private static IResult Info(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        if (Find(a, args.Arg("file_id")) is not { } n) return Missing();
        n.Opened = State.Now;
        var inside = Alive(a).Where(x => x.Id != n.Id && IsUnder(a, x.Id, n.Id)).ToList();
        return Api.Ok(new
        {
            file_name = n.Name, is_folder = n.IsDir ? 1 : 0, size = Size(a, n).ToString(CultureInfo.InvariantCulture) + "B",
            count = inside.Count(x => !x.IsDir), folder_count = inside.Count(x => x.IsDir), sha1 = n.Sha1, pick_code = n.PickCode,
            score = n.Score, star = n.Starred ? 1 : 0, desc = n.Remark, show_play_long = n.ShowPlayLong ? 1 : 0,
            ptime = n.Created.ToUnixTimeSeconds(), utime = n.Created.ToUnixTimeSeconds(), mtime = n.Modified.ToUnixTimeSeconds(),
            otime = n.Opened?.ToUnixTimeSeconds() ?? 0,
            labels = n.LabelIds.Select(id => a.Labels.FirstOrDefault(l => l.Id == id)).OfType<Label>().Select(l => LabelJson(a, l)),
            paths = PathOf(a, n.ParentId == 0 ? -1 : n.ParentId),
        });
    }

    // ---- operations

    private static IResult Change(Account a, string id, Action<Node> change)
    {
        if (Find(a, id) is not { } n) return Missing();
        change(n);
        n.Modified = State.Now;
        return Api.Ok();
    }

    private static IResult AddFolder(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var pid = long.TryParse(args.Arg("pid"), out var p) ? p : 0;
        var name = args.Arg("cname").Trim();
        if (name.Length == 0) return Api.Fail(20001, "文件夹名称不能为空");
        if (pid != 0 && Find(a, pid.ToString()) is not { IsDir: true }) return Missing();
        if (Children(a, pid).Any(c => c.Name == name)) return Api.Fail(Exists, "该目录名称已存在");
        var folder = NewNode(a, pid, name, true);
        RecentOps.Record(a, "new_folder", folder);
        return Api.Ok(new { cid = folder.Id.ToString(), cname = name });
    }

    private static IResult Rename(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        foreach (var (key, name) in args.Where(kv => kv.Key.StartsWith("files_new_name[", StringComparison.Ordinal)))
        {
            if (Find(a, key[15..^1]) is not { } n) return Missing();
            if (name.Trim().Length == 0) return Api.Fail(20001, "文件名不能为空");
            if (Children(a, n.ParentId).Any(c => c.Id != n.Id && c.Name == name)) return Api.Fail(Exists, "该名称已存在");
            RecentOps.Record(a, "rename", n, n.Name);
            n.Name = name;
            n.Modified = State.Now;
        }
        return Api.Ok();
    }

    private static string ConflictKind(Node src, Node dst) => (src.IsDir ? "folder" : "file") + "_" + (dst.IsDir ? "folder" : "file");

    private static IResult Move(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var pid = long.TryParse(args.Arg("pid"), out var p) ? p : 0;
        if (pid != 0 && Find(a, pid.ToString()) is not { IsDir: true }) return Missing();
        var sources = Ids(args, "fid").Select(id => Find(a, id)).OfType<Node>().Where(n => n.ParentId != pid).ToList();
        if (sources.Any(n => n.Id == pid || IsUnder(a, pid, n.Id))) return Api.Fail(20018, "不能移动到自身或子目录");
        var conflicts = sources.Select(s => (s, d: Children(a, pid).FirstOrDefault(c => c.Name == s.Name))).Where(x => x.d is not null).ToList();
        var actions = args.Where(kv => kv.Key.StartsWith("conflict_action[", StringComparison.Ordinal)).ToDictionary(kv => kv.Key[16..^1], kv => kv.Value);
        if (args.Arg("show_conflict") == "1" && conflicts.Any(c => !actions.ContainsKey(c.s.Id.ToString())))
            return Api.Ok(new
            {
                has_conflict = true, move_total = sources.Count,
                conflict_list = conflicts.Select(c => new { source_fid = c.s.Id.ToString(), source_name = c.s.Name, source_type = c.s.IsDir ? 0 : 1, target_name = c.d!.Name, conflict_type = ConflictKind(c.s, c.d) }),
            });
        foreach (var s in sources) { MoveOne(a, s, pid, actions.GetValueOrDefault(s.Id.ToString()) ?? "keep_both"); RecentOps.Record(a, "move", s); }
        return Api.Ok(new { has_conflict = false, move_total = sources.Count, conflict_list = Array.Empty<object>() });
    }

    private static void MoveOne(Account a, Node s, long pid, string action)
    {
        if (Children(a, pid).FirstOrDefault(c => c.Name == s.Name && c.Id != s.Id) is { } d)
        {
            if (action == "merge" && s.IsDir && d.IsDir)
            {
                foreach (var child in Children(a, s.Id).ToList()) MoveOne(a, child, d.Id, "merge");
                s.Deleted = true;
                s.DeletedAt = State.Now;
                return;
            }
            if (action == "replace") { d.Deleted = true; d.DeletedAt = State.Now; }
            else s.Name = FreeName(a, pid, s.Name);
        }
        s.ParentId = pid;
        s.Modified = State.Now;
    }

    private static IResult Copy(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var pid = long.TryParse(args.Arg("pid"), out var p) ? p : 0;
        if (pid != 0 && Find(a, pid.ToString()) is not { IsDir: true }) return Missing();
        var sources = Ids(args, "fid").Select(id => Find(a, id)).OfType<Node>().ToList();
        if (sources.Any(n => IsUnder(a, pid, n.Id))) return Api.Fail(20018, "不能复制到自身或子目录");
        foreach (var s in sources) RecentOps.Record(a, "copy", CopyOne(a, s, pid));
        return Api.Ok();
    }

    private static Node CopyOne(Account a, Node s, long pid)
    {
        var n = NewNode(a, pid, FreeName(a, pid, s.Name), s.IsDir);
        n.Data = s.Data;
        foreach (var child in Children(a, s.Id).ToList()) CopyOne(a, child, n.Id);
        return n;
    }

    private static IResult Delete(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var targets = Ids(args, "fid").Select(id => Find(a, id)).OfType<Node>().ToList();
        if (targets.Count == 0) return Missing();
        if (args.Arg("ignore_warn") != "1" && targets.Any(n => n.Hidden))
            return Api.Fail(DeleteWarning, "所选内容包含隐藏文件，确定删除吗？");
        foreach (var n in targets) { n.Deleted = true; n.DeletedAt = State.Now; a.Shortcuts.Remove(n.Id); RecentOps.Record(a, "delete", n); }
        return Api.Ok();
    }

    private static IResult Edit(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var targets = Ids(args, "fid").Select(id => Find(a, id)).OfType<Node>().ToList();
        if (targets.Count == 0) return Missing();
        foreach (var n in targets)
        {
            if (args.TryGetValue("star", out var star)) { n.Starred = star == "1"; n.StarTime = n.Starred ? State.Now : null; }
            if (args.TryGetValue("top", out var top)) n.Top = top == "1";
            if (args.TryGetValue("hidden", out var hidden)) n.Hidden = hidden == "1";
            if (args.TryGetValue("score", out var score)) n.Score = Math.Clamp(int.Parse(score), 0, 5);
            if (args.TryGetValue("show_play_long", out var show)) n.ShowPlayLong = show == "1";
            if (args.TryGetValue("cover", out var cover)) n.CoverId = long.TryParse(cover, out var c) ? c : 0;
        }
        return Api.Ok();
    }

    // ---- recycle bin (top-level rows are the nodes deleted themselves)

    private static IEnumerable<Node> Bin(Account a) => a.Nodes.Where(n => n.Deleted).OrderByDescending(n => n.DeletedAt);

    private static IResult RecycleList(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        int offset = int.TryParse(args.Arg("offset"), out var o) ? o : 0, limit = int.TryParse(args.Arg("limit"), out var l) ? l : 100;
        var bin = Bin(a).ToList();
        return Results.Json(new
        {
            state = true, error = "", errNo = 0, count = bin.Count, rb_pass = 0, offset,
            data = bin.Skip(offset).Take(limit).Select(n => new
            {
                id = n.Id.ToString(), file_name = n.Name, type = n.IsDir ? 2 : 1, file_size = Size(a, n),
                dtime = n.DeletedAt?.ToUnixTimeSeconds() ?? 0, cid = n.ParentId.ToString(),
                parent_name = n.ParentId == 0 ? "根目录" : a.Nodes.FirstOrDefault(x => x.Id == n.ParentId)?.Name ?? "",
            }),
        });
    }

    private static IEnumerable<string> Rids(Dictionary<string, string> args) =>
        args.Where(kv => kv.Key.StartsWith("rid[", StringComparison.Ordinal)).Select(kv => kv.Value);

    private static IResult RecycleRevert(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        foreach (var id in Rids(args))
        {
            if (Bin(a).FirstOrDefault(n => n.Id.ToString() == id) is not { } n) return Missing();
            // A parent deleted since goes back to the root.
            if (n.ParentId != 0 && Find(a, n.ParentId.ToString()) is null) n.ParentId = 0;
            n.Name = FreeName(a, n.ParentId, n.Name);
            n.Deleted = false;
            n.DeletedAt = null;
        }
        return Api.Ok();
    }

    private static IResult RecycleClean(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var ids = Rids(args).ToHashSet();
        var gone = Bin(a).Where(n => ids.Count == 0 || ids.Contains(n.Id.ToString())).ToList();
        var drop = a.Nodes.Where(n => gone.Any(g => IsUnder(a, n.Id, g.Id))).Select(n => n.Id).ToHashSet();
        a.Nodes.RemoveAll(n => drop.Contains(n.Id));
        return Api.Ok();
    }
}
