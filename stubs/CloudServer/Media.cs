// Stands in for the media part of the web API and for the media CDN: video play info (/files/video) with
// definitions and play_quality_access from the account's level (non-VIP gets SD/HD, 1080P and the original
// file answer with an upgrade tip), HLS playlists cut over the stored file's bytes, the original file with
// Range, audio play info, the plain download link (from_play) and audio_info (lyrics from a sibling .lrc file, a WAV's silent runs), subtitles (sibling .srt/.ass/.vtt
// files) and the remembered choice, the definition choice, the media list of a folder (also as the plain folder
// list asked for videos), and play history.
// Media links carry a token; POST /_admin/media/expire makes every link given out so far answer 403, as an
// expired CDN link does, so the client must fetch fresh play info. POST /_admin/media/put adds a file.
using System.Globalization;
using System.Text;

namespace CloudServer;

public sealed partial class Account
{
    /// <summary>Play history: pick code + category → seconds.</summary>
    public Dictionary<(string, int), int> PlayHistory { get; } = [];
    /// <summary>Remembered subtitle per pick code.</summary>
    public Dictionary<string, string> SubtitleChoice { get; } = [];
    public int VideoDefinition { get; set; }
    public bool IsVip => VipMark > 0 && (VipExpire is null || VipExpire > State.Now);
}

public static class Media
{
    private const double SegmentSeconds = 6;
    private static readonly (int Vdi, string Name, int Bitrate, bool Vip)[] Definitions =
        [(1, "标清", 800, false), (2, "高清", 1500, false), (3, "1080P", 3000, true)];
    private static readonly string[] VideoExt = ["mp4", "mkv", "avi", "mov", "ts", "flv", "wmv", "rmvb", "m4v", "webm", "iso"];
    private static readonly string[] AudioExt = ["mp3", "flac", "m4a", "wav", "ogg", "aac", "ape"];
    private static readonly string[] SubtitleExt = ["srt", "ass", "ssa", "vtt"];
    private static int _linkGeneration = 1;

    public static void Map(WebApplication app)
    {
        app.MapGet("/webapi/files/video", (HttpContext ctx) => Locked(ctx, VideoInfo));
        app.MapPost("/webapi/files/video_def", Task<IResult> (HttpContext ctx) => LockedForm(ctx, (a, args) =>
        {
            a.VideoDefinition = int.TryParse(args.Arg("definition"), out var d) ? d : 0;
            return Api.Ok();
        }));
        app.MapGet("/webapi/files/audio", (HttpContext ctx) => Locked(ctx, AudioInfo));
        // The plain (unencrypted) download link the audio player asks for with from_play=1.
        app.MapGet("/webapi/files/download", (HttpContext ctx) => Locked(ctx, (c, a, q) =>
            FindNode(a, q.Arg("pick_code")) is { } n
                ? Results.Json(new { state = true, file_url = Cdn(c, n, "file." + Ext(n.Name)) + $"?duration={Duration(n)}", msg = "", msg_code = 0 })
                : Results.Json(new { state = false, file_url = "", msg = "文件不存在", msg_code = 50028 })));
        app.MapGet("/webapi/files/audio_info", (HttpContext ctx) => Locked(ctx, AudioMeta));
        app.MapGet("/webapi/movies/subtitle", (HttpContext ctx) => Locked(ctx, Subtitles));
        app.MapPost("/webapi/movies/user_subtitle", Task<IResult> (HttpContext ctx) => LockedForm(ctx, (a, args) =>
        {
            if (args.Arg("action") == "delete") a.SubtitleChoice.Remove(args.Arg("pick_code"));
            else a.SubtitleChoice[args.Arg("pick_code")] = args.Arg("sid");
            return Api.Ok();
        }));
        app.MapGet("/webapi/files/medialist", (HttpContext ctx) => Locked(ctx, MediaList));
        app.MapGet("/webapi/files", (HttpContext ctx) => Locked(ctx, FolderVideos));
        app.MapGet("/webapi/files/play_history", (HttpContext ctx) => Locked(ctx, (_, a, q) =>
            Api.Ok(new { time = a.PlayHistory.GetValueOrDefault((q.Arg("pick_code"), Category(q))) })));
        app.MapPost("/webapi/files/play_history", Task<IResult> (HttpContext ctx) => LockedForm(ctx, (a, args) =>
        {
            if (!int.TryParse(args.Arg("time"), out var t) || t < 0) return Api.Fail(990002, "参数错误");
            a.PlayHistory[(args.Arg("pick_code"), Category(args))] = t;
            return Api.Ok();
        }));

        // The CDN: playlists, segments and whole files (with Range), for a valid link token only.
        app.MapGet("/_media/{token}/{pc}/{name}", (HttpContext ctx, string token, string pc, string name) =>
        {
            lock (State.Gate)
            {
                if (token != Token()) return Results.StatusCode(403);
                if (FindNode(pc) is not { } node) return Results.NotFound();
                var data = node.Data ?? [];
                if (name == "master.m3u8") return Results.Text(Master(node), "application/vnd.apple.mpegurl");
                // Every variant playlist is built from the same node, and the definition in the
                // name (1, 2 or 3.m3u8) is ignored. So each definition serves the same segments,
                // unlike a multi-bitrate HLS stream, whose variants are separate encodings.
                if (name.EndsWith(".m3u8", StringComparison.Ordinal)) return Results.Text(MediaPlaylist(node), "application/vnd.apple.mpegurl");
                if (name.EndsWith(".ts", StringComparison.Ordinal) && name.Split('_') is [_, var seg] && int.TryParse(seg[..^3], out var i))
                {
                    int count = SegmentCount(node), from = (int)((long)data.Length * i / count), to = (int)((long)data.Length * (i + 1) / count);
                    return i < 0 || i >= count ? Results.NotFound() : Results.Bytes(data[from..to], "video/mp2t");
                }
                return Results.Bytes(data, "application/octet-stream", enableRangeProcessing: true);
            }
        });

        app.MapPost("/_admin/media/expire", () =>
        {
            lock (State.Gate) _linkGeneration++;
            return Results.Json(new { generation = _linkGeneration });
        });
        app.MapPost("/_admin/media/put", async (HttpContext ctx, long user_id, long parent, string name) =>
        {
            using var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            lock (State.Gate)
            {
                if (State.Accounts.FirstOrDefault(a => a.UserId == user_id) is not { } a) return Results.NotFound();
                var node = new Node
                {
                    Id = State.NextId(), ParentId = parent, Name = name, Data = body.ToArray(),
                    PickCode = State.RandomHex(9), Created = State.Now, Modified = State.Now,
                };
                a.Nodes.Add(node);
                return Results.Json(new { file_id = node.Id, pick_code = node.PickCode });
            }
        });
    }

    private static IResult Locked(HttpContext ctx, Func<HttpContext, Account, Dictionary<string, string>, IResult> handler)
    {
        var args = ctx.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
        lock (State.Gate)
        {
            if (State.User(ctx, out var error) is not { } a) return error;
            return handler(ctx, a, args);
        }
    }

    private static async Task<IResult> LockedForm(HttpContext ctx, Func<Account, Dictionary<string, string>, IResult> handler)
    {
        var args = await Api.Args(ctx);
        lock (State.Gate)
            return State.User(ctx, out var error) is { } a ? handler(a, args) : error;
    }

    private static int Category(Dictionary<string, string> args) => int.TryParse(args.Arg("category"), out var c) ? c : 1;

    private static string Token() => State.Sha1Hex("media" + _linkGeneration)[..16];

    private static string Ext(string name) => Path.GetExtension(name).TrimStart('.').ToLowerInvariant();

    private static Node? FindNode(Account a, string pickCode) =>
        a.Nodes.FirstOrDefault(n => !n.IsDir && !n.Deleted && n.PickCode == pickCode && pickCode.Length > 0);

    private static Node? FindNode(string pickCode) => State.Accounts.Select(a => FindNode(a, pickCode)).FirstOrDefault(n => n != null);

    /// <summary>Media length: one second per 4 KB of the stored file, 10 s to 1 h.</summary>
    private static int Duration(Node n) => Math.Clamp((n.Data?.Length ?? 0) / 4096, 10, 3600);

    private static int SegmentCount(Node n) => (int)Math.Ceiling(Duration(n) / SegmentSeconds);

    private static string Cdn(HttpContext ctx, Node n, string name) =>
        $"http://{ctx.Request.Host}/_media/{Token()}/{n.PickCode}/{name}";

    private static string Master(Node n)
    {
        var sb = new StringBuilder("#EXTM3U\n");
        foreach (var d in Definitions)
            sb.Append(CultureInfo.InvariantCulture, $"#EXT-X-STREAM-INF:BANDWIDTH={d.Bitrate * 1000},RESOLUTION={d.Vdi * 640}x{d.Vdi * 360},NAME=\"{d.Name}\"\n{d.Vdi}.m3u8\n");
        return sb.ToString();
    }

    private static string MediaPlaylist(Node n)
    {
        int count = SegmentCount(n), duration = Duration(n);
        var sb = new StringBuilder("#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-PLAYLIST-TYPE:VOD\n")
            .Append(CultureInfo.InvariantCulture, $"#EXT-X-TARGETDURATION:{(int)SegmentSeconds}\n#EXT-X-MEDIA-SEQUENCE:0\n");
        for (int i = 0; i < count; i++)
            sb.Append(CultureInfo.InvariantCulture, $"#EXTINF:{Math.Min(SegmentSeconds, duration - i * SegmentSeconds):0.000},\nseg_{i}.ts\n");
        return sb.Append("#EXT-X-ENDLIST\n").ToString();
    }

    private static object UpgradeTip(string what) => new
    {
        type = "upgrade", title = $"{what}仅限会员观看", desc = "开通会员即可观看更高清晰度", button = "开通会员",
        target_level = 1, target_level_name = "VIP",
    };

    private static IResult VideoInfo(HttpContext ctx, Account a, Dictionary<string, string> q)
    {
        if (FindNode(a, q.Arg("pick_code")) is not { } n || !VideoExt.Contains(Ext(n.Name)))
            return Results.Json(new { state = false, errno = 50028, error = "文件不存在或不是视频" });
        int duration = Duration(n);
        bool vip = a.IsVip;
        var access = Definitions.Select(d => (object)new
        {
            definition = d.Vdi, quality = d.Name, name = d.Name, allowed = !d.Vip || vip ? 1 : 0,
            play_tip = !d.Vip || vip ? null : UpgradeTip(d.Name),
        }).Append(new
        {
            definition = 100, quality = "original-file", name = "原画", allowed = vip ? 1 : 0,
            play_tip = vip ? null : UpgradeTip("原画"),
        });
        ctx.Response.Cookies.Append("CDNT", Token(), new CookieOptions { Path = "/" });
        return Results.Json(new
        {
            state = true, errno = 0, error = "",
            file_name = n.Name, file_id = n.Id.ToString(CultureInfo.InvariantCulture), pick_code = n.PickCode, sha1 = n.Sha1,
            file_size = n.Data?.Length ?? 0, file_status = 1, play_long = duration, width = 640, height = 360,
            video_url = Cdn(ctx, n, "master.m3u8") + $"?duration={duration}",
            origin_file_url = Cdn(ctx, n, "file." + Ext(n.Name)) + $"?duration={duration}",
            definition_list = Definitions.ToDictionary(d => d.Vdi.ToString(CultureInfo.InvariantCulture), d => d.Name),
            definition_index = Definitions.ToDictionary(d => d.Vdi.ToString(CultureInfo.InvariantCulture), d => d.Bitrate * 1000),
            multitrack_list = new[] { new { title = "Audio 1" } },
            user_def = a.VideoDefinition, prefer_origin_file = 0, user_rotate = 0,
            play_quality_access = access, play_default_definition = 2,
        });
    }

    private static IResult AudioInfo(HttpContext ctx, Account a, Dictionary<string, string> q)
    {
        if (FindNode(a, q.Arg("pick_code")) is not { } n || !AudioExt.Contains(Ext(n.Name)))
            return Results.Json(new { state = false, errNo = 50028, error = "文件不存在或不是音频" });
        ctx.Response.Cookies.Append("CDNT", Token(), new CookieOptions { Path = "/" });
        return Results.Json(new { state = true, errNo = 0, error = "", audio_url = Cdn(ctx, n, "file." + Ext(n.Name)) + $"?duration={Duration(n)}" });
    }

    /// <summary>The plain folder list asked for videos only (type=4): the player's list when it is opened from a folder.</summary>
    private static IResult FolderVideos(HttpContext ctx, Account a, Dictionary<string, string> q)
    {
        var items = a.Nodes.Where(s => !s.IsDir && !s.Deleted && s.ParentId.ToString(CultureInfo.InvariantCulture) == q.Arg("cid")
            && VideoExt.Contains(Ext(s.Name))).OrderBy(s => s.Name, StringComparer.Ordinal).ToList();
        int offset = int.TryParse(q.Arg("offset"), out var o) ? o : 0, limit = int.TryParse(q.Arg("limit"), out var l) ? l : 500;
        return Results.Json(new
        {
            state = true, errno = 0, error = "", count = items.Count, offset,
            data = items.Skip(offset).Take(limit).Select(s => new
            {
                fid = s.Id.ToString(CultureInfo.InvariantCulture), n = s.Name, pc = s.PickCode, s = s.Data?.Length ?? 0,
                play_long = Duration(s), current_time = a.PlayHistory.GetValueOrDefault((s.PickCode, 1)), played_end = 0, u = "", vdi = 2,
            }),
        });
    }

    private static IEnumerable<Node> Siblings(Account a, Node n) =>
        a.Nodes.Where(s => !s.IsDir && !s.Deleted && s.ParentId == n.ParentId && s != n);

    private static IResult AudioMeta(HttpContext ctx, Account a, Dictionary<string, string> q)
    {
        if (FindNode(a, q.Arg("pickcode")) is not { } n) return Api.Fail(50028, "文件不存在");
        var stem = Path.GetFileNameWithoutExtension(n.Name);
        var lrc = Siblings(a, n).FirstOrDefault(s => Ext(s.Name) == "lrc" && Path.GetFileNameWithoutExtension(s.Name) == stem);
        var parts = stem.Split(" - ", 2);
        return Api.Ok(new
        {
            title = parts[^1], artist = parts.Length > 1 ? parts[0] : "", album = "",
            lyric = new { lyric = lrc?.Data is { } d ? Encoding.UTF8.GetString(d) : "" },
            album_pic = "", silence_segment = SilentRuns(n),
        });
    }

    /// <summary>A WAV's silent runs in ms: at least 0.5 s where every channel stays under 1 % of full scale. Other files have none.</summary>
    private static List<object> SilentRuns(Node n)
    {
        var runs = new List<object>();
        var d = n.Data;
        if (d is null || d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE") return runs;
        int format = 0, channels = 0, rate = 0, width = 0;
        for (int p = 12; p + 8 <= d.Length;)
        {
            string id = Encoding.ASCII.GetString(d, p, 4);
            int size = (int)Math.Min(BitConverter.ToUInt32(d, p + 4), (uint)d.Length), body = p + 8;
            if (id == "fmt " && body + 16 <= d.Length)
                (format, channels, rate, width) = (BitConverter.ToUInt16(d, body), BitConverter.ToUInt16(d, body + 2), BitConverter.ToInt32(d, body + 4), BitConverter.ToUInt16(d, body + 14) / 8);
            else if (id == "data" && channels > 0 && rate > 0 && width > 0)
            {
                int frame = width * channels, frames = Math.Min(size, d.Length - body) / frame;
                long start = -1;
                for (long f = 0; f <= frames; f++)
                {
                    bool silent = f < frames;
                    for (int c = 0; silent && c < channels; c++)
                    {
                        int at = body + (int)f * frame + c * width;
                        double v = format == 3 && width == 4 ? BitConverter.ToSingle(d, at) : width == 1 ? (d[at] - 128) / 128.0 : BitConverter.ToInt16(d, at + width - 2) / 32768.0;
                        silent = Math.Abs(v) < 0.01;
                    }
                    if (silent && start < 0) start = f;
                    else if (!silent && start >= 0)
                    {
                        if (f - start >= rate / 2) runs.Add(new { start = start * 1000 / rate, end = f * 1000 / rate });
                        start = -1;
                    }
                }
                break;
            }
            p = body + size + (size & 1);
        }
        return runs;
    }

    private static IResult Subtitles(HttpContext ctx, Account a, Dictionary<string, string> q)
    {
        var pc = q.Arg("pickcode");
        if (FindNode(a, pc) is not { } n) return Api.Fail(50028, "文件不存在");
        var list = Siblings(a, n).Where(s => SubtitleExt.Contains(Ext(s.Name))).Select(s => new
        {
            sid = s.Id.ToString(CultureInfo.InvariantCulture), language = "", title = s.Name,
            url = Cdn(ctx, s, s.PickCode + "." + Ext(s.Name)), type = Ext(s.Name), from = 1, sha1 = s.Sha1,
        }).ToList();
        var auto = a.SubtitleChoice.TryGetValue(pc, out var sid) ? list.FirstOrDefault(s => (s.sha1.Length > 0 ? s.sha1 + "___" + s.type : s.sid) == sid) : null;
        return Api.Ok(new { autoload = auto, list });
    }

    private static IResult MediaList(HttpContext ctx, Account a, Dictionary<string, string> q)
    {
        if (FindNode(a, q.Arg("pick_code")) is not { } n) return Api.Fail(50028, "文件不存在");
        var items = Siblings(a, n).Append(n).Where(s => VideoExt.Contains(Ext(s.Name))).OrderBy(s => s.Name, StringComparer.Ordinal).ToList();
        int offset = int.TryParse(q.Arg("offset"), out var o) ? o : 0, limit = int.TryParse(q.Arg("limit"), out var l) ? l : 500;
        return Results.Json(new
        {
            state = true, errno = 0, error = "", count = items.Count, offset, cid = n.ParentId.ToString(CultureInfo.InvariantCulture),
            data = items.Skip(offset).Take(limit).Select(s => new
            {
                file_id = s.Id.ToString(CultureInfo.InvariantCulture), file_name = s.Name, pick_code = s.PickCode,
                file_size = s.Data?.Length ?? 0, play_duration = Duration(s),
                current_play_time = a.PlayHistory.GetValueOrDefault((s.PickCode, 1)), is_played_end = 0, url = "",
                video_definition = 2, last_play_time = 0,
            }),
        });
    }
}
