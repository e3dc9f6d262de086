// Stands in for the commerce hosts (vip, pay, my) as a billing stand-in: the catalogue, wallet and
// coin balances, discounts, coupons and the security key come from purchase.json; target-account
// lookups from the accounts. Orders are created and kept unpaid: polling answers "unpaid" until the
// order's time-out, then "expired". Nothing the client sends can pay an order; balance and coin
// deductions fail. Only a test's own /_admin/order/paid marks an order paid (and /_admin/vip in
// Auth.cs sets a VIP level). Auto-renew signing answers a stand-in QR image and stays unsigned until
// /_admin/renewal/signed; GET /_admin/order lists the orders.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudServer;

public static class Purchase
{
    private sealed record Order(long Id, long UserId, int AppId, string ProductId, decimal Amount, string Payment, DateTimeOffset Created)
    {
        public DateTimeOffset Expires { get; set; }
        public bool Paid { get; set; }
    }

    private static JsonObject _config = new();
    private static readonly Dictionary<long, Order> Orders = [];
    private static readonly HashSet<long> Signed = [];
    private static readonly byte[] SignQr = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAAAAADhZOFXAAAAEElEQVR42mNg+I8GGcgSAQB8BB/h+harkQAAAABJRU5ErkJggg==");

    public static void Map(WebApplication app)
    {
        var path = app.Configuration["Purchase"] ?? Path.Combine(AppContext.BaseDirectory, "purchase.json");
        _config = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        Auth.Passport["check/mobile_uid"] = (_, a) => State.FindAccount(a.Arg("mobile")) is { } u ? Api.Ok(new { uid = u.UserId }) : Api.Fail(10002, "老乡不存在");
        Auth.Passport["user/security_key_status"] = (_, _) => Api.Ok(new { is_set = Key.Length > 0 ? 1 : 0, is_new = 1 });

        app.MapMethods("/vip/{**rest}", ["GET", "POST"], (Func<HttpContext, Task<IResult>>)(ctx => Handle(ctx, Vip)));
        app.MapMethods("/pay/{**rest}", ["GET", "POST"], (Func<HttpContext, Task<IResult>>)(ctx => Handle(ctx, Pay)));
        app.MapGet("/my/proapi/3.0/index.php", (Func<HttpContext, Task<IResult>>)(ctx => Handle(ctx, My)));
        app.MapPost("/_admin/order/paid", (long order_id) => Admin(order_id, o => o.Paid = true));
        app.MapPost("/_admin/order/expire", (long order_id) => Admin(order_id, o => o.Expires = State.Now));
        app.MapGet("/_admin/order", () => { lock (State.Gate) return Results.Json(Orders.Values.Select(o => new { order_id = o.Id, user_id = o.UserId, product = o.ProductId, amount = o.Amount, o.Payment, paid = o.Paid })); });
        app.MapPost("/_admin/renewal/signed", (long user_id) => { lock (State.Gate) Signed.Add(user_id); return Results.Json(new { user_id, signed = true }); });
    }

    private static string Key => (string?)_config["security_key"] ?? "";

    private static IResult Admin(long id, Action<Order> change)
    {
        lock (State.Gate)
        {
            if (!Orders.TryGetValue(id, out var o)) return Results.NotFound();
            change(o);
            return Results.Json(new { order_id = id, paid = o.Paid });
        }
    }

    private static async Task<IResult> Handle(HttpContext ctx, Func<HttpContext, Account, Dictionary<string, string>, IResult> route)
    {
        var args = await Api.Args(ctx);
        lock (State.Gate) return State.User(ctx, out var error) is { } a ? route(ctx, a, args) : error;
    }

    private static bool IsVip(Account a) => a.VipMark != 0 && (a.VipExpire is null || a.VipExpire > State.Now);

    private static IResult Vip(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        if (ctx.Request.Path.Value!.EndsWith("/forever/checkspw/", StringComparison.Ordinal))
            return Key.Length > 0 && args.Arg("spw") == Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(Key)))
                ? Api.Ok() : Api.Fail(1, "安全密钥错误");
        switch ((args.Arg("ct"), args.Arg("ac")))
        {
            case ("product", "product_list"):
                return Results.Json(new { state = true, data = _config["categories"], price_space2 = _config["price_space2"] });
            case ("order", "get_yun_card"):
                return Api.Ok(new Dictionary<string, object?> { ["00_balance"] = (int?)_config["fengbi"] ?? 0 });
            case ("order", "get_prods_cash_discount"):
                var money = decimal.Parse(args.Arg("money") is { Length: > 0 } m ? m : "0");
                var cash = Math.Min(money, decimal.Parse(args.Arg("cash_money") is { Length: > 0 } c ? c : "0"));
                return Api.Ok(new { pay_money = money - cash, cash_money = cash, cash_money_pzv = 0 });
            case ("order", "get_act250715_vip_give_space"):
                return Api.Ok();
            case ("api", "check_user_space_max_limit"):
                return Api.Ok(new { space_max_limit = (double?)_config["space_max_limit"] ?? 0, space_used = a.UsedBytes / (double)(1 << 30) });
            case ("act_coupon", "get_coupon_yhq_list"):
                var list = _config["coupons"]!.AsArray().Select(c => new
                {
                    id = (string?)c!["id"], name = (string?)c["name"], cash_money = (string?)c["cash_money"], max_money = (string?)c["max_money"],
                    valid_end = State.Now.AddDays((double?)c["valid_days"] ?? 30).ToUnixTimeSeconds(), is_expired = 0, lock_order_id = "0",
                });
                return Api.Ok(new { list });
            case ("order", "payspace"):
                return PreOrder(ctx, a, args);
            case ("order", "renewal"):
                return args.Arg("renewal_type") == "get_renewal_info" ? Api.Ok(new { renewal_status = Signed.Contains(a.UserId) ? 1 : 0 }) : Results.Bytes(SignQr, "image/png");
            case ("alipay", "page_sign"):
                return Api.Ok(Convert.ToBase64String(SignQr));
            case ("alipay", "sign_result"):
                return Signed.Contains(a.UserId) ? Api.Ok() : Api.Fail(1, "未签约");
            case (_, "renewal"):
                return Api.Ok(new { renewal_status = Signed.Contains(a.UserId) ? 1 : 0, status = 0, third_status = 0 });
            default:
                return Results.NotFound();
        }
    }

    private static IResult Pay(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var path = ctx.Request.Path.Value!;
        if (path.EndsWith("/order/submit/", StringComparison.Ordinal)) return Submit(ctx, a, args);
        if (path.EndsWith("/buy/submit/", StringComparison.Ordinal))
        {
            var coins = int.TryParse(args.Arg("fengye"), out var n) ? n : 0;
            var order = NewOrder(a, 9, "fengbi", coins / 100m, args.Arg("payment"));
            return Api.Ok(new { url = $"https://pay.{State.Domain(ctx)}/order/submit/", param = Param(order) });
        }
        switch ((args.Arg("ct"), args.Arg("ac")))
        {
            case ("balance", "getBalance"):
                return Api.Ok(_config["wallet"]);
            case ("safepay", "setting"):
                return Results.Text($"<script>var safepay_setting = {JsonSerializer.Serialize(new { state = true, data = _config["safepay"] })};</script>", "text/html");
            case ("fengye", "account"):
                return State.FindAccount(args.Arg("n")) is { } u ? Api.Ok(new { user_id = u.UserId, user_name = u.UserName }) : Api.Fail(10002, "老乡不存在");
            case ("api", "order_status"):
                if (!long.TryParse(args.Arg("in_order_id"), out var id) || !Orders.TryGetValue(id, out var o) || o.UserId != a.UserId)
                    return Api.Fail(1002, "订单不存在");
                return Api.Ok(new { order_status = o.Paid ? 1 : State.Now >= o.Expires ? -1 : 0 });
            default:
                return Results.NotFound();
        }
    }

    private static IResult My(HttpContext ctx, Account a, Dictionary<string, string> args) => args.Arg("method") switch
    {
        "check_secret_token" => Results.Json(new { state = true, en = Key.Length > 0 ? 1 : 0 }),
        "user_info" => State.FindAccount(args.Arg("uid")) is { } u
            ? Api.Ok(new { user_id = u.UserId, user_name = u.UserName, mark3 = IsVip(u) ? u.VipMark : 0 })
            : Api.Fail(10002, "老乡不存在"),
        _ => Results.NotFound(),
    };

    private static IResult PreOrder(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        var id = args.Arg("c");
        var item = _config["categories"]!.AsArray().SelectMany(c => c!["products"]!.AsArray()).FirstOrDefault(p => (string?)p!["product_id"] == id);
        if (item is null) return Api.Fail(1, "商品不存在");
        // The VIP-only products stay VIP-only: a non-VIP buyer is refused.
        if ((int?)_config["price_space2"]?[id]?["nonvip_can"] == 0 && !IsVip(a)) return Api.Fail(2, "该商品仅限VIP购买");
        var count = Math.Max(1, int.TryParse(args.Arg("count"), out var n) ? n : 1);
        var amount = decimal.Parse((string)item["price_cny"]!) * count;
        if (_config["coupons"]!.AsArray().FirstOrDefault(c => (string?)c!["id"] == args.Arg("act_coupon_yhq_id")) is { } coupon
            && amount >= decimal.Parse((string)coupon["max_money"]!))
            amount -= decimal.Parse((string)coupon["cash_money"]!);
        var order = NewOrder(a, 1, id, amount, args.Arg("payment"));
        return Api.Ok(new { url = $"https://pay.{State.Domain(ctx)}/order/submit/", param = Param(order) });
    }

    private static Order NewOrder(Account a, int appId, string product, decimal amount, string payment)
    {
        var o = new Order(State.NextId(), a.UserId, appId, product, amount, payment, State.Now);
        o.Expires = o.Created.AddSeconds((double?)_config["order_timeout"] ?? 1800);
        Orders[o.Id] = o;
        return o;
    }

    private static Dictionary<string, string> Param(Order o) => new()
    {
        ["order_id"] = o.Id.ToString(), ["app_id"] = o.AppId.ToString(), ["amount"] = o.Amount.ToString("0.00"),
        ["subject"] = o.ProductId, ["time_out"] = ((int)(o.Expires - o.Created).TotalSeconds).ToString(), ["payment"] = o.Payment,
        ["cut"] = o.Payment is "115cash" or "115fengye" ? "1" : "0",
    };

    /// <summary>The cashier: WeChat gets a QR payload, balance and coins fail (nothing to deduct), other methods a stand-in page.</summary>
    private static IResult Submit(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        if (!long.TryParse(args.Arg("order_id"), out var id) || !Orders.TryGetValue(id, out var o) || o.UserId != a.UserId)
            return Api.Fail(1002, "订单不存在");
        if (o.Payment is "115cash" or "115fengye") return Api.Fail(3, o.Payment == "115cash" ? "余额不足" : "枫币不足");
        if (o.Payment.StartsWith("weixin", StringComparison.Ordinal))
        {
            // The QR payload carries a made-up "stub" order code that no WeChat backend knows, so
            // scanning it pays nothing; the order stays unpaid until a test calls
            // /_admin/order/paid.
            var payload = State.RandomHex(16) + Convert.ToHexStringLower(Encoding.UTF8.GetBytes($"weixin://wxpay/bizpayurl?pr=stub{o.Id}"));
            var host = $"https://pay.{State.Domain(ctx)}";
            return Api.Ok(new { qrcode_url = $"{host}/qrcode/?data={payload}", status_url = $"{host}/?ct=api&ac=order_status&in_order_id={o.Id}", order_info = new { order_id = o.Id } });
        }
        return Results.Content($"<html><body><p>Stand-in cashier: order {o.Id} ({o.Amount:0.00}) is unpaid.</p></body></html>", "text/html", Encoding.UTF8);
    }
}
