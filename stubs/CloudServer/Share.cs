// Stands in for the web API's sharing part: share links (/share/*: create, list, update, cancel,
// reactivate, renew, skip-login download, receive with a receive code), family-share spaces
// (/usershare/*: a shared folder of its creator's tree, members by invite, file list, add folder,
// copy out, copy in from the caller's drive, delete, activity) and the message host's contacts
// (friends = the other accounts) and messages. Everything works on the accounts' folder trees in
// State. /_admin/node puts a file or folder into an account's tree (test set-up) and lists the tree.
using System.Text;

namespace CloudServer;

public sealed class ShareLink
{
    public required string Code { get; init; }
    public required long OwnerId { get; init; }
    public required List<long> FileIds { get; init; }
    public string ReceiveCode { get; set; } = "";
    public DateTimeOffset Created { get; init; }
    public int Days { get; set; } = 15;
    public DateTimeOffset? Expire => Days < 0 ? null : Created.AddDays(Days);
    public int StateCode { get; set; } = 1;
    public bool Deleted { get; set; }
    public bool AutoRenewal { get; set; }
    public int SkipLogin { get; set; }
    public long FlowLimit { get; set; }
    public int ReceiveUserLimit { get; set; }
    public HashSet<long> Receivers { get; } = [];
    public List<string> AccessUserIds { get; set; } = [];
}

public sealed class FamilySpace
{
    public required string Id { get; init; }
    public required long OwnerId { get; init; }
    public required long FolderId { get; init; }
    public DateTimeOffset Created { get; init; }
    public string InviteCode { get; set; } = "";
    /// <summary>Member user id → (privileges csv, joined, notice on).</summary>
    public Dictionary<long, (string Privi, DateTimeOffset Joined, bool Notice)> Members { get; } = [];
    public List<(string Id, long UserId, string Detail, DateTimeOffset Time)> Actions { get; } = [];
}

public sealed partial class Account
{
    [System.Text.Json.Serialization.JsonIgnore] public bool ShareProtocolAgreed { get; set; }
    [System.Text.Json.Serialization.JsonIgnore] public List<(long To, string Message, DateTimeOffset Time)> MessagesSent { get; } = [];
    /// <summary>What the account saved from others' share links (record id, the saved copy, when), for the receive list.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public List<(long Id, long NodeId, DateTimeOffset Time)> Received { get; } = [];
}

public static partial class State
{
    public static readonly List<ShareLink> ShareLinks = [];
    public static readonly List<FamilySpace> FamilySpaces = [];
}

public static class Share
{
    private const string AllPrivileges = "1,2,4,8";

    public static void Map(WebApplication app)
    {
        void Route(string method, string path, Func<HttpContext, Account, Dictionary<string, string>, IResult> handler) =>
            app.MapMethods(path, [method], async (HttpContext ctx) =>
            {
                var args = await Api.Args(ctx);
                lock (State.Gate) return State.User(ctx, out var error) is { } a ? handler(ctx, a, args) : error;
            });

        Route("GET", "/webapi/user/allow_protocol", (_, a, _) => a.ShareProtocolAgreed
            ? Api.Ok(new { is_allow = 1 })
            : Api.Fail(0, "", new { is_allow = 0, data = new { title = "分享服务协议", content = "分享内容须遵守法律法规。" } }));
        Route("POST", "/webapi/user/allow_protocol", (_, a, _) => { a.ShareProtocolAgreed = true; return Api.Ok(); });
        Route("POST", "/webapi/share/send", Send);
        Route("GET", "/webapi/share/slist", List);
        Route("POST", "/webapi/share/updateshare", Update);
        Route("POST", "/webapi/share/activeshare", (_, a, args) => Each(a, args, l => l.StateCode = 1) ?? Api.Ok());
        Route("POST", "/webapi/share/reshare", (_, a, args) => Each(a, args, l =>
        {
            (l.StateCode, l.Days) = (1, l.Days + (int)(State.Now - l.Created).TotalDays);
            if (args.ContainsKey("auto_renewal")) l.AutoRenewal = args.Arg("auto_renewal") == "1";
            if (args.ContainsKey("renewal_skip_login")) l.SkipLogin = args.Arg("renewal_skip_login") == "1" ? 1 : 0;
        }) ?? Api.Ok());
        Route("POST", "/webapi/share/skip_login_down", (_, a, args) =>
        {
            var r = Each(a, args, l => l.SkipLogin = args.Arg("skip_login") == "1" ? 1 : 0);
            return r ?? Api.Ok(new { skip_state = args.Arg("skip_login") == "1" ? 1 : 0, skip_quota = SkipQuota(a) });
        });
        Route("GET", "/webapi/user/notlogin_dl_quota", (_, a, _) => Api.Ok(SkipQuota(a)));
        Route("GET", "/webapi/share/shareinfo", (_, a, args) => Find(a, args.Arg("share_code")) is { } l
            ? Api.Ok(new
            {
                skip_login_state = l.SkipLogin, skip_login_down_flow = 0, skip_login_down_flow_limit = FlowText(l.FlowLimit),
                receive_count = l.Receivers.Count, receive_user_nums = l.Receivers.Count, share_duration = l.Days, share_duration_options = Durations,
            })
            : Api.Fail(4100008, "分享不存在"));
        Route("GET", "/webapi/share/access_user_list", (_, a, args) => Find(a, args.Arg("share_code")) is { } l
            ? Api.Ok(new { list = l.AccessUserIds.Select(id => State.FindAccount(id)).OfType<Account>().Select(u => new { user_id = u.UserId.ToString(), user_name = u.UserName, face_l = "", face_m = "", face_s = "" }) })
            : Api.Fail(4100008, "分享不存在"));
        Route("GET", "/webapi/share/skip_login_down_details", (_, _, _) => Api.Ok(new { total = 0, total_size = "0B", total_pages = 1, list = Array.Empty<object>() }));
        Route("GET", "/webapi/share/judge", (_, _, args) =>
        {
            var (link, right) = Judge(args);
            return Api.Ok(new { right_share_code = link is null ? 0 : 1, has_receive_code = link?.ReceiveCode.Length > 0 ? 1 : 0, right_receive_code = right ? 1 : 0 });
        });
        Route("GET", "/webapi/share/snap", Snap);
        Route("POST", "/webapi/share/receive", Receive);

        Route("GET", "/webapi/usershare/list", FamilyList);
        Route("GET", "/webapi/usershare/shareinfo", (_, a, args) => Space(a, args, out var err, byFile: true) is { } s
            ? Api.Ok(new
            {
                share_id = s.Id, share_uid = s.OwnerId.ToString(), share_fid = s.FolderId.ToString(), share_ctime = s.Created.ToUnixTimeSeconds(),
                file_name = Owner(s).Nodes.First(n => n.Id == s.FolderId).Name, file_count = Below(Owner(s), s.FolderId).Count(n => !n.IsDir), share_count_limit = 10,
            })
            : err);
        Route("POST", "/webapi/usershare/share", SetFamilyShare);
        Route("POST", "/webapi/usershare/add_folder", AddFolder);
        Route("GET", "/webapi/usershare/member", Members);
        Route("POST", "/webapi/usershare/member", MemberAction);
        Route("POST", "/webapi/usershare/invite", (ctx, a, args) =>
        {
            if (Space(a, args, out var err) is not { } s) return err;
            if (s.InviteCode.Length == 0) s.InviteCode = State.RandomHex(5);
            return Api.Ok(new { invite_url = $"https://{State.Domain(ctx)}/usershare/invite?code={s.InviteCode}", invite_code = s.InviteCode });
        });
        Route("GET", "/webapi/usershare/invite", (_, a, args) => State.FamilySpaces.FirstOrDefault(s => s.InviteCode.Length > 0 && s.InviteCode == args.Arg("invite_code")) is { } s
            ? Api.Ok(new
            {
                share_id = s.Id, invite_code = s.InviteCode, user_is_joined = s.Members.ContainsKey(a.UserId) ? 1 : 0, user_name = Owner(s).UserName, face = "",
                file_name = Owner(s).Nodes.First(n => n.Id == s.FolderId).Name, wechat_link = "",
            })
            : Api.Fail(4500030, "邀请码无效"));
        Route("POST", "/webapi/usershare/invite/send", (_, a, args) =>
        {
            var s = State.FamilySpaces.FirstOrDefault(x => x.InviteCode == args.Arg("invite_code") && x.Members.ContainsKey(a.UserId));
            if (s is null) return Api.Fail(4500030, "邀请码无效");
            var uids = args.Arg("receiver_uids").Split(',', StringSplitOptions.RemoveEmptyEntries);
            var failed = uids.Where(u => State.FindAccount(u) is null).ToList();
            foreach (var u in uids.Except(failed)) a.MessagesSent.Add((long.Parse(u), $"invite {s.InviteCode}", State.Now));
            return Api.Ok(new { sent_count = uids.Length - failed.Count, failed_uids = failed });
        });
        Route("POST", "/webapi/usershare/download", (ctx, a, args) => Space(a, args, out var err) is not { } s ? err
            : Below(Owner(s), s.FolderId).FirstOrDefault(n => !n.IsDir && n.Data is not null && n.PickCode == args.Arg("pick_code")) is { } n
                ? Api.Ok(new { url = Transfer.CdnUrl(State.Domain(ctx), n, State.Now), sha1 = n.Sha1 })
                : Api.Fail(70004, "文件不存在"));
        Route("GET", "/webapi/usershare/lastjoin", (_, a, _) => State.FamilySpaces.Where(s => s.Members.ContainsKey(a.UserId) && s.OwnerId != a.UserId)
            .OrderByDescending(s => s.Members[a.UserId].Joined).FirstOrDefault() is { } s
            ? Api.Ok(new { invite_url = "", invite_code = s.InviteCode })
            : Api.Ok(new { invite_url = "", invite_code = "" }));
        Route("GET", "/webapi/usershare/action", (_, a, args) =>
        {
            if (Space(a, args, out var err) is not { } s) return err;
            var rows = s.Actions.AsEnumerable().Reverse().ToList();
            return Api.Ok(new
            {
                count = rows.Count,
                list = Page(rows, args).Select(x => new { id = x.Id, user_id = x.UserId.ToString(), action_detail = x.Detail, create_time = x.Time.ToUnixTimeSeconds(), user_name = UserName(x.UserId), face = "" }),
            });
        });
        Route("GET", "/webapi/usershare/filelist", FileList);
        Route("POST", "/webapi/usershare/copy", CopyOut);
        Route("POST", "/webapi/usershare/delete", (_, a, args) =>
        {
            if (Space(a, args, out var err) is not { } s) return err;
            var owner = Owner(s);
            foreach (var id in Ids(args.Arg("file_ids")))
                foreach (var n in owner.Nodes.Where(n => n.Id == id && IsBelow(owner, s.FolderId, n.Id)).SelectMany(n => Below(owner, n.Id).Prepend(n)).ToList())
                    n.Deleted = true;
            s.Actions.Add((State.RandomHex(4), a.UserId, "删除了文件", State.Now));
            return Api.Ok();
        });
        Route("POST", "/webapi/usershare/order", (_, a, args) => Space(a, args, out var err) is null ? err : Api.Ok());

        // message host (contacts): every other account is a friend in the default group.
        Route("GET", "/pmsg/api/1.0/{type}/{ver}/friend/list", (_, a, args) =>
        {
            var friends = State.Accounts.Where(u => u.UserId != a.UserId).ToList();
            return Api.Ok(new { cnt = friends.Count, list = friends.Select(u => new { fid = u.UserId.ToString(), gid = "0", note_name = "", friend_name = u.UserName, face_m = "", face_s = "", is_vip = u.VipMark != 0 ? 1 : 0 }) });
        });
        Route("GET", "/pmsg/api/1.0/{type}/{ver}/friend/group", (_, a, _) =>
            Api.Ok(new { list = new[] { new { id = "0", group_name = "我的好友", cnt = State.Accounts.Count - 1, is_system = true } } }));
        Route("GET", "/pmsg/api/1.0/{type}/{ver}/contact/group_members_v2", (_, a, _) =>
            Api.Ok(new { list = a.MessagesSent.Select(m => m.To).Distinct().Select(id => State.FindAccount(id.ToString())).OfType<Account>().Select(u => new { c_id = u.UserId.ToString(), c_n = u.UserName, face_l = "", is_vip = u.VipMark != 0 ? 1 : 0 }) }));
        Route("POST", "/pmsg/api/1.0/{type}/{ver}/message/send", (_, a, args) =>
        {
            if (State.FindAccount(args.Arg("contact_id")) is not { } to || to.UserId == a.UserId) return Api.Fail(50001, "联系人不存在");
            a.MessagesSent.Add((to.UserId, args.Arg("message"), State.Now));
            return Api.Ok();
        });

        app.MapPost("/_admin/node", (long user_id, long? parent, string name, string? text, bool? dir) =>
        {
            lock (State.Gate)
            {
                if (State.Accounts.FirstOrDefault(a => a.UserId == user_id) is not { } a) return Results.NotFound();
                var n = NewNode(a, parent ?? 0, name, dir == true ? null : Encoding.UTF8.GetBytes(text ?? ""));
                return Results.Json(new { id = n.Id, pick_code = n.PickCode, sha1 = n.Sha1 });
            }
        });
        app.MapGet("/_admin/node", (long user_id) =>
        {
            lock (State.Gate)
                return State.Accounts.FirstOrDefault(a => a.UserId == user_id) is { } a
                    ? Results.Json(a.Nodes.Where(n => !n.Deleted).Select(n => new { id = n.Id, parent = n.ParentId, name = n.Name, dir = n.IsDir, size = n.Data?.Length ?? 0, sha1 = n.Sha1 }))
                    : Results.NotFound();
        });
    }

    // MARK: - tree helpers (also used by Cloud.cs)

    public static Node NewNode(Account a, long parentId, string name, byte[]? data)
    {
        var n = new Node
        {
            Id = State.NextId(), ParentId = parentId, Name = name, IsDir = data is null, Data = data,
            PickCode = "pc" + State.RandomHex(8), Created = State.Now, Modified = State.Now,
        };
        a.Nodes.Add(n);
        return n;
    }

    public static IEnumerable<Node> Below(Account a, long id) =>
        a.Nodes.Where(n => n.ParentId == id && !n.Deleted).SelectMany(n => Below(a, n.Id).Prepend(n));

    private static bool IsBelow(Account a, long root, long id) => Below(a, root).Any(n => n.Id == id);

    /// <summary>Copies the node (with its subtree) into another account's folder; returns the copy.</summary>
    public static Node CopyTree(Account from, Node n, Account to, long parentId)
    {
        var copy = NewNode(to, parentId, n.Name, n.IsDir ? null : n.Data);
        foreach (var child in from.Nodes.Where(c => c.ParentId == n.Id && !c.Deleted).ToList()) CopyTree(from, child, to, copy.Id);
        return copy;
    }

    private static IEnumerable<long> Ids(string csv) =>
        csv.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => long.TryParse(s, out var v) ? v : -1);

    private static IEnumerable<T> Page<T>(IEnumerable<T> rows, Dictionary<string, string> args) =>
        rows.Skip(int.TryParse(args.Arg("offset"), out var o) ? o : 0).Take(int.TryParse(args.Arg("limit"), out var l) && l > 0 ? l : 100);

    private static string UserName(long id) => State.Accounts.FirstOrDefault(a => a.UserId == id)?.UserName ?? "";

    private static object FileRow(Node n, Account owner) => new
    {
        fid = n.IsDir ? null : n.Id.ToString(), cid = n.IsDir ? n.Id.ToString() : null, n = n.Name,
        s = n.Data?.Length ?? 0, fc = n.IsDir ? 0 : 1, pc = n.PickCode, te = n.Modified.ToUnixTimeSeconds(),
        ico = n.IsDir ? "" : Path.GetExtension(n.Name).TrimStart('.'), sha = n.Sha1, iv = 0, play_long = 0, u = "",
        funame = owner.UserName, fuuid = owner.UserId.ToString(), fvs = 0,
    };

    // MARK: - share links

    private static readonly Dictionary<string, string> Durations = new() { ["1"] = "1天", ["7"] = "7天", ["15"] = "15天", ["-1"] = "长期" };

    private static ShareLink? Find(Account a, string code) =>
        State.ShareLinks.FirstOrDefault(l => l.Code == code && l.OwnerId == a.UserId && !l.Deleted);

    /// <summary>7 is an expired link (the one the list offers to renew).</summary>
    private static int StateOf(ShareLink l) => l.StateCode == 1 && l.Expire < State.Now ? 7 : l.StateCode;

    /// <summary>A flow limit as shareinfo shows it ("2 GB"); "" for none.</summary>
    private static string FlowText(long bytes)
    {
        var (value, unit) = (bytes / 1024.0, 0);
        for (; value >= 1024 && unit < 3; unit++) value /= 1024;
        return bytes <= 0 ? "" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{value:0.##} {new[] { "KB", "MB", "GB", "TB" }[unit]}");
    }

    /// <summary>Applies change to every link of share_code (csv); null when done, else the error.</summary>
    private static IResult? Each(Account a, Dictionary<string, string> args, Action<ShareLink> change)
    {
        var links = args.Arg("share_code").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(c => Find(a, c)).ToList();
        if (links.Count == 0 || links.Any(l => l is null)) return Api.Fail(4100008, "分享不存在");
        links.ForEach(l => change(l!));
        return null;
    }

    private static object SkipQuota(Account a) => new { total = 10L << 30, surplus = 10L << 30 };

    private static List<Node> Roots(Account owner, ShareLink l) => l.FileIds.Select(id => owner.Nodes.FirstOrDefault(n => n.Id == id && !n.Deleted)).OfType<Node>().ToList();

    private static long Size(Account owner, IEnumerable<Node> roots) =>
        roots.SelectMany(n => Below(owner, n.Id).Prepend(n)).Sum(n => (long)(n.Data?.Length ?? 0));

    private static IResult Send(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var ids = Ids(args.Arg("file_ids")).ToList();
        var nodes = ids.Select(id => a.Nodes.FirstOrDefault(n => n.Id == id && !n.Deleted)).ToList();
        if (ids.Count == 0 || nodes.Any(n => n is null)) return Api.Fail(4100005, "请选择要分享的文件");
        if (State.ShareLinks.Count(l => l.OwnerId == a.UserId && !l.Deleted && StateOf(l) == 1) >= 100) return Api.Fail(4100019, "分享数量已达上限");
        var link = new ShareLink { Code = "sw" + State.RandomHex(5), OwnerId = a.UserId, FileIds = ids, Created = State.Now, ReceiveCode = State.RandomHex(2) };
        State.ShareLinks.Add(link);
        var first = nodes[0]!;
        return Api.Ok(new
        {
            share_code = link.Code, share_url = $"https://{State.Domain(ctx)}/s/{link.Code}", receive_code = link.ReceiveCode,
            share_ex_time = link.Expire?.ToUnixTimeSeconds() ?? 0, share_ex_duration = $"{link.Days}天", share_title = first.Name,
            total_size = Size(a, nodes!), file_category = first.IsDir ? 0 : 1, bind_receive_code = 0, share_ex_count = 0, share_duration_options = Durations,
        });
    }

    private static IResult List(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var links = State.ShareLinks.Where(l => l.OwnerId == a.UserId && !l.Deleted && (args.Arg("show_cancel_share") == "1" || StateOf(l) != 4)
            && (args.Arg("share_state") is not { Length: > 0 } st || StateOf(l).ToString() == st)).Reverse().ToList();
        return Results.Json(new
        {
            state = true, error = "", errno = 0, count = links.Count, define_receive_code = 1, bind_receive_code = 0,
            list = Page(links, args).Select(l =>
            {
                var roots = Roots(a, l);
                return new
                {
                    share_code = l.Code, share_title = roots.FirstOrDefault()?.Name ?? "", share_url = $"https://{State.Domain(ctx)}/s/{l.Code}",
                    receive_code = l.ReceiveCode, file_size = Size(a, roots), file_category = roots.FirstOrDefault()?.IsDir == true ? 0 : 1,
                    folder_count = roots.Count(n => n.IsDir), file_count = roots.Count(n => !n.IsDir), create_time = l.Created.ToUnixTimeSeconds(),
                    share_ex_time = l.Expire?.ToUnixTimeSeconds() ?? 0, share_state = StateOf(l),
                    share_state_text = StateOf(l) switch { 1 => "分享中", 7 => "已过期", _ => "已取消" },
                    receive_count = l.Receivers.Count, receive_user_limit = l.ReceiveUserLimit, receive_user_nums = l.Receivers.Count,
                    access_user_nums = l.AccessUserIds.Count, access_user_ids = string.Join(",", l.AccessUserIds), skip_login_state = l.SkipLogin,
                    skip_login_down_flow = 0, skip_login_down_flow_limit = l.FlowLimit, auto_renewal = l.AutoRenewal ? 1 : 0,
                };
            }),
        });
    }

    private static IResult Update(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var codes = new Dictionary<string, object>();
        var r = Each(a, args, l =>
        {
            switch (args.Arg("action"))
            {
                case "cancel": l.StateCode = 4; break;
                case "delete": l.Deleted = true; break;
            }
            if (int.TryParse(args.Arg("share_duration"), out var days)) l.Days = days;
            // is_custom_code=0 asks for a new random code; otherwise receive_code is the code ("" for none).
            if (args.TryGetValue("receive_code", out var code)) l.ReceiveCode = args.Arg("is_custom_code") == "0" ? State.RandomHex(2) : code;
            if (args.ContainsKey("receive_code")) codes[l.Code] = new { receive_code = l.ReceiveCode };
            if (int.TryParse(args.Arg("receive_user_limit"), out var limit)) l.ReceiveUserLimit = limit;
            if (args.ContainsKey("auto_renewal")) l.AutoRenewal = args.Arg("auto_renewal") == "1";
            if (args.ContainsKey("access_user_ids")) l.AccessUserIds = [.. args.Arg("access_user_ids").Split(',', StringSplitOptions.RemoveEmptyEntries)];
            if (args.Arg("reset_receive_user") == "1") l.Receivers.Clear();
            if (long.TryParse(args.Arg("skip_login_down_flow_limit"), out var flow)) l.FlowLimit = flow;
        });
        return r ?? Api.Ok(codes.Count == 0 ? null : codes);
    }

    /// <summary>The live link named by share_code (null if none) and whether receive_code matches.</summary>
    private static (ShareLink? Link, bool RightCode) Judge(Dictionary<string, string> args)
    {
        var link = State.ShareLinks.FirstOrDefault(l => l.Code == args.Arg("share_code") && !l.Deleted && StateOf(l) == 1);
        return (link, link is not null && string.Equals(link.ReceiveCode, args.Arg("receive_code"), StringComparison.OrdinalIgnoreCase));
    }

    private static IResult Snap(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var (link, right) = Judge(args);
        if (link is null) return Api.Fail(4100009, "分享已取消或不存在");
        if (!right) return Api.Fail(4100012, "接收码错误");
        var owner = State.Accounts.First(u => u.UserId == link.OwnerId);
        var roots = Roots(owner, link);
        var cid = long.TryParse(args.Arg("cid"), out var c) ? c : 0;
        if (cid != 0 && !roots.Any(r => r.Id == cid || IsBelow(owner, r.Id, cid))) return Api.Fail(4100013, "目录不在分享中");
        var rows = cid == 0 ? roots : owner.Nodes.Where(n => n.ParentId == cid && !n.Deleted).ToList();
        return Api.Ok(new
        {
            userinfo = new { user_id = owner.UserId.ToString(), user_name = owner.UserName, face = "" },
            shareinfo = new
            {
                snap_id = link.Code, share_title = roots.FirstOrDefault()?.Name ?? "", file_size = Size(owner, roots), share_state = StateOf(link),
                has_receive_code = link.ReceiveCode.Length > 0 ? 1 : 0, file_category = 1, expire_time = link.Expire?.ToUnixTimeSeconds() ?? 0,
            },
            count = rows.Count,
            list = Page(rows, args).Select(n => FileRow(n, owner)),
        });
    }

    private static IResult Receive(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var (link, right) = Judge(args);
        if (link is null) return Api.Fail(4100009, "分享已取消或不存在");
        if (!right) return Api.Fail(4100012, "接收码错误");
        if (link.OwnerId == a.UserId) return Api.Fail(4100014, "不能接收自己的分享");
        if (link.ReceiveUserLimit > 0 && link.Receivers.Count >= link.ReceiveUserLimit && !link.Receivers.Contains(a.UserId))
            return Api.Fail(4100015, "接收人数已达上限");
        var owner = State.Accounts.First(u => u.UserId == link.OwnerId);
        var roots = Roots(owner, link);
        var wanted = Ids(args.Arg("file_id")).ToHashSet();
        var picked = wanted.Count == 0 ? roots
            : owner.Nodes.Where(n => wanted.Contains(n.Id) && !n.Deleted && roots.Any(r => r.Id == n.Id || IsBelow(owner, r.Id, n.Id))).ToList();
        if (picked.Count == 0) return Api.Fail(4100016, "请选择要接收的文件");
        var cid = long.TryParse(args.Arg("cid"), out var c) ? c : 0;
        if (cid != 0 && !a.Nodes.Any(n => n.Id == cid && n.IsDir && !n.Deleted)) return Api.Fail(20004, "目标目录不存在");
        var copies = picked.Select(n => CopyTree(owner, n, a, cid)).ToList();
        link.Receivers.Add(a.UserId);
        a.Received.AddRange(copies.Select(n => (State.NextId(), n.Id, State.Now)));
        var all = copies.SelectMany(n => Below(a, n.Id).Prepend(n)).ToList();
        return Api.Ok(new
        {
            pid = cid.ToString(), folder_count = all.Count(n => n.IsDir), file_count = all.Count(n => !n.IsDir),
            title = picked[0].Name, size = all.Sum(n => (long)(n.Data?.Length ?? 0)),
        });
    }

    // MARK: - family share

    private static Account Owner(FamilySpace s) => State.Accounts.First(a => a.UserId == s.OwnerId);

    /// <summary>The space named by share_id (or by file_id) that the account belongs to.</summary>
    private static FamilySpace? Space(Account a, Dictionary<string, string> args, out IResult error, bool byFile = false)
    {
        error = Api.Fail(4500001, "共享不存在或已退出");
        var s = State.FamilySpaces.FirstOrDefault(x => x.Id == args.Arg("share_id")
            || byFile && args.Arg("share_id").Length == 0 && x.OwnerId == a.UserId && x.FolderId.ToString() == args.Arg("file_id"));
        return s is not null && s.Members.ContainsKey(a.UserId) ? s : null;
    }

    private static bool Can(FamilySpace s, Account a, int privilege) =>
        s.OwnerId == a.UserId || s.Members[a.UserId].Privi.Split(',').Contains(privilege.ToString());

    private static IResult FamilyList(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var type = args.Arg("type");
        var rows = State.FamilySpaces.Where(s => s.Members.ContainsKey(a.UserId)
            && (type is "" or "all" || type == "others" == (s.OwnerId != a.UserId))).Reverse().ToList();
        return Api.Ok(new
        {
            count = rows.Count,
            list = Page(rows, args).Select(s =>
            {
                var owner = Owner(s);
                var folder = owner.Nodes.First(n => n.Id == s.FolderId);
                var files = Below(owner, s.FolderId).ToList();
                return new
                {
                    share_id = s.Id, share_uid = owner.UserId.ToString(), share_fid = s.FolderId.ToString(), share_state = folder.Deleted ? 0 : 1,
                    share_user_name = owner.UserName, share_user_avatar = "", join_time = s.Members[a.UserId].Joined.ToUnixTimeSeconds(),
                    file_name = folder.Name, pick_code = folder.PickCode, file_type = "folder", share_type = s.OwnerId == a.UserId ? "mine" : "others",
                    file_count = files.Count(n => !n.IsDir), total_size = files.Sum(n => (long)(n.Data?.Length ?? 0)),
                };
            }),
        });
    }

    private static IResult SetFamilyShare(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var active = a.VipMark != 0 && (a.VipExpire is null || a.VipExpire > State.Now);
        if (!active) return Api.Fail(4100023, "开通会员后可使用共享空间");
        if (a.Nodes.FirstOrDefault(n => n.Id.ToString() == args.Arg("file_id") && n.IsDir && !n.Deleted) is not { } folder)
            return Api.Fail(4500002, "请选择要共享的文件夹");
        if (args.Arg("share_opt") == "2")
        {
            State.FamilySpaces.RemoveAll(s => s.OwnerId == a.UserId && s.FolderId == folder.Id);
            return Api.Ok(new { share_id = "" });
        }
        if (State.FamilySpaces.FirstOrDefault(s => s.FolderId == folder.Id && s.OwnerId == a.UserId) is { } existing)
            return Api.Ok(new { share_id = existing.Id });
        var space = new FamilySpace { Id = State.NextId().ToString(), OwnerId = a.UserId, FolderId = folder.Id, Created = State.Now };
        space.Members[a.UserId] = (AllPrivileges, State.Now, true);
        space.Actions.Add((State.RandomHex(4), a.UserId, "创建了共享", State.Now));
        State.FamilySpaces.Add(space);
        return Api.Ok(new { share_id = space.Id });
    }

    private static IResult AddFolder(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        if (Space(a, args, out var err) is not { } s) return err;
        if (!Can(s, a, 2)) return Results.Json(new { state = false, error = "没有上传权限", errno = 4500011 });
        var owner = Owner(s);
        var pid = args.Arg("pid") is "" or "0" ? s.FolderId : long.Parse(args.Arg("pid"));
        if (pid != s.FolderId && !IsBelow(owner, s.FolderId, pid)) return Results.Json(new { state = false, error = "目录不存在", errno = 20004 });
        var n = NewNode(owner, pid, args.Arg("cname"), null);
        s.Actions.Add((State.RandomHex(4), a.UserId, $"新建了文件夹 {n.Name}", State.Now));
        return Results.Json(new { state = true, error = "", errno = 0, cid = n.Id.ToString() });
    }

    private static IResult Members(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        if (Space(a, args, out var err) is not { } s) return err;
        if (args.Arg("action") == "member_info")
        {
            var me = s.Members[a.UserId];
            return Api.Ok(new { notice_set = me.Notice ? 1 : 0, user_role = s.OwnerId == a.UserId ? 1 : 2, user_privi = me.Privi, join_time = me.Joined.ToUnixTimeSeconds() });
        }
        return Api.Ok(new
        {
            count = s.Members.Count,
            list = s.Members.Select(m => new
            {
                user_id = m.Key.ToString(), display_uid = m.Key.ToString(), user_name = UserName(m.Key), face = "",
                user_role = m.Key == s.OwnerId ? 1 : 2, user_privi = m.Value.Privi,
            }),
        });
    }

    private static IResult MemberAction(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        if (args.Arg("action") == "join")
        {
            var invited = State.FamilySpaces.FirstOrDefault(s => s.InviteCode.Length > 0 && s.InviteCode == args.Arg("invite_code"));
            if (invited is null) return Api.Fail(4500030, "邀请码无效");
            if (!invited.Members.ContainsKey(a.UserId))
            {
                invited.Members[a.UserId] = ("1,4,8", State.Now, true);
                invited.Actions.Add((State.RandomHex(4), a.UserId, "加入了共享", State.Now));
            }
            return Api.Ok();
        }
        if (Space(a, args, out var err) is not { } space) return err;
        var isOwner = space.OwnerId == a.UserId;
        switch (args.Arg("action"))
        {
            case "priviset" when isOwner:
                foreach (var (key, value) in args.Where(p => p.Key.StartsWith("privi_set[", StringComparison.Ordinal)))
                    if (long.TryParse(key[10..^1], out var uid) && uid != a.UserId && space.Members.TryGetValue(uid, out var m))
                        space.Members[uid] = m with { Privi = value };
                return Api.Ok();
            case "quit" when !isOwner:
                space.Members.Remove(a.UserId);
                space.Actions.Add((State.RandomHex(4), a.UserId, "退出了共享", State.Now));
                return Api.Ok();
            case "remove" when isOwner:
                foreach (var uid in Ids(args.Arg("member_uid")).Where(u => u != a.UserId)) space.Members.Remove(uid);
                return Api.Ok();
            case "noticeset":
                space.Members[a.UserId] = space.Members[a.UserId] with { Notice = args.Arg("notice_set") == "1" };
                return Api.Ok();
            default:
                return Api.Fail(4500003, "没有权限");
        }
    }

    private static IResult FileList(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        if (Space(a, args, out _) is not { } s) return Results.Json(new { state = false, error = "共享不存在或已退出", errno = 4500001 });
        var owner = Owner(s);
        var cid = args.Arg("cid") is "" or "0" ? s.FolderId : long.TryParse(args.Arg("cid"), out var c) ? c : -1;
        if (cid != s.FolderId && !IsBelow(owner, s.FolderId, cid)) return Results.Json(new { state = false, error = "目录不存在", errno = 20004 });
        var rows = owner.Nodes.Where(n => n.ParentId == cid && !n.Deleted).OrderByDescending(n => n.IsDir).ThenBy(n => n.Name, StringComparer.Ordinal).ToList();
        var path = new List<object>();
        for (var id = cid; ; id = owner.Nodes.First(n => n.Id == id).ParentId)
        {
            path.Insert(0, new { cid = id == s.FolderId ? "0" : id.ToString(), name = owner.Nodes.First(n => n.Id == id).Name });
            if (id == s.FolderId) break;
        }
        return Results.Json(new { state = true, error = "", errno = 0, count = rows.Count, path, data = Page(rows, args).Select(n => FileRow(n, owner)) });
    }

    private static IResult CopyOut(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        if (Space(a, args, out var err) is not { } s) return err;
        var owner = Owner(s);
        if (args.Arg("copy_type") == "1") return CopyIn(s, a, owner, args);
        if (!Can(s, a, 8)) return Api.Fail(4500012, "没有复制权限");
        var to = long.TryParse(args.Arg("to_cid"), out var t) ? t : 0;
        if (to != 0 && !a.Nodes.Any(n => n.Id == to && n.IsDir && !n.Deleted)) return Api.Fail(20004, "目标目录不存在");
        var nodes = Ids(args.Arg("file_ids")).Select(id => owner.Nodes.FirstOrDefault(n => n.Id == id && !n.Deleted && (id == s.FolderId || IsBelow(owner, s.FolderId, n.Id)))).ToList();
        if (nodes.Count == 0 || nodes.Any(n => n is null)) return Api.Fail(4500013, "文件不存在");
        foreach (var n in nodes) CopyTree(owner, n!, a, to);
        s.Actions.Add((State.RandomHex(4), a.UserId, $"复制了 {nodes.Count} 个文件", State.Now));
        return Api.Ok();
    }

    /// <summary>copy_type 1: copies the caller's own files into the share's folder to_cid (the share's root for "" or "0").</summary>
    private static IResult CopyIn(FamilySpace s, Account a, Account owner, Dictionary<string, string> args)
    {
        if (!Can(s, a, 2)) return Api.Fail(4500011, "没有上传权限");
        var into = args.Arg("to_cid") is "" or "0" ? s.FolderId : long.TryParse(args.Arg("to_cid"), out var t) ? t : -1;
        if (into != s.FolderId && !IsBelow(owner, s.FolderId, into)) return Api.Fail(20004, "目标目录不存在");
        var nodes = Ids(args.Arg("file_ids")).Select(id => a.Nodes.FirstOrDefault(n => n.Id == id && !n.Deleted)).ToList();
        if (nodes.Count == 0 || nodes.Any(n => n is null)) return Api.Fail(4500013, "文件不存在");
        foreach (var n in nodes) CopyTree(a, n!, owner, into);
        s.Actions.Add((State.RandomHex(4), a.UserId, $"添加了 {nodes.Count} 个文件", State.Now));
        return Api.Ok();
    }
}
