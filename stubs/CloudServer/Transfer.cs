// Stands in for the download and upload side of the service: the encrypted download-address call
// (/files/download), the intermediate address that answers 302, a CDN host serving the stored bytes
// with ranges (403 once a link's time "t" has passed), folder listings for folder downloads, and the
// upload host (info, encrypted init with instant upload by SHA-1, temporary credentials) plus an
// object-storage bucket taking single and multipart uploads whose completion stores the file.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.WebUtilities;

namespace CloudServer;

public static class Transfer
{
    private const string Bucket = "tlvbucket";
    private static readonly byte[] LinkSecret = RandomNumberGenerator.GetBytes(16);
    private static readonly Dictionary<long, string> UserKeys = [];
    private static readonly Dictionary<string, PendingUpload> Pending = [];
    private static readonly Dictionary<string, SortedDictionary<int, byte[]>> Parts = [];
    private static readonly Dictionary<string, (long UserId, string Secret)> Credentials = [];
    public static readonly TimeSpan LinkTtl = TimeSpan.FromHours(1);
    /// <summary>Links whose time is at or before this count as expired (set through /_admin/transfer/expire-links).</summary>
    private static long _expiredUpTo;

    private sealed record PendingUpload(long UserId, long Cid, string Name, string Sha1, long Size);

    public static void Map(WebApplication app)
    {
        app.MapPost("/webapi/files/download", (Func<HttpContext, Task<IResult>>)Download);
        app.MapGet("/webapi/files/intermediate", (HttpContext ctx) => { lock (State.Gate) return Intermediate(ctx); });
        app.MapGet("/cdnstub/{pc}/{name}", (HttpContext ctx, string pc) => { lock (State.Gate) return Cdn(ctx, pc); });
        app.MapGet("/webapi/files/downfolders", (HttpContext ctx) => { lock (State.Gate) return DownFolders(ctx); });
        app.MapGet("/webapi/files/downfiles", (HttpContext ctx) => { lock (State.Gate) return DownFiles(ctx); });
        app.MapGet("/uplb/upload/info", (HttpContext ctx) => { lock (State.Gate) return Info(ctx); });
        app.MapPost("/uplb/upload/init", (Func<HttpContext, Task<IResult>>)Init);
        app.MapGet("/uplb/upload/token", (HttpContext ctx) => { lock (State.Gate) return Token(ctx); });
        app.MapMethods($"/{Bucket}/{{**key}}", ["PUT", "POST"], Oss);
        app.MapPost("/_admin/transfer/expire-links", () =>
        {
            lock (State.Gate) _expiredUpTo = (State.Now + LinkTtl).ToUnixTimeSeconds();
            return Results.Ok();
        });
    }

    // ------------------------------------------------------------------ download

    private static async Task<IResult> Download(HttpContext ctx)
    {
        var raw = await ReadBody(ctx);
        var wrapped = Crypto.Ec115Decode(raw);
        var form = QueryHelpers.ParseQuery(Encoding.UTF8.GetString(wrapped ?? raw));
        lock (State.Gate)
        {
            if (State.User(ctx, out var error) is not { } user) return error;
            var (request, key1) = Crypto.M115Open(form["data"].ToString());
            var codes = JsonDocument.Parse(request).RootElement.GetProperty("pickcode").GetString()!.Split(',');
            var domain = State.Domain(ctx);
            var now = State.Now;
            object Entry(Node n, bool intermediate) => new
            {
                state = true,
                file_name = n.Name,
                file_size = n.Data!.Length,
                sha1 = n.Sha1,
                file_url = intermediate
                    ? $"https://webapi.{domain}/files/intermediate?pc={n.PickCode}&t={(now + TimeSpan.FromMinutes(10)).ToUnixTimeSeconds()}"
                    : CdnUrl(domain, n, now),
            };
            object inner;
            if (codes.Length == 1)
            {
                if (FindFile(user, codes[0]) is not { } n) inner = new { state = false, msg = "文件不存在", msg_code = 70004 };
                else inner = Entry(n, false);
            }
            else
            {
                inner = new
                {
                    state = true,
                    data = codes.ToDictionary(c => c, c => FindFile(user, c) is { } n
                        ? Entry(n, true) : new { state = false, msg = "文件不存在", msg_code = 70004 }),
                };
            }
            var data = Crypto.M115Encode(JsonSerializer.SerializeToUtf8Bytes(inner), key1);
            var outer = JsonSerializer.SerializeToUtf8Bytes(new { state = true, data, msg = "", msg_code = 0 });
            ctx.Response.Headers.Append("Set-Cookie", $"{State.RandomHex(16)}={State.RandomHex(8)}; path=/");
            return Results.Bytes(wrapped is null ? outer : Crypto.Ec115Encode(outer), "application/json");
        }
    }

    private static Node? FindFile(Account user, string pickCode) =>
        user.Nodes.FirstOrDefault(n => !n.Deleted && !n.IsDir && n.PickCode == pickCode && n.Data is not null);

    private static string LinkSig(string pc, long t) =>
        Convert.ToHexStringLower(HMACSHA1.HashData(LinkSecret, Encoding.UTF8.GetBytes($"{pc}:{t}")));

    internal static string CdnUrl(string domain, Node n, DateTimeOffset now)
    {
        var t = Math.Max((now + LinkTtl).ToUnixTimeSeconds(), _expiredUpTo + 1);
        return $"https://cdnstub.{domain}/{n.PickCode}/{Uri.EscapeDataString(n.Name)}?t={t}&s={LinkSig(n.PickCode, t)}";
    }

    private static IResult Intermediate(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        if (!long.TryParse(q["t"], out var t) || t < State.Now.ToUnixTimeSeconds())
            return Results.Json(new { state = false, msg = "下载地址已过期", msg_code = 990002 });
        if (State.User(ctx, out var error) is not { } user) return error;
        if (FindFile(user, q["pc"].ToString()) is not { } n) return Results.Json(new { state = false, msg = "文件不存在", msg_code = 70004 });
        ctx.Response.Headers.Append("Set-Cookie", $"{State.RandomHex(16)}={State.RandomHex(8)}; path=/");
        return Results.Redirect(CdnUrl(State.Domain(ctx), n, State.Now));
    }

    private static IResult Cdn(HttpContext ctx, string pc)
    {
        var q = ctx.Request.Query;
        if (!long.TryParse(q["t"], out var t) || q["s"] != LinkSig(pc, t) || t < State.Now.ToUnixTimeSeconds() || t <= _expiredUpTo)
            return Results.StatusCode(403);
        var node = State.Accounts.SelectMany(a => a.Nodes).FirstOrDefault(n => !n.Deleted && n.PickCode == pc && n.Data is not null);
        return node is null ? Results.NotFound() : Results.Bytes(node.Data!, "application/octet-stream", enableRangeProcessing: true);
    }

    private static IResult DownFolders(HttpContext ctx)
    {
        if (State.User(ctx, out var error) is not { } user) return error;
        if (user.Nodes.FirstOrDefault(n => n.IsDir && !n.Deleted && n.PickCode == ctx.Request.Query["pickcode"]) is not { } root)
            return Results.Json(new { state = false, error = "目录不存在", errno = 70004 });
        var list = Below(user, root.Id).Where(n => n.IsDir).Select(n => new { fid = n.Id, fn = n.Name, pid = n.ParentId });
        return Results.Json(new { state = true, data = new { root = new { fid = root.Id, fn = root.Name }, list, has_next_page = false } });
    }

    private static IResult DownFiles(HttpContext ctx)
    {
        if (State.User(ctx, out var error) is not { } user) return error;
        var q = ctx.Request.Query;
        if (user.Nodes.FirstOrDefault(n => n.IsDir && !n.Deleted && n.PickCode == q["pickcode"]) is not { } root)
            return Results.Json(new { state = false, error = "目录不存在", errno = 70004 });
        var page = int.TryParse(q["page"], out var p) ? Math.Max(1, p) : 1;
        var per = int.TryParse(q["per_page"], out var pp) ? Math.Max(1, pp) : 5000;
        var files = Below(user, root.Id).Where(n => !n.IsDir).ToList();
        var list = files.Skip((page - 1) * per).Take(per)
            .Select(n => new { fid = n.Id, pid = n.ParentId, pc = n.PickCode, fs = n.Data?.Length ?? 0, sha1 = n.Sha1, fn = n.Name });
        return Results.Json(new { state = true, data = new { list, has_next_page = page * per < files.Count } });
    }

    private static IEnumerable<Node> Below(Account user, long id)
    {
        foreach (var child in user.Nodes.Where(n => !n.Deleted && n.ParentId == id && n.Id != id))
        {
            yield return child;
            if (child.IsDir) foreach (var n in Below(user, child.Id)) yield return n;
        }
    }

    // ------------------------------------------------------------------ upload

    private static IResult Info(HttpContext ctx)
    {
        if (State.User(ctx, out var error) is not { } user) return error;
        return Api.Ok(new { user_id = user.UserId, user_key = UserKey(user.UserId) });
    }

    private static string UserKey(long userId) =>
        UserKeys.TryGetValue(userId, out var key) ? key : UserKeys[userId] = State.RandomHex(16);

    private static async Task<IResult> Init(HttpContext ctx)
    {
        var raw = await ReadBody(ctx);
        lock (State.Gate)
        {
            if (State.User(ctx, out var error) is not { } user) return error;
            if (Crypto.Ec115Decode(raw) is not { } plain || !Crypto.Ec115TokenMatches(ctx.Request.Query["k_ec"].ToString(), raw, user.UserId))
                return Api.Fail(10001, "请求无法解密");
            var f = QueryHelpers.ParseQuery(Encoding.UTF8.GetString(plain)).ToDictionary(p => p.Key, p => p.Value.ToString());
            var size = long.Parse(f["filesize"]);
            var sha1 = f["fileid"].ToUpperInvariant();
            if (f["token"] != Crypto.UploadToken(user.UserId, long.Parse(f["t"]), size, f["fileid"], f["preid"], f["appversion"]))
                return Api.Fail(10002, "上传令牌无效");
            var inner = State.Sha1Hex($"{user.UserId}{f["fileid"]}{f["target"]}{f["appid"]}");
            if (f["sig"] != State.Sha1Hex(UserKey(user.UserId) + inner).ToUpperInvariant())
                return Api.Fail(10003, "签名无效");
            // -11 is the service's hidden folder for rename CSVs: its files stay out of the tree.
            if (!long.TryParse(f["target"].Replace("U_1_", ""), out var cid) || cid is not (0 or -11) && !user.Nodes.Any(n => n.Id == cid && n.IsDir && !n.Deleted))
                return Api.Fail(20001, "目标文件夹不存在");
            // An upload path ("a/b") is made (or found) under the target; the file goes into its last folder.
            long? rootCid = null;
            foreach (var segment in f.GetValueOrDefault("upload_path", "").Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                var parent = cid;
                cid = (user.Nodes.FirstOrDefault(n => n.IsDir && !n.Deleted && n.ParentId == parent && n.Name == segment)
                       ?? Files.NewNode(user, parent, segment, true)).Id;
                rootCid ??= cid;
            }
            object reply;
            if (user.Nodes.FirstOrDefault(n => !n.Deleted && !n.IsDir && n.Data?.Length == size && n.Sha1 == sha1) is { } same)
            {
                var copy = AddFile(user, cid, f["filename"], same.Data!);
                reply = new { status = "instant", file_id = copy.Id.ToString(), pick_code = copy.PickCode, root_cid = rootCid?.ToString() };
            }
            else
            {
                var objectKey = $"{user.UserId}/{State.RandomHex(12)}";
                Pending[objectKey] = new PendingUpload(user.UserId, cid, f["filename"], sha1, size);
                reply = new
                {
                    status = "upload", bucket = Bucket, @object = objectKey, pick_code = "", root_cid = rootCid?.ToString(),
                    callback = JsonSerializer.Serialize(new { callbackUrl = $"https://uplb.{State.Domain(ctx)}/upload/done", callbackBody = "object=${object}&sha1=${x:sha1}" }),
                    callback_var = JsonSerializer.Serialize(new Dictionary<string, string> { ["x:sha1"] = sha1, ["x:user"] = user.UserId.ToString() }),
                };
            }
            return Results.Bytes(Crypto.Ec115Encode(JsonSerializer.SerializeToUtf8Bytes(new { state = true, code = 0, message = "", data = reply })), "application/json");
        }
    }

    private static IResult Token(HttpContext ctx)
    {
        if (State.User(ctx, out var error) is not { } user) return error;
        var id = "STS." + State.RandomHex(8);
        var secret = State.RandomHex(16);
        // Only the key id and the secret are kept. The security token and the expiration in the
        // reply are never checked later, so these credentials keep working for as long as the
        // process runs. OSS, by contrast, rejects temporary credentials that have expired or that
        // arrive without their x-oss-security-token header.
        Credentials[id] = (user.UserId, secret);
        return Results.Json(new Dictionary<string, string>
        {
            ["AccessKeyId"] = id, ["AccessKeySecret"] = secret, ["SecurityToken"] = State.RandomHex(24),
            ["Expiration"] = (State.Now + TimeSpan.FromHours(1)).ToString("yyyy-MM-ddTHH:mm:ssZ"), ["endpoint"] = "oss." + State.Domain(ctx),
        });
    }

    private static async Task<IResult> Oss(HttpContext ctx, string key)
    {
        var body = await ReadBody(ctx);
        var q = ctx.Request.Query;
        lock (State.Gate)
        {
            // OSS-style header signature: HMAC-SHA1 of method, date and /bucket/object with the secret.
            var auth = ctx.Request.Headers.Authorization.ToString();
            var colon = auth.StartsWith("OSS ") ? auth.IndexOf(':') : -1;
            if (colon < 4 || !Credentials.TryGetValue(auth[4..colon], out var cred)) return Results.StatusCode(403);
            // The OSS V1 signature's string to sign also holds Content-MD5, Content-Type, the
            // x-oss- headers and subresources such as uploads, partNumber and uploadId. This one
            // covers only the method, the Date header and /bucket/key, so a signature computed the
            // OSS way does not match and gets 403.
            var toSign = $"{ctx.Request.Method}\n{ctx.Request.Headers.Date}\n/{Bucket}/{key}";
            if (auth[(colon + 1)..] != Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(cred.Secret), Encoding.UTF8.GetBytes(toSign))))
                return Results.StatusCode(403);
            // OSS accepts any object key, but here only keys that init handed out to the same user
            // are writable. Any other key gets 404.
            if (!Pending.TryGetValue(key, out var pending) || pending.UserId != cred.UserId) return Results.NotFound();
            if (ctx.Request.Method == "POST" && q.ContainsKey("uploads"))
            {
                var uploadId = State.RandomHex(12);
                Parts[uploadId] = [];
                // The InitiateMultipartUploadResult from OSS also carries Bucket and Key, while
                // this one holds only UploadId.
                return Results.Text(new XElement("InitiateMultipartUploadResult", new XElement("UploadId", uploadId)).ToString(), "application/xml");
            }
            if (ctx.Request.Method == "PUT" && int.TryParse(q["partNumber"], out var number))
            {
                if (!Parts.TryGetValue(q["uploadId"].ToString(), out var parts)) return Results.NotFound();
                parts[number] = body;
                ctx.Response.Headers.ETag = $"\"{Convert.ToHexString(MD5.HashData(body))}\"";
                return Results.Ok();
            }
            byte[] data;
            if (ctx.Request.Method == "POST" && q["uploadId"].ToString() is { Length: > 0 } completeId)
            {
                if (!Parts.Remove(completeId, out var parts)) return Results.NotFound();
                var listed = XDocument.Parse(Encoding.UTF8.GetString(body)).Descendants("PartNumber").Select(e => int.Parse(e.Value)).ToList();
                // Only the part numbers in the complete request are compared with the stored
                // parts, which the SortedDictionary keeps in ascending order. The ETags that OSS
                // checks are ignored, and a list that leaves out any uploaded part gets 400.
                if (!listed.SequenceEqual(parts.Keys)) return Results.BadRequest();
                data = parts.Values.SelectMany(p => p).ToArray();
            }
            else data = body;
            // OSS itself checks no SHA-1. This check and the storing below stand in for the upload
            // callback: the callbackUrl given by init is never called. The envelope is returned
            // directly as the reply body, where OSS would pass on the callback server's reply.
            if (data.Length != pending.Size || Convert.ToHexString(SHA1.HashData(data)) != pending.Sha1)
                return Api.Fail(20002, "上传内容与声明不符");
            Pending.Remove(key);
            var user = State.Accounts.First(a => a.UserId == pending.UserId);
            var node = AddFile(user, pending.Cid, pending.Name, data);
            return Api.Ok(new { pick_code = node.PickCode, file_id = node.Id.ToString(), file_name = node.Name });
        }
    }

    private static Node AddFile(Account user, long cid, string name, byte[] data)
    {
        var node = Files.NewNode(user, cid, name, false);
        node.Data = data;
        RecentOps.Record(user, "upload", node);
        return node;
    }

    private static async Task<byte[]> ReadBody(HttpContext ctx)
    {
        using var memory = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(memory);
        return memory.ToArray();
    }
}
