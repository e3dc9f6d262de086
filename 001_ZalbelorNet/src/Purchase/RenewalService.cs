/*
 * Queries a user's renewal-signing state and fetches the WeChat or Alipay signing QR code from the
 * VIP endpoints. Each async method sends one request through the shared ApiClient and hands the
 * raw bytes to a static parser or check, so the parsers can be used without a network. JSON
 * replies must carry a successful state field or a server error is thrown. Image replies are
 * recognised by their leading bytes, and Alipay may instead send base64 text that
 * DecodeBase64Image turns back into image bytes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Purchase;

/// <summary>签约状态 + 微信/支付宝签约二维码（非视频 businessType:1，产品 11）。</summary>
public sealed class RenewalService
{
    /// <summary>
    /// Every request goes through this client; the constructor rejects null, so no method needs to
    /// check it again.
    /// </summary>
    private readonly ApiClient _client;
    public RenewalService(ApiClient client) => _client = client ?? throw new ArgumentNullException(nameof(client));

    /// <summary>
    /// The QR methods default productId to this same value.
    /// </summary>
    public const string ProductId = "11";

    public async Task<RenewalInfo> InfoAsync(string userId, CancellationToken ct = default)
    {
        var body = await _client.RawAsync(
            Endpoint.Post("https://vip.115.com/?ac=renewal", null, new Dictionary<string, string>
            {
                ["user_id"] = userId, ["bus_type"] = "1", ["renewal_type"] = "get_info",
            }), ct).ConfigureAwait(false);
        return ParseInfo(body);
    }

    /// <summary>签约状态：GET 接口（<c>?ct=order&amp;ac=renewal&amp;renewal_type=get_renewal_info</c>），
    /// <c>renewal_status ∈ {1,2}</c> 视为已签约；data 缺失或缺 renewal_status 时返回 false。</summary>
    public async Task<bool> RenewalStatusSignedAsync(string userId, CancellationToken ct = default)
    {
        var body = await _client.RawAsync(
            Endpoint.Get("https://vip.115.com/", new Dictionary<string, string>
            {
                ["ct"] = "order", ["ac"] = "renewal", ["renewal_type"] = "get_renewal_info",
                ["user_id"] = userId,
            }), ct).ConfigureAwait(false);
        return ParseRenewalStatusSigned(body);
    }

    public static bool ParseRenewalStatusSigned(ReadOnlySpan<byte> data) {
        using var doc = PaymentResponseParser.Json(data) ?? throw ApiException.Decoding("签约状态响应非 JSON");
        var root = doc.RootElement;
        if (!PaymentResponseParser.IsSuccess(PaymentResponseParser.Get(root, "state"))) {
            throw PaymentResponseParser.ServerError(root, "获取签约状态失败");
        }
        var p = PaymentResponseParser.Get(root, "data");
        // Missing data, or data that is not an object, leaves status null, so the method answers
        // false instead of throwing; only 1 and 2 count as signed.
        var status = p is { ValueKind: JsonValueKind.Object }
            ? PaymentResponseParser.ToInt(PaymentResponseParser.Get(p.Value, "renewal_status"))
            : null;
        return status is 1 or 2;
    }

    public static RenewalInfo ParseInfo(ReadOnlySpan<byte> data) {
        using var doc = PaymentResponseParser.Json(data) ?? throw ApiException.Decoding("签约信息响应非 JSON");
        var root = doc.RootElement;
        if (!PaymentResponseParser.IsSuccess(PaymentResponseParser.Get(root, "state"))) {
            throw PaymentResponseParser.ServerError(root, "获取签约信息失败");
        }
        var p = PaymentResponseParser.Get(root, "data");
        // product_id is stringified whatever its JSON kind, so both a number 11 and a string "11"
        // give "11"; it is null when data or the key is absent.
        var pid = p is { ValueKind: JsonValueKind.Object } && PaymentResponseParser.Get(p.Value, "product_id") is { } pidElement
            ? PaymentResponseParser.Stringify(pidElement)
            : null;
        int? Int(string key) => p is { ValueKind: JsonValueKind.Object } ? PaymentResponseParser.ToInt(PaymentResponseParser.Get(p.Value, key)) : null;
        // Text fields accept only non-empty JSON strings; a number or an empty string becomes
        // null, unlike product_id.
        string? Str(string key) => p is { ValueKind: JsonValueKind.Object } && PaymentResponseParser.Get(p.Value, key) is { ValueKind: JsonValueKind.String } so
            && so.GetString() is { Length: > 0 } s ? s : null;
        // A missing renewal_status becomes 0, which IsSigned treats as unsigned unless status and
        // third_status are both 1; the other counters stay null when absent.
        return new RenewalInfo(
            RenewalStatus: Int("renewal_status") ?? 0,
            Status: Int("status"),
            ThirdStatus: Int("third_status"),
            CurSignPayStatus: Int("cur_sign_pay_status"),
            ProductId: pid,
            ExpireText: Str("expire_desc"),
            NextRenewalText: Str("next_renewal_time_desc"),
            PaymentTypeText: Str("payment_type_desc"));
    }

    /// <summary>微信签约二维码（image/png）。GET，参数：
    /// dpm=115web（非 115wangpan）、randstr 随机防缓存。</summary>
    public async Task<byte[]> WechatQrImageAsync(string userId, string productId = "11", CancellationToken ct = default) {
        // randstr is a fresh six-digit number from 100000 to 999999, because the upper bound is
        // exclusive, drawn on each call so that every request URL differs.
        var body = await _client.RawAsync(
            Endpoint.Get("https://vip.115.com/", new Dictionary<string, string>
            {
                ["ct"] = "order", ["ac"] = "renewal", ["renewal_type"] = "get_renewal_qrcode",
                ["product_id_115"] = productId, ["dpm"] = "115web", ["user_id"] = userId,
                ["randstr"] = RandomNumberGenerator.GetInt32(100000, 1000000).ToString(System.Globalization.CultureInfo.InvariantCulture),
            }), ct).ConfigureAwait(false);
        // LooksLikeImage needs more than eight bytes and a PNG or JPEG signature; any other reply
        // is read as JSON only to build the error, and if it is not JSON either, ServerError
        // receives a null root.
        if (!LooksLikeImage(body)) {
            using var err = PaymentResponseParser.Json(body);
            throw PaymentResponseParser.ServerError(err?.RootElement, "微信签约二维码获取失败");
        }
        return body;
    }

    /// <summary>支付宝签约二维码：POST，参数 product_id_115/to_user_id/dpm/payment/from。
    /// 响应可能是图片二进制，或 JSON（data 为 base64）。</summary>
    public async Task<byte[]> AlipayQrImageAsync(string userId, string productId = "11", CancellationToken ct = default) {
        var body = await _client.RawAsync(
            Endpoint.Post("https://vip.115.com/?ct=alipay&ac=page_sign", null, new Dictionary<string, string>
            {
                ["product_id_115"] = productId, ["to_user_id"] = userId, ["dpm"] = "1",
                ["payment"] = "alipay_auto", ["from"] = "web",
            }), ct).ConfigureAwait(false);
        // The Alipay endpoint can answer with raw image bytes, which are returned untouched;
        // otherwise a JSON body with a string data field is required.
        if (LooksLikeImage(body)) {
            return body;
        }
        using var doc = PaymentResponseParser.Json(body) ?? throw ApiException.Decoding("支付宝签约响应非 JSON");
        var root = doc.RootElement;
        if (!PaymentResponseParser.IsSuccess(PaymentResponseParser.Get(root, "state"))
            || PaymentResponseParser.Get(root, "data") is not { ValueKind: JsonValueKind.String } d) {
            throw PaymentResponseParser.ServerError(root, "支付宝签约二维码获取失败");
        }
        // A null string becomes empty, which decodes to zero bytes and then fails the image check,
        // so it ends in a decoding error.
        return DecodeBase64Image(d.GetString() ?? "");
    }

    /// <summary>查询支付宝当前页签约结果（GET ?ct=alipay&amp;ac=sign_result&amp;payment=alipay_auto）。
    /// 返回 (state==true &amp;&amp; code==0)，缺 code 视为未签约。非 JSON 抛 Decoding，
    /// 与系统其它 JSON 解析对齐（不做布尔容错）。</summary>
    public async Task<bool> AlipaySignedAsync(CancellationToken ct = default) {
        // Unlike the other calls, no user id is sent with this query.
        var body = await _client.RawAsync(
            Endpoint.Get("https://vip.115.com/", new Dictionary<string, string>
            {
                ["ct"] = "alipay", ["ac"] = "sign_result", ["payment"] = "alipay_auto",
            }), ct).ConfigureAwait(false);
        using var doc = PaymentResponseParser.Json(body) ?? throw ApiException.Decoding("签约结果响应非 JSON");
        var root = doc.RootElement;
        if (!PaymentResponseParser.IsSuccess(PaymentResponseParser.Get(root, "state"))) {
            var serverErr = PaymentResponseParser.ServerError(root, "查询签约结果失败");
            // ServerError 映射会话失效：session 类向上抛给调用方重登，不能吞成"未签约"。
            if (serverErr.IsSessionExpired) {
                throw serverErr;
            }
            // Any other failed state is reported as not signed rather than thrown.
            return false;
        }
        // Only a code that ToInt reads as exactly 0 counts as signed; a missing or unreadable code
        // gives null and therefore false.
        return PaymentResponseParser.ToInt(PaymentResponseParser.Get(root, "code")) is 0;
    }

    /// <summary>magic bytes 判图（避免拉 ImageSharp 之类重依赖）：PNG 或 JPEG。</summary>
    public static bool LooksLikeImage(ReadOnlySpan<byte> data) => data.Length > 8
        && ((data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)   // PNG
            || (data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF));                 // JPEG

    /// <summary>
    /// Example: "data:image/png;base64,iVBOR..." is cut after the first comma, while a string that
    /// starts with data: but has no comma is decoded whole. Whitespace at both ends is trimmed, and
    /// malformed base64 and decoded bytes that are not PNG or JPEG raise the same decoding error.
    /// </summary>
    public static byte[] DecodeBase64Image(string s) {
        var t = s;
        if (s.StartsWith("data:", StringComparison.Ordinal)) {
            var i = s.IndexOf(',', StringComparison.Ordinal);   // strip "data:image/png;base64,"
            if (i >= 0) {
                t = s[(i + 1)..];
            }
        }
        try {
            var bytes = Convert.FromBase64String(t.Trim());
            return LooksLikeImage(bytes) ? bytes : throw ApiException.Decoding("支付宝签约二维码数据无效");
        } catch (FormatException) {
            throw ApiException.Decoding("支付宝签约二维码数据无效");
        }
    }
}
