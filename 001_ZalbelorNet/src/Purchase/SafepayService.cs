/*
 * Loads the account's safe-pay settings and builds the verification part of a payment form.
 * SettingsAsync fetches a JavaScript snippet, and Parse extracts the embedded JSON with a regex
 * and turns it into SafepaySettings. BuildForm then compares the order amount with the thresholds.
 * It either sends an MD5 password hash, sends no password, or stops because a mobile code is
 * needed.
 */
using System.Text.RegularExpressions;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Purchase;

public sealed record SafepaySettings(
    string PayId, bool IsSafePassword, decimal SafePasswordAmount,
    bool IsMobile, decimal MobileAmount)
{
    // 阈值低于该金额才要求验证。
    public bool RequiresPassword(decimal amountCny) => IsSafePassword && SafePasswordAmount < amountCny;
    /// <summary>
    /// Both checks are strict: with a threshold of 100, an amount of 100 needs nothing and 100.01
    /// needs verification; a threshold of 0 covers every positive amount.
    /// </summary>
    public bool RequiresMobileCode(decimal amountCny) => IsMobile && MobileAmount < amountCny;
}

/// <summary>安全支付设置 + 签名生成（网页端真相源）。</summary>
public sealed partial class SafepayService
{
    private readonly ApiClient _client;
    public SafepayService(ApiClient client) => _client = client ?? throw new ArgumentNullException(nameof(client));

    public async Task<SafepaySettings> SettingsAsync(CancellationToken ct = default)
    {
        var body = await _client.RawAsync(
            Endpoint.Get("https://pay.115.com/", new Dictionary<string, string>
            {
                ["ct"] = "safepay", ["ac"] = "setting",
            }), ct).ConfigureAwait(false);
        // The body is decoded as UTF-8 text because it is script, not bare JSON.
        return Parse(System.Text.Encoding.UTF8.GetString(body));
    }

    // 响应是 JS 片段：var safepay_setting = {...};
    // 整体是 JSON 加 var 前缀和末尾 ;。
    [GeneratedRegex("var\\s+safepay_setting\\s*=\\s*(\\{.*?\\});", RegexOptions.Singleline)]
    private static partial Regex SettingRegex();

    public static SafepaySettings Parse(string jsText)
    {
        // The lazy capture ends at the first closing brace followed by a semicolon, and Singleline
        // lets it span line breaks.
        var mt = SettingRegex().Match(jsText);
        if (!mt.Success) {
            throw ApiException.Decoding("safepay 设置格式不符");
        }
        var jsonStr = mt.Groups[1].Value;
        using var doc = PaymentResponseParser.Json(System.Text.Encoding.UTF8.GetBytes(jsonStr))
            ?? throw ApiException.Decoding("safepay 设置非 JSON");
        var root = doc.RootElement;
        if (!PaymentResponseParser.IsSuccess(PaymentResponseParser.Get(root, "state"))) {
            throw PaymentResponseParser.ServerError(root, "获取安全支付配置失败");
        }
        var d = PaymentResponseParser.Get(root, "data");
        // When data is missing, every field reads as empty, so the pay_id check below throws.
        string Str(string key) => d is { } v ? PaymentResponseParser.Stringify(PaymentResponseParser.Get(v, key)) : "";
        bool Flag(string key) { var s = Str(key); return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase); }
        // An unreadable amount becomes 0, so the matching check then applies to any positive
        // amount whenever its flag is set.
        decimal Money(string key) => PurchaseMoney.Parse(Str(key)) ?? 0m;
        var payId = Str("pay_id");
        if (string.IsNullOrEmpty(payId)) {
            throw ApiException.Decoding("safepay 设置缺 pay_id");
        }
        return new SafepaySettings(payId, Flag("is_safepassword"), Money("safepassword_amount"), Flag("is_mobile"), Money("mobile_amount"));
    }

    // 生成 pwd（is_safepassword 时）。keyPlain 对齐 PasswordService.Encrypt：
    // 登录=MD5(password), 生物=token。
    // 交易提交的安全支付 pwd 字段为 MD5(密码)，非移动 API 的 3-DES。
    public static SafepayForm BuildForm(SafepaySettings settings, decimal amountCny, string? keyPlain)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The mobile check runs first, so when both thresholds are exceeded the caller gets
        // MobileCodeRequired, even if a key was supplied.
        if (settings.RequiresMobileCode(amountCny)) {
            throw new SafepayException(SafepayErrorKind.MobileCodeRequired);
        }
        if (settings.RequiresPassword(amountCny)) {
            if (string.IsNullOrEmpty(keyPlain)) {
                throw new SafepayException(SafepayErrorKind.PasswordRequired);
            }
            return new SafepayForm(settings.PayId, PurchaseCrypto.Md5Hex(keyPlain!));
        }
        return new SafepayForm(settings.PayId, null);
    }
}
