/*
 * Turns payment-service responses into typed results. Raw bytes are parsed into a JSON object, the
 * "state" field decides success through IsSuccess, and failures become ApiException values whose
 * code and text come from several alternative field names. The pre-order builders flatten a
 * "param" object into a string form through Stringify and lift order fields out of it.
 * CashierSurfaceFrom then takes that PreOrder and the submission response and picks direct
 * deduction, a QR code, an external page or a fallback form post. CashierLandingUrl and
 * CashierResult classify page text, and the landing URL takes precedence.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zalbelor.Net.Purchase;

/// <summary>
/// 非 dpm JSONP 响应、后台 dpm JSON 响应的解析。
/// </summary>
public static class PaymentResponseParser
{
    /// <summary>
    /// Tried in this order by ServerError; the first key whose value converts to a non-zero integer
    /// wins, so {"code":0,"errno":"10"} yields code 10.
    /// </summary>
    private static readonly string[] CodeKeys = ["code", "errno", "errNo", "errcode", "errCode", "err_code"];
    /// <summary>
    /// Also tried in order; the first non-empty string wins, so "message" beats "msg" when both are
    /// present.
    /// </summary>
    private static readonly string[] MessageKeys = ["message", "error", "error_msg", "msg", "err_msg"];

    /// <summary>
    /// Lazy and Singleline, so a title broken across lines still matches, and only the first title
    /// is taken.
    /// </summary>
    private static readonly Regex HtmlTitle =
        new(@"<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex AnyTag = new(@"<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    /// <summary>截取并压缩响应文本，用于 HTML / JSONP 错误信息；对齐 Rust <c>response_text_snippet</c>。</summary>
    public static string Snippet(ReadOnlySpan<byte> data, int limit = 80)
    {
        // 对齐 Rust String::from_utf8_lossy
        string head = Encoding.UTF8.GetString(data[..Math.Min(data.Length, 4096)]);
        // When a title exists, the rest of the page is dropped and only the title element is kept.
        Match m = HtmlTitle.Match(head);
        if (m.Success)
        {
            // m.Value still includes the title tags; the tag-stripping step below removes them.
            head = m.Value;
        }
        // Tags become spaces and whitespace runs collapse. For example, "<title> Error
        // Page</title>" becomes "  Error  Page " and then "Error Page" after trimming.
        head = Whitespace.Replace(AnyTag.Replace(head, " "), " ").Trim();
        if (head.Length == 0)
        {
            return "（空响应）";
        }
        // The cut counts UTF-16 chars, not bytes, and appends no ellipsis.
        return head.Length <= limit ? head : head[..limit];
    }

    /// <summary>解析根为 JSON 对象的响应；否则返回 null。</summary>
    public static JsonDocument? Json(ReadOnlySpan<byte> data)
    {
        // Empty or malformed input throws JsonException inside Parse and yields null rather than
        // an error.
        try
        {
            // When an object is returned, the caller owns the document and must dispose it;
            // elements read from it are invalid after that.
            JsonDocument doc = JsonDocument.Parse(data.ToArray());
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                return doc;
            }
            // Arrays, strings and numbers at the root are rejected, and the document is released
            // here.
            doc.Dispose();
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing state (null) counts as failure, as do "0", "false", "True", null values and
    /// containers. Numbers are true when non-zero, and a string is true only when empty, "1" or
    /// "true".
    /// </summary>
    public static bool IsSuccess(JsonElement? state)
    {
        if (state is not JsonElement value)
        {
            return false;
        }
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => value.TryGetInt64(out long n) ? n != 0 : value.GetDouble() != 0,
            JsonValueKind.String => value.GetString() is { } s && (s.Length == 0 || s == "1" || s == "true"),
            _ => false,
        };
    }

    /// <summary>按多字段名取错误码 / 文案构造 ApiException；对齐 Rust <c>server_error</c>。</summary>
    public static Zalbelor.Net.Networking.ApiException ServerError(JsonElement? obj, string fallback)
    {
        // Stays 0 when no code key holds a non-zero number; FromCode receives that 0 along with
        // the message.
        int code = 0;
        string message = fallback;
        if (obj is JsonElement root && root.ValueKind == JsonValueKind.Object)
        {
            foreach (string key in CodeKeys)
            {
                // ToInt accepts numeric strings, so "errcode":"-3" gives -3.
                if (root.TryGetProperty(key, out JsonElement prop) && ToInt(prop) is int n && n != 0)
                {
                    code = n;
                    break;
                }
            }
            foreach (string key in MessageKeys)
            {
                if (root.TryGetProperty(key, out JsonElement prop) &&
                    prop.ValueKind == JsonValueKind.String && prop.GetString() is { Length: > 0 } s)
                {
                    message = s;
                    break;
                }
            }
        }
        // Non-object input such as null skips both searches and keeps code 0 and the fallback
        // text.
        return Zalbelor.Net.Networking.ApiException.FromCode(code, message);
    }

    /// <summary>把 <c>param</c> 值写回表单体（string 原样 / 数字按原样格式化 / 布尔转 1・0），对齐 Rust <c>stringify</c>。</summary>
    public static string Stringify(JsonElement? value)
    {
        // A missing value becomes an empty form field, the same as JSON null.
        if (value is not JsonElement element)
        {
            return "";
        }
        switch (element.ValueKind)
        {
            case JsonValueKind.String:
                return element.GetString() ?? "";
            case JsonValueKind.True:
                return "1";
            case JsonValueKind.False:
                return "0";
            case JsonValueKind.Number:
                // Only integer literals succeed here; 12.0 and 1e3 fall through to the double
                // path.
                if (element.TryGetInt64(out long i))
                {
                    return i.ToString(CultureInfo.InvariantCulture);
                }
                double d = element.GetDouble();   // Rust serde_json::Value::Display 对浮点原样输出
                // Whole doubles below 1e15 print without a fraction: 12.0 gives "12" and 1.5 stays
                // "1.5". A value such as 1e20 uses double formatting.
                return d == Math.Round(d) && Math.Abs(d) < 1e15
                    ? ((long)d).ToString(CultureInfo.InvariantCulture)
                    : d.ToString(CultureInfo.InvariantCulture);
            case JsonValueKind.Null:
            case JsonValueKind.Undefined:
                return "";
            default:
                return element.GetRawText();   // 容器原样紧凑序列化（对齐 serde_json）
        }
    }

    /// <summary>取整型（兼容字符串数值）；对齐 Rust <c>value_to_i32</c>。</summary>
    public static int? ToInt(JsonElement? value)
    {
        // Returns null for anything non-numeric, which lets callers use the "is int n" pattern to
        // skip absent or unusable fields.
        if (value is not JsonElement element)
        {
            return null;
        }
        if (element.ValueKind == JsonValueKind.Number)
        {
            // Fractional numbers are truncated toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
            return element.TryGetInt64(out long l) ? (int)l : (int)element.GetDouble();
        }
        // NumberStyles.Integer permits surrounding whitespace and a leading sign, so " -42 "
        // parses. "4.2" does not parse and falls through to null.
        if (element.ValueKind == JsonValueKind.String
            && long.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long s))
        {
            return (int)s;
        }
        return element.ValueKind switch
        {
            JsonValueKind.True => 1,
            JsonValueKind.False => 0,
            _ => null,
        };
    }

    /// <summary>Web 服务端会转浏览器 / 二维码的方式；对齐 Rust <c>is_cashier_page_payment</c>。</summary>
    public static bool IsCashierPagePayment(string payment) =>
        Array.IndexOf(CashierPayments, payment) >= 0;

    /// <summary>
    /// Compared by exact, case-sensitive equality through Array.IndexOf; "Alipay" is not a match.
    /// </summary>
    private static readonly string[] CashierPayments =
        ["alipay", "alipay_web_hb", "pnr_new", "soopay_web", "baofoo"];

    /// <summary>后台 dpm JSON 落地页 URL；对齐 Rust <c>cashier_landing_url</c>。</summary>
    public static Uri? CashierLandingUrl(string? documentText)
    {
        // Cheap pre-check so HTML or plain-text pages are rejected before any JSON parsing.
        string? trimmed = documentText?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed[0] != '{')
        {
            return null;
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(trimmed);
            JsonElement root = doc.RootElement;
            // All four conditions must hold: a truthy state, an object "data", a string
            // "data.url", and an absolute URI.
            if (!IsSuccess(Get(root, "state"))
                || Get(root, "data") is not { ValueKind: JsonValueKind.Object } data
                || Get(data, "url") is not { ValueKind: JsonValueKind.String } urlVal
                || !Uri.TryCreate(urlVal.GetString(), UriKind.Absolute, out Uri? uri))
            {
                return null;
            }
            string scheme = uri.Scheme;
            return scheme is "https" or "http" ? uri : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// 后台 dpm JSON 的成败页：<c>state</c> 判成败，并附首个非空提示文案。
    /// 带落地页 URL 时交给 <see cref="CashierLandingUrl"/>，此处返回 null。
    /// </summary>
    public static CashierResultPage? CashierResult(string? documentText)
    {
        string? trimmed = documentText?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed[0] != '{')
        {
            return null;
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(trimmed);
            JsonElement root = doc.RootElement;
            // Only the presence of "state" is required here; any kind of value, including false,
            // qualifies.
            if (Get(root, "state") is not JsonElement state)
            {
                return null;
            }
            // Parses the same text a second time; when a landing URL exists, that result takes
            // precedence and this one gives way.
            if (CashierLandingUrl(trimmed) is not null)
            {
                return null;   // 更具体的分支，留给 CashierLandingUrl
            }
            string? failure = null;
            // This key list and order differ from MessageKeys: "err_msg" is absent and "msg" comes
            // before "error".
            foreach (string key in new[] { "message", "msg", "error", "error_msg" })
            {
                if (Get(root, key) is JsonElement el && el.ValueKind == JsonValueKind.String
                    && el.GetString()?.Trim() is { Length: > 0 } msg)
                {
                    failure = msg;
                    break;
                }
            }
            // The message is attached whether the state is success or failure, so a success page
            // can carry its notice text.
            return new CashierResultPage(IsSuccess(state), failure);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>GET 前确保带 dpm=1；对齐 Rust <c>ensure_dpm</c>。</summary>
    public static Uri EnsureDpm(Uri url)
    {
        string urlText = url.ToString();
        string query = url.Query;
        // Uri.Query includes the leading '?', so a length above 1 means a non-empty query.
        if (query.Length > 1)
        {
            foreach (string piece in query[1..].Split('&'))
            {
                // Any existing dpm key, including "dpm=0", counts as present and returns the URL
                // unchanged.
                if (piece == "dpm" || piece.StartsWith("dpm=", StringComparison.Ordinal))
                {
                    return url;
                }
            }
        }
        // A URL ending in a bare "?" has a non-empty Query, so it becomes "…?&dpm=1". A URL
        // without a query gets "?dpm=1".
        string sep = string.IsNullOrEmpty(query) ? "?" : "&";
        return new Uri(urlText + sep + "dpm=1");
    }

    /// <summary>解析 payspace 响应为预下单；对齐 Rust <c>pre_order_from_payspace</c>。</summary>
    public static PreOrder PreOrderFromPayspace(ReadOnlySpan<byte> data, int appId)
    {
        // 取 data 对象下的 param JSON 对象；url 仅作提示，回退默认 submit URL。
        using JsonDocument doc = Json(data)
            ?? throw Zalbelor.Net.Networking.ApiException.Decoding($"payspace 非 JSON 响应（缺 dpm=1？）：{Snippet(data)}");
        // The document is disposed at method exit, so Build must copy everything it needs into
        // strings first, which it does.
        JsonElement root = doc.RootElement;
        if (!IsSuccess(Get(root, "state")))
        {
            // A falsy or missing state is reported with the server's own code and message, or with
            // the fallback text.
            throw ServerError(root, "下单失败");
        }
        JsonElement param;
        // Requires a non-empty data.param object; an empty {} is treated as missing, unlike the
        // buy/submit variant.
        if (Get(root, "data") is not { ValueKind: JsonValueKind.Object } payload
            || Get(payload, "param") is not { ValueKind: JsonValueKind.Object } p
            || !p.EnumerateObject().Any())
        {
            throw Zalbelor.Net.Networking.ApiException.Decoding("payspace 响应缺 data.param");
        }
        param = p;
        // An absent or empty data.url falls back to the fixed default submit address.
        string urlHint = Get(payload, "url") is { ValueKind: JsonValueKind.String } v
                         && v.GetString() is { Length: > 0 } s
            ? s
            : "https://pay.115.com/order/submit/";
        if (!Uri.TryCreate(urlHint, UriKind.Absolute, out Uri? submitUrl))
        {
            throw Zalbelor.Net.Networking.ApiException.Decoding("payspace 提交地址无效");
        }
        return Build(appId, param, submitUrl);
    }

    /// <summary>解析 <c>buy/submit</c> 响应（枫币）；对齐 Rust <c>pre_order_from_fengbi_buy</c>。</summary>
    public static PreOrder PreOrderFromFengbiBuy(ReadOnlySpan<byte> data, int appId)
    {
        using JsonDocument doc = Json(data)
            ?? throw Zalbelor.Net.Networking.ApiException.Decoding($"buy/submit 非 JSON 响应：{Snippet(data)}");
        JsonElement root = doc.RootElement;
        if (!IsSuccess(Get(root, "state")))
        {
            throw ServerError(root, "枫币下单失败");
        }
        // Here only the data object itself must be non-empty; "param" is optional.
        if (Get(root, "data") is not { ValueKind: JsonValueKind.Object } payload
            || !payload.EnumerateObject().Any())
        {
            throw Zalbelor.Net.Networking.ApiException.Decoding("buy/submit 响应缺 data");
        }
        JsonElement? paramRaw = Get(payload, "param");
        // Without an object "param", every field of data, including "url", goes into the form.
        JsonElement param = paramRaw is { ValueKind: JsonValueKind.Object } ? paramRaw.Value : payload;
        string urlHint = Get(payload, "url") is { ValueKind: JsonValueKind.String } v
                         && v.GetString() is { Length: > 0 } s
            ? s
            : "https://pay.115.com/order/submit/";
        if (!Uri.TryCreate(urlHint, UriKind.Absolute, out Uri? submitUrl))
        {
            throw Zalbelor.Net.Networking.ApiException.Decoding("buy/submit 提交地址无效");
        }
        return Build(appId, param, submitUrl);
    }

    /// <summary>
    /// Every property of param becomes a form field through Stringify, and the typed PreOrder
    /// fields are then read back from that form.
    /// </summary>
    private static PreOrder Build(int appId, JsonElement param, Uri submitUrl)
    {
        Dictionary<string, string> form = new();
        // A duplicate property name overwrites the earlier one, so the last occurrence wins.
        foreach (JsonProperty prop in param.EnumerateObject())
        {
            form[prop.Name] = Stringify(prop.Value);
        }

        // Numbers and booleans are already strings in the form. For example,
        // {"order_id":123,"app_id":"9","cut":true} gives OrderId 123, AppId 9 and a cut value of
        // "1".
        long orderId = form.TryGetValue("order_id", out string? o)
                       && long.TryParse(o, NumberStyles.Integer, CultureInfo.InvariantCulture, out long oid)
            ? oid
            : 0;
        // The server-provided app_id overrides the caller's appId only when it parses as an int.
        int outAppId = form.TryGetValue("app_id", out string? a)
                       && int.TryParse(a, NumberStyles.Integer, CultureInfo.InvariantCulture, out int aid)
            ? aid
            : appId;
        // A missing or non-integer time_out gives 1800 seconds.
        int timeOut = form.TryGetValue("time_out", out string? t)
                      && int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int to)
            ? to
            : 1800;

        // SubmitForm keeps the whole form, including the fields lifted out here, so it can be
        // posted back unchanged.
        return new PreOrder(
            AppId: outAppId,
            OrderId: orderId,
            AmountCny: form.GetValueOrDefault("amount", ""),
            Subject: form.GetValueOrDefault("subject", ""),
            TimeoutSeconds: timeOut,
            Payment: form.GetValueOrDefault("payment", ""),
            SubmitUrl: submitUrl,
            SubmitForm: form,
            IsDirectDeduct: form.GetValueOrDefault("cut") == "1");
    }

    /// <summary>把 dpm 响应解析成付款界面；对齐 Rust <c>cashier_surface_from</c>。</summary>
    public static CashierSurface CashierSurfaceFrom(ReadOnlySpan<byte> data, PreOrder order, Uri submitUrl)
    {
        using JsonDocument? doc = Json(data);
        // Direct-deduct orders never yield a page: they need a JSON response with a truthy state,
        // otherwise they throw.
        if (order.IsDirectDeduct || order.Payment is "115cash" or "115fengye")
        {
            if (doc is null)
            {
                throw Zalbelor.Net.Networking.ApiException.Decoding("直扣响应非 JSON");
            }
            if (!IsSuccess(Get(doc.RootElement, "state")))
            {
                throw ServerError(doc.RootElement, "扣款失败");
            }
            return new CashierSurface.DirectDone();
        }

        // Non-JSON responses such as HTML skip this block and use the form-post fallback at the
        // end.
        if (doc is not null)
        {
            JsonElement root = doc.RootElement;
            if (!IsSuccess(Get(root, "state")))
            {
                throw ServerError(root, "支付提交失败");
            }
            if (Get(root, "data") is { ValueKind: JsonValueKind.Object } payload)
            {
                // 必须先匹配微信（带 qrcode_url）再退到通用 url
                if (Get(payload, "qrcode_url") is { ValueKind: JsonValueKind.String } qr
                    && Uri.TryCreate(qr.GetString(), UriKind.Absolute, out Uri? qrUrl))
                {
                    // A missing or non-absolute status_url is tolerated and becomes null.
                    Uri? statusUrl = Get(payload, "status_url") is { ValueKind: JsonValueKind.String } st
                                     && Uri.TryCreate(st.GetString(), UriKind.Absolute, out Uri? su)
                        ? su
                        : null;
                    // Stringify lets order_id arrive as either a number or a string; a missing
                    // info object leaves it null.
                    long? orderId = null;
                    if (Get(payload, "order_info") is { ValueKind: JsonValueKind.Object } info
                        && long.TryParse(Stringify(Get(info, "order_id")), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out long oid))
                    {
                        orderId = oid;
                    }
                    return new CashierSurface.WechatQr(new WeChatQrPayload(
                        QrcodeUrl: qrUrl,
                        StatusUrl: statusUrl,
                        BizPayUrl: WeChatQrSource.DecodeBizPayUrl(qrUrl),
                        PayOrderId: orderId));
                }
                // Reached when data has no usable qrcode_url. The empty dictionary means the page
                // is opened directly rather than re-posting the order form.
                if (Get(payload, "url") is { ValueKind: JsonValueKind.String } u
                    && Uri.TryCreate(u.GetString(), UriKind.Absolute, out Uri? ext))
                {
                    return new CashierSurface.ExternalWeb(ext, new Dictionary<string, string>()); // 依官网前端把这些渠道当独立页面跳转
                }
            }
            // Only reached when neither QR nor url was found, so a WeChat method that received a
            // url has already returned ExternalWeb.
            if (order.Payment.StartsWith("weixin", StringComparison.Ordinal))
            {
                throw Zalbelor.Net.Networking.ApiException.Decoding("微信支付未返回 qrcode_url");
            }
        }
        // Uses the submitUrl argument, not order.SubmitUrl, together with the order's full form.
        return new CashierSurface.ExternalWeb(submitUrl, order.SubmitForm);
    }

    // 顶层键（code / state / data）是字面量；只有 param 透传给服务端的 JSON 值才原样保留。
    internal static JsonElement? Get(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out JsonElement value)
            ? value
            : null;

    /// <summary>
    /// Invalid UTF-8 sequences decode to replacement characters instead of throwing.
    /// </summary>
    internal static string Utf8(ReadOnlySpan<byte> data) => Encoding.UTF8.GetString(data);
}
