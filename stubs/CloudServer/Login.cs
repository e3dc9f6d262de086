// Stands in for the sign-in pages the login window shows in its web view, and for third-party sign-in:
// the captcha page (a plain "verify" button instead of a slider), the WeChat/QQ/Alipay authorisation page
// (a plain "authorise as ..." form that redirects to the talrovik://third-party-auth callback), and the
// passport endpoints that take its code: login/auth<Provider> and open/rebind. Third-party identities are
// bound to accounts in memory; /_admin/third_party lists the bindings. Also the desktop's answer to a web
// QR login (prompt / slogin / cancel on the QR host): the signed-in desktop scans, confirms or cancels it.
using System.Net;

namespace CloudServer;

public static class Login
{
    private static readonly Dictionary<string, string> Codes = [];                // code -> "provider:identity"
    private static readonly Dictionary<string, long> Bindings = [];               // "provider:identity" -> user id
    private static (string Key, long UserId)? _pendingRebind;

    private static readonly Dictionary<string, (string Provider, string Param, string Tpl)> Providers = new()
    {
        ["login/authWechat"] = ("wechat", "code", "bind_wechat"),
        ["login/authQQ"] = ("qq", "code", "bind_qq"),
        ["login/authAlipay"] = ("alipay", "auth_code", "bind_alipay"),
    };

    public static void Map(WebApplication app)
    {
        foreach (var (path, p) in Providers)
            Auth.Passport[path] = (ctx, args) => AuthThirdParty(ctx, args, p.Provider, p.Param, p.Tpl);
        Auth.Passport["open/rebind"] = Rebind;

        app.MapGet("/captchaapi/", (string? ticket) => Html(CaptchaPage(State.RandomHex(16), ticket ?? "")));
        app.MapGet("/passportapi/third_party_login/{provider}", (string provider) => Html(AuthorizePage(provider)));
        app.MapPost("/passportapi/third_party_login/{provider}/authorize", async (HttpContext ctx, string provider) =>
        {
            var identity = (await Api.Args(ctx)).Arg("identity").Trim();
            var code = State.RandomHex(12);
            lock (State.Gate) Codes[code] = $"{provider}:{(identity.Length > 0 ? identity : provider + "-user")}";
            var param = provider == "alipay" ? "auth_code" : "code";
            return Results.Redirect($"talrovik://third-party-auth?provider={provider}&{param}={code}");
        });
        app.MapPost("/qrcodeapi/api/1.0/{type}/{ver}/{action}", async (HttpContext ctx, string action) =>
        {
            var uid = (await Api.Args(ctx)).Arg("uid");
            lock (State.Gate) return WebQr(ctx, action, uid);
        });
        app.MapGet("/_admin/third_party", () =>
        {
            lock (State.Gate) return Results.Json(Bindings.Select(b => new { identity = b.Key, user_id = b.Value }));
        });
    }

    private static IResult Html(string body) => Results.Content(body, "text/html; charset=utf-8");

    /// <summary>The page the captcha dialog loads: "verify" passes a security-verification ticket (Verify.cs), then
    /// posts the result the way the dialog listens for it.</summary>
    private static string CaptchaPage(string token, string ticket) => $$"""
        <!doctype html><html><head><meta charset="utf-8"><title>captcha</title></head><body>
        <button id="button" style="display:none">start</button>
        <div id="aliyunCaptcha-window-popup" style="margin:24px;padding:24px;border:1px solid #ccc;border-radius:8px;font:14px sans-serif;text-align:center">
          <p>Stand-in security check</p>
          <button id="verify" style="padding:8px 24px">Verify</button>
        </div>
        <script>
          window.addEventListener('load', () => document.getElementById('button').click());
          document.getElementById('verify').addEventListener('click', () => fetch('?ticket={{WebUtility.UrlEncode(ticket)}}', { method: 'POST' }).finally(() =>
            window.webkit.messageHandlers.captchaResult.postMessage(JSON.stringify({ success: true, captchaVerifyParam: '{{token}}' }))));
        </script></body></html>
        """;

    private static string AuthorizePage(string provider) => $"""
        <!doctype html><html><head><meta charset="utf-8"><title>authorise</title></head>
        <body style="font:14px sans-serif;margin:32px">
        <p>Stand-in {WebUtility.HtmlEncode(provider)} authorisation</p>
        <form method="post" action="{WebUtility.HtmlEncode(provider)}/authorize">
          <label>Identity <input name="identity" value="{WebUtility.HtmlEncode(provider)}-user"></label>
          <button id="authorize" type="submit">Authorise</button>
        </form></body></html>
        """;

    /// <summary>Signs in the bound account; else binds the mobile given with its code, or asks for one.</summary>
    private static IResult AuthThirdParty(HttpContext ctx, Dictionary<string, string> args, string provider, string param, string tpl)
    {
        if (!Codes.TryGetValue(args.Arg(param), out var key) || !key.StartsWith(provider + ":", StringComparison.Ordinal))
            return Api.Fail(40101021, "授权已失效，请重新授权");
        if (Bindings.TryGetValue(key, out var bound))
        {
            Codes.Remove(args.Arg(param));
            return Auth.SignIn(ctx, State.Accounts.First(a => a.UserId == bound), args);
        }
        var mobile = args.Arg("mobile");
        if (mobile.Length == 0) return Api.Fail(40101020, "请绑定手机号");
        if (!Auth.UseCode(mobile, tpl, args.Arg("sms_code"))) return Api.Fail(40101008, "验证码错误或已过期");
        Codes.Remove(args.Arg(param));
        var account = State.FindAccount(mobile);
        if (account is null)
        {
            account = new Account { UserId = State.NextId(), Mobile = mobile, Country = args.Arg("country") };
            account.UserName = $"u{account.UserId}";
            State.Accounts.Add(account);
        }
        if (Bindings.Any(b => b.Value == account.UserId && b.Key.StartsWith(provider + ":", StringComparison.Ordinal)))
        {
            _pendingRebind = (key, account.UserId);
            return Api.Fail(40101059, "该账号已绑定其他第三方账号");
        }
        Bindings[key] = account.UserId;
        return Auth.SignIn(ctx, account, args);
    }

    /// <summary>prompt marks the web's QR token scanned, slogin confirms it for the desktop's user, cancel ends it.</summary>
    private static IResult WebQr(HttpContext ctx, string action, string uid)
    {
        if (State.User(ctx, out var error) is not { } user) return error;
        if (!Auth.QrTokens.TryGetValue(uid, out var qr) || Auth.Status(qr) is not (0 or 1))
            return Api.Fail(40105000, "二维码已失效");
        switch (action)
        {
            case "prompt": qr.Status = 1; break;
            case "slogin": (qr.Status, qr.UserId) = (2, user.UserId); break;
            case "cancel": qr.Status = -2; break;
            default: return Results.NotFound();
        }
        return Api.Ok();
    }

    /// <summary>rebind=1 moves the provider's binding to the new identity; either way the account signs in.</summary>
    private static IResult Rebind(HttpContext ctx, Dictionary<string, string> args)
    {
        if (_pendingRebind is not { } pending) return Api.Fail(40101022, "没有待换绑的账号");
        _pendingRebind = null;
        if (args.Arg("rebind") == "1")
        {
            var provider = pending.Key[..(pending.Key.IndexOf(':') + 1)];
            foreach (var old in Bindings.Where(b => b.Value == pending.UserId && b.Key.StartsWith(provider, StringComparison.Ordinal)).ToList())
                Bindings.Remove(old.Key);
            Bindings[pending.Key] = pending.UserId;
        }
        return Auth.SignIn(ctx, State.Accounts.First(a => a.UserId == pending.UserId), args);
    }
}
