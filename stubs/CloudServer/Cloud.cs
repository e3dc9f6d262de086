// Stands in for the cloud (offline) download host (/web/?ac=...) and the web API's save-path memory
// (/offine/downpath). The server does the downloads itself: a task's http(s) link is fetched (tests
// point it at this server's own /_cloud/src/{name}, which serves plain bytes), a .torrent in the
// user's drive is parsed (bencode), and a finished task creates the named files in the task's target
// folder. Magnet links and links that can't be fetched end as failed tasks; text that is no link is
// refused at once. Quota: 10 tasks a month without VIP, 300 with.
using System.Security.Cryptography;
using System.Text;

namespace CloudServer;

public sealed class CloudJob
{
    public required string InfoHash { get; init; }
    public string Name { get; set; } = "";
    public string Url { get; init; } = "";
    public long Size { get; set; }
    public double Percent { get; set; }
    /// <summary>0 waiting, 1 downloading, 2 finished, -1 failed.</summary>
    public int Status { get; set; }
    public bool Paused { get; set; }
    public DateTimeOffset Added { get; init; }
    public long TargetCid { get; init; }
    public Node? Result { get; set; }
    /// <summary>BT: the wanted files (path, size).</summary>
    public List<(string Path, long Size)>? Files { get; init; }
}

public sealed partial class Account
{
    [System.Text.Json.Serialization.JsonIgnore] public List<CloudJob> CloudJobs { get; } = [];
    [System.Text.Json.Serialization.JsonIgnore] public List<long> SavePaths { get; } = [];
    [System.Text.Json.Serialization.JsonIgnore] public Dictionary<string, (string Name, List<(string Path, long Size)> Files)> Torrents { get; } = [];
}

public static class Cloud
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private const long MaxFile = 16 << 20;

    public static void Map(WebApplication app)
    {
        app.MapPost("/clouddownload/web/", async (HttpContext ctx) =>
        {
            var args = await Api.Args(ctx);
            lock (State.Gate)
            {
                if (State.User(ctx, out var error) is not { } a) return error;
                return args.Arg("ac") switch
                {
                    "task_lists" => TaskList(a, args),
                    "task_count" => Results.Json(new
                    {
                        state = true, total_count = a.CloudJobs.Count, failed_count = a.CloudJobs.Count(j => j.Status == -1),
                        finished_count = a.CloudJobs.Count(j => j.Status == 2), downloading_count = a.CloudJobs.Count(j => j.Status is 0 or 1),
                    }),
                    "add_task_url" => Added(Add(a, args.Arg("url"), args.Arg("wp_path_id"))),
                    "add_task_urls" => Results.Json(new
                    {
                        state = true, errcode = 0, error_msg = "",
                        result = args.Where(p => p.Key.StartsWith("url[", StringComparison.Ordinal)).OrderBy(p => int.Parse(p.Key[4..^1]))
                            .Select(p => Add(a, p.Value, args.Arg("wp_path_id")) is var (job, code, msg)
                                ? new { state = job is not null, errcode = code, error_msg = msg, info_hash = job?.InfoHash, name = job?.Name, url = p.Value }
                                : null).ToList(),
                    }),
                    "torrent" => Torrent(a, args),
                    "add_task_bt" => AddBt(a, args),
                    "get_quota_package_info" => Results.Json(new
                    {
                        count = Quota(a), used = Used(a), surplus = Quota(a) - Used(a), max_size = 30,
                        package = new Dictionary<string, object> { ["1"] = new { name = "月度配额", count = Quota(a), used = Used(a), surplus = Quota(a) - Used(a) } },
                    }),
                    "pause_task" or "resume_task" or "restart" => Act(a, args.Arg("info_hash"), args.Arg("ac")),
                    "task_del" => Delete(a, args.Where(p => p.Key.StartsWith("hash[", StringComparison.Ordinal)).Select(p => p.Value).ToHashSet(), args.Arg("flag") == "1"),
                    "task_clear" => Clear(a, int.TryParse(args.Arg("flag"), out var f) ? f : -1),
                    _ => Fail(10000, "未知操作"),
                };
            }
        });
        app.MapGet("/webapi/offine/downpath", (HttpContext ctx, int? limit) =>
        {
            lock (State.Gate)
            {
                if (State.User(ctx, out var error) is not { } a) return error;
                var rows = a.SavePaths.Select(id => a.Nodes.FirstOrDefault(n => n.Id == id && !n.Deleted)).OfType<Node>().Take(limit ?? 5).ToList();
                return Results.Json(new { state = true, error = "", errno = 0, data = rows.Select((n, i) => new { file_id = n.Id.ToString(), file_name = n.Name, is_selected = i == 0 ? 1 : 0 }) });
            }
        });
        app.MapPost("/webapi/offine/downpath", async (HttpContext ctx) =>
        {
            var args = await Api.Args(ctx);
            lock (State.Gate)
            {
                if (State.User(ctx, out var error) is not { } a) return error;
                if (!long.TryParse(args.Arg("file_id"), out var id) || !a.Nodes.Any(n => n.Id == id && n.IsDir && !n.Deleted))
                    return Results.Json(new { state = false, error = "目录不存在", errno = 20004 });
                a.SavePaths.Remove(id);
                a.SavePaths.Insert(0, id);
                return Results.Json(new { state = true, error = "", errno = 0 });
            }
        });
        // A plain source for link tasks: size bytes (default 1 KiB) of the name repeated.
        app.MapGet("/_cloud/src/{name}", (string name, int? size) =>
        {
            var unit = Encoding.UTF8.GetBytes(name + "\n");
            var data = new byte[size ?? 1024];
            for (var i = 0; i < data.Length; i++) data[i] = unit[i % unit.Length];
            return Results.File(data, "application/octet-stream", name);
        });
    }

    private static IResult Fail(int code, string msg) => Results.Json(new { state = false, errcode = code, errno = code, error_msg = msg });

    private static bool Vip(Account a) => a.VipMark != 0 && (a.VipExpire is null || a.VipExpire > State.Now);
    private static int Quota(Account a) => Vip(a) ? 300 : 10;
    private static int Used(Account a) => a.CloudJobs.Count(j => j.Added > State.Now.AddDays(-30));

    private static IResult Added((CloudJob? Job, int Code, string Msg) r) => r.Job is { } j
        ? Results.Json(new { state = true, errcode = 0, errno = 0, error_msg = "", info_hash = j.InfoHash, name = j.Name })
        : Fail(r.Code, r.Msg);

    private static long Target(Account a, string wp) =>
        long.TryParse(wp, out var id) && a.Nodes.Any(n => n.Id == id && n.IsDir && !n.Deleted) ? id : 0;

    private static (CloudJob? Job, int Code, string Msg) Add(Account a, string url, string wp)
    {
        url = url.Trim();
        var magnet = url.StartsWith("magnet:?", StringComparison.OrdinalIgnoreCase);
        if (!magnet && !(Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "ftp"))
            return (null, 10004, "链接无法识别");
        if (Used(a) >= Quota(a)) return (null, 10010, "云下载配额不足");
        var hash = State.Sha1Hex(url);
        if (a.CloudJobs.Any(j => j.InfoHash == hash)) return (null, 10008, "任务已存在");
        var name = magnet ? (System.Web.HttpUtility.ParseQueryString(url[7..])["dn"] ?? hash)
            : Uri.UnescapeDataString(new Uri(url).Segments[^1]).Trim('/') is { Length: > 0 } last ? last : "index.html";
        var job = new CloudJob { InfoHash = hash, Name = name, Url = url, Added = State.Now, TargetCid = Target(a, wp) };
        a.CloudJobs.Add(job);
        _ = Run(a, job);
        return (job, 0, "");
    }

    /// <summary>Fetches the link (or makes the torrent's files) and finishes the task.</summary>
    private static async Task Run(Account a, CloudJob job)
    {
        await Task.Delay(200);
        lock (State.Gate) job.Status = 1;
        byte[]? data = null;
        if (job.Files is null && !job.Url.StartsWith("magnet:", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var response = await Http.GetAsync(job.Url, HttpCompletionOption.ResponseHeadersRead);
                if (response.IsSuccessStatusCode && response.Content.Headers.ContentLength is null or <= MaxFile)
                    data = await response.Content.ReadAsByteArrayAsync();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
            }
        }
        while (true)
        {
            lock (State.Gate)
            {
                if (!a.CloudJobs.Contains(job)) return;
                if (!job.Paused)
                {
                    if (job.Files is { } files)
                    {
                        var folder = Share.NewNode(a, job.TargetCid, job.Name, null);
                        foreach (var (path, size) in files)
                        {
                            var parent = folder.Id;
                            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                            foreach (var dir in parts[..^1])
                                parent = (a.Nodes.FirstOrDefault(n => n.ParentId == parent && n.IsDir && n.Name == dir && !n.Deleted) ?? Share.NewNode(a, parent, dir, null)).Id;
                            Share.NewNode(a, parent, parts[^1], Pattern(parts[^1], size));
                        }
                        (job.Result, job.Status, job.Percent) = (folder, 2, 100);
                    }
                    else if (data is not null)
                    {
                        job.Size = data.Length;
                        (job.Result, job.Status, job.Percent) = (Share.NewNode(a, job.TargetCid, job.Name, data), 2, 100);
                    }
                    else job.Status = -1;
                    return;
                }
            }
            await Task.Delay(200);
        }
    }

    private static byte[] Pattern(string name, long size)
    {
        var unit = Encoding.UTF8.GetBytes(name + "\n");
        var data = new byte[size];
        for (var i = 0; i < data.Length; i++) data[i] = unit[i % unit.Length];
        return data;
    }

    private static IResult TaskList(Account a, Dictionary<string, string> args)
    {
        var stat = args.Arg("stat");
        var rows = a.CloudJobs.Where(j => stat switch { "1" => j.Status is 0 or 1, "2" => j.Status == 2, "3" => j.Status == -1, _ => true })
            .OrderByDescending(j => j.Added).ToList();
        var size = int.TryParse(args.Arg("page_size"), out var s) && s > 0 ? s : 30;
        var page = int.TryParse(args.Arg("page"), out var p) && p > 0 ? p : 1;
        return Results.Json(new
        {
            state = true, errcode = 0, error_msg = "", page, count = rows.Count, page_count = Math.Max(1, (rows.Count + size - 1) / size),
            quota = Quota(a) - Used(a), total = Quota(a),
            tasks = rows.Skip((page - 1) * size).Take(size).Select(j => new
            {
                info_hash = j.InfoHash, name = j.Name, size = j.Size, percentDone = j.Percent, display_percent = j.Percent, rateDownload = 0,
                add_time = j.Added.ToUnixTimeSeconds(), status = j.Status,
                display_status = j.Paused ? "paused" : j.Status switch { 0 => "waiting", 1 => "downloading", 2 => "finished", _ => "failed" },
                status_text = j.Paused ? "已暂停" : j.Status switch { 0 => "等待中", 1 => "下载中", 2 => "已完成", _ => "下载失败" },
                available_actions = j.Status switch { 2 => new[] { "delete" }, -1 => ["restart", "delete"], _ => [j.Paused ? "resume" : "pause", "delete"] },
                file_id = j.Result?.Id.ToString() ?? "", pick_code = j.Result?.PickCode ?? "", url = j.Url,
                file_icon = Path.GetExtension(j.Name).TrimStart('.'), file_category = j.Result is { IsDir: true } ? 0 : 1,
                wp_path_id = j.TargetCid.ToString(),
            }),
        });
    }

    private static IResult Act(Account a, string hash, string action)
    {
        if (a.CloudJobs.FirstOrDefault(j => j.InfoHash == hash) is not { } job) return Fail(10009, "任务不存在");
        switch (action)
        {
            case "pause_task" when job.Status is 0 or 1: job.Paused = true; break;
            case "resume_task" when job.Paused: job.Paused = false; break;
            case "restart" when job.Status == -1:
                a.CloudJobs.Remove(job);
                var again = new CloudJob { InfoHash = job.InfoHash, Name = job.Name, Url = job.Url, Added = job.Added, TargetCid = job.TargetCid, Files = job.Files };
                a.CloudJobs.Add(again);
                _ = Run(a, again);
                break;
            default: return Fail(10011, "当前状态不能执行该操作");
        }
        return Results.Json(new { state = true, errcode = 0, error_msg = "" });
    }

    private static IResult Delete(Account a, HashSet<string> hashes, bool withFiles)
    {
        foreach (var job in a.CloudJobs.Where(j => hashes.Contains(j.InfoHash)).ToList())
        {
            a.CloudJobs.Remove(job);
            if (withFiles && job.Result is { } n)
                foreach (var x in Share.Below(a, n.Id).Prepend(n).ToList()) x.Deleted = true;
        }
        return Results.Json(new { state = true, errcode = 0, error_msg = "" });
    }

    /// <summary>flag: CloudClearFlag (0 finished, 1 all, 2 failed, 3 downloading, 4/5 finished/all with files).</summary>
    private static IResult Clear(Account a, int flag)
    {
        if (flag is < 0 or > 5) return Fail(10012, "参数错误");
        var hashes = a.CloudJobs.Where(j => flag switch { 0 or 4 => j.Status == 2, 2 => j.Status == -1, 3 => j.Status is 0 or 1, _ => true })
            .Select(j => j.InfoHash).ToHashSet();
        return Delete(a, hashes, flag is 4 or 5);
    }

    private static IResult Torrent(Account a, Dictionary<string, string> args)
    {
        var node = a.Nodes.FirstOrDefault(n => !n.IsDir && !n.Deleted && n.Sha1.Equals(args.Arg("sha1"), StringComparison.OrdinalIgnoreCase)
            && (args.Arg("pickcode") is "" || n.PickCode == args.Arg("pickcode")));
        if (node is null) return Fail(10001, "种子文件不存在，请先上传");
        try
        {
            var pos = 0;
            var root = (Dictionary<string, object>)Bdecode(node.Data!, ref pos);
            var info = (Dictionary<string, object>)root["info"];
            var (start, end) = ((int, int))root["\0info"];
            var hash = Convert.ToHexStringLower(SHA1.HashData(node.Data.AsSpan(start, end - start)));
            var name = Encoding.UTF8.GetString((byte[])info["name"]);
            var files = info.TryGetValue("files", out var list)
                ? ((List<object>)list).Cast<Dictionary<string, object>>().Select(f => (
                    string.Join("/", ((List<object>)f["path"]).Select(p => Encoding.UTF8.GetString((byte[])p))), (long)f["length"])).ToList()
                : [(name, (long)info["length"])];
            a.Torrents[hash] = (name, files);
            return Results.Json(new
            {
                state = true, info_hash = hash, torrent_name = name, file_count = files.Count, file_size = files.Sum(f => f.Item2),
                torrent_filelist_web = files.Select(f => new { path = f.Item1, size = f.Item2, wanted = 1 }),
            });
        }
        catch (Exception e) when (e is InvalidCastException or KeyNotFoundException or IndexOutOfRangeException or FormatException or ArgumentException)
        {
            return Fail(10002, "种子文件无法解析");
        }
    }

    private static IResult AddBt(Account a, Dictionary<string, string> args)
    {
        if (!a.Torrents.TryGetValue(args.Arg("info_hash"), out var t)) return Fail(10001, "请先解析种子");
        var wanted = args.Arg("wanted").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).Where(i => i >= 0 && i < t.Files.Count).ToList();
        if (wanted.Count == 0) return Fail(10005, "请选择要下载的文件");
        if (wanted.Any(i => t.Files[i].Size > MaxFile)) return Fail(10013, "单个文件超过大小限制");
        if (Used(a) >= Quota(a)) return Fail(10010, "云下载配额不足");
        if (a.CloudJobs.Any(j => j.InfoHash == args.Arg("info_hash"))) return Fail(10008, "任务已存在");
        var job = new CloudJob
        {
            InfoHash = args.Arg("info_hash"), Name = args.Arg("savepath") is { Length: > 0 } sp ? sp : t.Name, Url = "", Added = State.Now,
            TargetCid = Target(a, args.Arg("wp_path_id")), Files = [.. wanted.Select(i => t.Files[i])], Size = wanted.Sum(i => t.Files[i].Size),
        };
        a.CloudJobs.Add(job);
        _ = Run(a, job);
        return Results.Json(new { state = true, errcode = 0, error_msg = "", info_hash = job.InfoHash, name = job.Name });
    }

    /// <summary>Bencode: byte strings, longs, lists, dictionaries; a dictionary keeps "\0info" = the info span.</summary>
    private static object Bdecode(byte[] b, ref int pos)
    {
        switch (b[pos])
        {
            case (byte)'i':
                var e = Array.IndexOf(b, (byte)'e', pos);
                var v = long.Parse(Encoding.ASCII.GetString(b, pos + 1, e - pos - 1));
                pos = e + 1;
                return v;
            case (byte)'l':
                pos++;
                var list = new List<object>();
                while (b[pos] != 'e') list.Add(Bdecode(b, ref pos));
                pos++;
                return list;
            case (byte)'d':
                pos++;
                var dict = new Dictionary<string, object>();
                while (b[pos] != 'e')
                {
                    var key = Encoding.UTF8.GetString((byte[])Bdecode(b, ref pos));
                    var start = pos;
                    dict[key] = Bdecode(b, ref pos);
                    if (key == "info") dict["\0info"] = (start, pos);
                }
                pos++;
                return dict;
            default:
                var colon = Array.IndexOf(b, (byte)':', pos);
                var len = int.Parse(Encoding.ASCII.GetString(b, pos, colon - pos));
                pos = colon + 1 + len;
                return b[(colon + 1)..pos];
        }
    }
}
