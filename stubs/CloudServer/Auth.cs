// Stands in for the passport (login/account) host, the QR-login host and the account part of the
// web API: password login (RSA key from login/getKey; a captcha after three wrong passwords), SMS codes and SMS login, two-step,
// register, QR token/status/finish, countries, session renewal and check, user and space info.
// SMS codes and QR tokens are printed on the console; the "phone" is /_admin/sms and /_admin/qr/*.
using System.Security.Cryptography;
using System.Text;

namespace CloudServer;

public static class Auth
{
    private static readonly RSA Rsa = RSA.Create(2048);

    /// <summary>Passport endpoints by the path's tail (the client's path prefix is not fixed here).</summary>
    public static readonly Dictionary<string, Func<HttpContext, Dictionary<string, string>, IResult>> Passport = new()
    {
        ["login/getKey"] = (_, _) => Api.Ok(new { key = Convert.ToBase64String(Rsa.ExportSubjectPublicKeyInfo()) }),
        ["login/login"] = PasswordLogin,
        ["code/sms/login"] = SendTwoStepCode,
        ["login/vip"] = (ctx, a) => SmsLogin(ctx, a, "login_from_two_step", twoStep: true),
        ["code/sms/mobile"] = SendCode,
        ["login/sms"] = (ctx, a) => SmsLogin(ctx, a, "login_from_sms", twoStep: false),
        ["register/index"] = Register,
        ["check/countries"] = (_, _) => Api.Ok(State.Countries),
        ["check/account"] = (_, a) => Api.Ok(State.FindAccount(a.Arg("account")) is { } u ? new { user_id = u.UserId } : null),
        ["login/qrcode"] = QrFinish,
        ["login/renewal"] = Renewal,
        ["check/sso"] = CheckSso,
        ["user/base_info"] = BaseInfo,
    };

    private static readonly Dictionary<long, DateTimeOffset> TwoStepPending = [];
    private static readonly Dictionary<long, int> Failures = [];
    private static readonly List<Sms> SmsSent = [];
    internal static readonly Dictionary<string, Qr> QrTokens = [];
    private static readonly string QrSecret = State.RandomHex(16);

    private sealed record Sms(string Mobile, string Tpl, string Code, DateTimeOffset Sent)
    {
        public bool Used { get; set; }
    }

    internal sealed class Qr(long time)
    {
        public long Time { get; } = time;
        public int Status { get; set; }
        public long UserId { get; set; }
    }

    public static void Map(WebApplication app)
    {
        app.Map("/passportapi/{**path}", async (HttpContext ctx, string? path) =>
        {
            var tail = (path ?? "").TrimEnd('/');
            var route = Passport.Keys.FirstOrDefault(k => tail == k || tail.EndsWith("/" + k, StringComparison.Ordinal));
            if (route is null) return Results.NotFound();
            var args = await Api.Args(ctx);
            lock (State.Gate) return Passport[route](ctx, args);
        });
        app.MapGet("/qrcodeapi/api/1.0/{type}/{ver}/token", QrToken);
        app.MapGet("/qrcodeapi/get/status/", (HttpContext ctx) => { lock (State.Gate) return QrStatus(ctx); });
        app.MapGet("/webapi/files/index_info", (HttpContext ctx) => { lock (State.Gate) return SpaceInfo(ctx); });

        app.MapGet("/_admin/sms", (string? mobile) =>
        {
            lock (State.Gate)
                return Results.Json(SmsSent.Where(s => mobile is null || s.Mobile == mobile).Reverse()
                    .Select(s => new { mobile = s.Mobile, tpl = s.Tpl, code = s.Code, used = s.Used, sent = s.Sent.ToUnixTimeSeconds() }));
        });
        app.MapGet("/_admin/qr", () =>
        {
            lock (State.Gate) return Results.Json(QrTokens.Select(q => new { uid = q.Key, status = Status(q.Value), user_id = q.Value.UserId }));
        });
        app.MapPost("/_admin/qr/{action}", (string action, string uid, string? account) =>
        {
            lock (State.Gate)
            {
                if (!QrTokens.TryGetValue(uid, out var qr) || Status(qr) is not (0 or 1))
                    return Results.BadRequest("unknown, expired or finished QR token");
                switch (action)
                {
                    case "scan": qr.Status = 1; break;
                    case "cancel": qr.Status = -2; break;
                    case "confirm":
                        var user = account is null ? State.Accounts.FirstOrDefault() : State.FindAccount(account);
                        if (user is null) return Results.BadRequest("unknown account");
                        (qr.Status, qr.UserId) = (2, user.UserId);
                        break;
                    default: return Results.NotFound();
                }
                return Results.Json(new { uid, status = qr.Status, user_id = qr.UserId });
            }
        });
        app.MapPost("/_admin/vip", (long user_id, int mark, string? name, double? days) =>
        {
            lock (State.Gate)
            {
                if (State.Accounts.FirstOrDefault(a => a.UserId == user_id) is not { } a) return Results.NotFound();
                (a.VipMark, a.VipName) = (mark, name ?? "");
                a.VipExpire = days is { } d ? State.Now.AddDays(d) : null;
                return Results.Json(new { user_id, mark, expire = a.VipExpire?.ToUnixTimeSeconds() });
            }
        });
    }

    // MARK: - login replies

    /// <summary>Opens a session for the account and answers what LoginPayload decodes.</summary>
    internal static IResult SignIn(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var cookies = new Dictionary<string, string>
        {
            ["UID"] = $"{a.UserId}_{State.RandomHex(6)}",
            ["CID"] = State.RandomHex(16),
            ["SEID"] = State.RandomHex(24),
            ["KID"] = State.RandomHex(16),
        };
        State.Sessions[cookies["SEID"]] = new Session
        {
            Seid = cookies["SEID"], Cookies = cookies, UserId = a.UserId, DeviceId = args.Arg("device_id"), Renewed = State.Now,
        };
        a.HiddenMode = false; // the client starts every sign-in outside hidden mode and never reads it back
        foreach (var (name, value) in cookies)
            ctx.Response.Cookies.Append(name, value, new CookieOptions { Domain = "." + State.Domain(ctx), Path = "/", HttpOnly = true });
        Console.WriteLine($"[login] {a.UserName} ({a.UserId}) via {ctx.Request.Path}");
        return Api.Ok(new { user_id = a.UserId, user_name = a.UserName, mobile = a.Mobile, cookie = cookies });
    }

    private static IResult PasswordLogin(HttpContext ctx, Dictionary<string, string> args)
    {
        var a = State.FindAccount(args.Arg("account"));
        string plain;
        try
        {
            plain = Encoding.UTF8.GetString(Rsa.Decrypt(Convert.FromBase64String(args.Arg("passwd")), RSAEncryptionPadding.Pkcs1));
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            plain = "";
        }
        // plain = sha1hex(password) + "_" + time, the same time as the form's.
        // After three wrong passwords the account asks for the captcha (ali_captcha) before it is tried again.
        if (a is not null && Failures.GetValueOrDefault(a.UserId) >= 3 && args.Arg("ali_captcha").Length == 0)
            return Api.Fail(40103000, "请完成安全验证");
        if (a is null || args.Arg("cipher_ver") != "2" || plain != $"{a.PasswordSha1}_{args.Arg("time")}")
        {
            if (a is not null) Failures[a.UserId] = Failures.GetValueOrDefault(a.UserId) + 1;
            return Api.Fail(40101003, "账号或密码错误");
        }
        Failures.Remove(a.UserId);
        if (!a.TwoStep) return SignIn(ctx, a, args);
        TwoStepPending[a.UserId] = State.Now;
        return Api.Fail(40101010, "需要短信验证", new { user_id = a.UserId, mobile = Mask(a.Mobile) });
    }

    private static string Mask(string mobile) => mobile.Length > 7 ? mobile[..3] + "****" + mobile[^4..] : mobile;

    // MARK: - SMS

    private static void Send(string mobile, string tpl)
    {
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        SmsSent.Add(new Sms(mobile, tpl, code, State.Now));
        Console.WriteLine($"[sms] to {mobile} ({tpl}): {code}");
    }

    /// <summary>Takes the newest unused code sent to the mobile for tpl within 10 minutes.</summary>
    internal static bool UseCode(string mobile, string tpl, string code)
    {
        var sms = SmsSent.LastOrDefault(s => s.Mobile == mobile && s.Tpl == tpl && !s.Used);
        if (sms is null || sms.Code != code || State.Now - sms.Sent > TimeSpan.FromMinutes(10)) return false;
        sms.Used = true;
        return true;
    }

    private static IResult SendCode(HttpContext ctx, Dictionary<string, string> args)
    {
        var (mobile, tpl) = (args.Arg("mobile"), args.Arg("tpl"));
        if (mobile.Length == 0) return Api.Fail(40101004, "请输入手机号");
        if (tpl == "register_mobile" && State.FindAccount(mobile) is not null) return Api.Fail(40101005, "该手机号已注册");
        Send(mobile, tpl);
        return Api.Ok();
    }

    private static IResult SendTwoStepCode(HttpContext ctx, Dictionary<string, string> args)
    {
        var a = State.Accounts.FirstOrDefault(u => u.UserId.ToString() == args.Arg("user_id"));
        if (a is null || !TwoStepPending.ContainsKey(a.UserId)) return Api.Fail(40101006, "请先验证账号密码");
        Send(a.Mobile, args.Arg("tpl"));
        return Api.Ok();
    }

    private static IResult SmsLogin(HttpContext ctx, Dictionary<string, string> args, string tpl, bool twoStep)
    {
        var a = State.FindAccount(args.Arg("account"));
        if (a is null) return Api.Fail(40101007, "账号不存在");
        if (twoStep && !TwoStepPending.ContainsKey(a.UserId)) return Api.Fail(40101006, "请先验证账号密码");
        if (!UseCode(a.Mobile, tpl, args.Arg("sms_code"))) return Api.Fail(40101008, "验证码错误或已过期");
        TwoStepPending.Remove(a.UserId);
        return SignIn(ctx, a, args);
    }

    private static IResult Register(HttpContext ctx, Dictionary<string, string> args)
    {
        var mobile = args.Arg("account");
        if (State.FindAccount(mobile) is not null) return Api.Fail(40101005, "该手机号已注册");
        if (!UseCode(mobile, "register_mobile", args.Arg("sms_code"))) return Api.Fail(40101008, "验证码错误或已过期");
        var a = new Account { UserId = State.NextId(), Mobile = mobile, Country = args.Arg("country"), PasswordSha1 = args.Arg("passwd") };
        a.UserName = $"u{a.UserId}";
        State.Accounts.Add(a);
        return SignIn(ctx, a, args);
    }

    // MARK: - QR

    private static IResult QrToken(HttpContext ctx)
    {
        lock (State.Gate)
        {
            var uid = State.RandomHex(10);
            var time = State.Now.ToUnixTimeSeconds();
            QrTokens[uid] = new Qr(time);
            Console.WriteLine($"[qr] token {uid}: scan with POST /_admin/qr/scan?uid={uid}, confirm with POST /_admin/qr/confirm?uid={uid}&account=...");
            return Api.Ok(new { uid, time, sign = Sign(uid, time), qrcode = $"https://{ctx.Items["host"]}/scan/?uid={uid}" });
        }
    }

    private static string Sign(string uid, long time) => State.Sha1Hex($"{QrSecret}{uid}{time}");

    /// <summary>0 waiting, 1 scanned, 2 confirmed, -1 expired, -2 canceled, 3 used.</summary>
    internal static int Status(Qr qr) => qr.Status is 0 or 1 && State.Now.ToUnixTimeSeconds() - qr.Time > State.QrTtl.TotalSeconds ? -1 : qr.Status;

    private static IResult QrStatus(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        if (!QrTokens.TryGetValue(q["uid"].ToString(), out var qr) || q["sign"] != Sign(q["uid"]!, qr.Time) || q["time"] != qr.Time.ToString())
            return Api.Fail(40199001, "二维码无效");
        var status = Status(qr);
        return Api.Ok(new { status, msg = status switch { 1 => "已扫码", 2 => "已确认", -1 => "二维码已过期", -2 => "已取消", _ => "" } });
    }

    private static IResult QrFinish(HttpContext ctx, Dictionary<string, string> args)
    {
        if (!QrTokens.TryGetValue(args.Arg("account"), out var qr) || qr.Status != 2)
            return Api.Fail(40101009, "二维码未确认或已失效");
        qr.Status = 3;
        return SignIn(ctx, State.Accounts.First(a => a.UserId == qr.UserId), args);
    }

    // MARK: - session and account

    private static IResult Renewal(HttpContext ctx, Dictionary<string, string> args)
    {
        if (State.User(ctx, out var error) is null) return error;
        State.SessionOf(ctx)!.Renewed = State.Now;
        return Api.Ok();
    }

    /// <summary>{state, code, message}: state 1 (code not 99) when this session was ended elsewhere.</summary>
    private static IResult CheckSso(HttpContext ctx, Dictionary<string, string> args) =>
        State.SessionOf(ctx) is { KickedMessage: { } message }
            ? Results.Json(new { state = 1, code = 40101037, message })
            : Results.Json(new { state = 0, code = 0, message = "" });

    private static IResult BaseInfo(HttpContext ctx, Dictionary<string, string> args)
    {
        if (State.User(ctx, out var error) is not { } a) return error;
        var active = a.VipMark != 0 && (a.VipExpire is null || a.VipExpire > State.Now);
        return Api.Ok(new
        {
            user_id = a.UserId,
            user_name = a.UserName,
            face = (object?)null,
            vip = active ? a.VipName : "",
            mark3 = active ? a.VipMark : 0,
            expire = active ? a.VipExpire?.ToUnixTimeSeconds() ?? 0 : 0,
            vip_info = new { expire_date = active ? a.VipExpire?.ToString("yyyy-MM-dd") ?? "" : "", is_forever = active && a.VipExpire is null ? 1 : 0 },
        });
    }

    private static IResult SpaceInfo(HttpContext ctx)
    {
        if (State.User(ctx, out var error) is not { } a) return error;
        var used = a.UsedBytes;
        object Size(long n) => new { size = n, size_format = Format(n) };
        return Api.Ok(new { space_info = new { all_total = Size(a.Quota), all_remain = Size(a.Quota - used), all_use = Size(used) } });
    }

    private static string Format(long n)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = n;
        var i = 0;
        for (; v >= 1024 && i < units.Length - 1; i++) v /= 1024;
        return $"{v:0.##}{units[i]}";
    }
}
