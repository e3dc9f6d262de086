/*
 * Records that carry what the exec_buy order form needs. OrderDraft holds product, count,
 * recipient, payment method and the optional coupon, balance deduction and safepay choices.
 * FormFields flattens these into string pairs together with the orderKey returned by buy_check.
 * Fixed keys are always written, and each optional block adds its keys only when it is set.
 */
using System.Globalization;

namespace Zalbelor.Net.Purchase;

/// <summary>余额扣减所需的加密串与请求时间。</summary>
public sealed record CashKeyPayload(string Encrypted, long RequestTime);

/// <summary>余额扣减结果：扣减金额与对应加密串。</summary>
public sealed record BalanceUse(decimal Deduction, CashKeyPayload CashKey);

/// <summary>安全支付表单：支付 Id 与可选的安全密码摘要。</summary>
public sealed record SafepayForm(string PayId, string? PasswordMd5)
{
    /// <summary>翻译成下单表单中的 safepay 字段。</summary>
    public IReadOnlyDictionary<string, string> Fields
    {
        get
        {
            // pay_id is always sent; the password flag and digest are added only when a digest
            // exists.
            var f = new Dictionary<string, string> { ["safepay[pay_id]"] = PayId };
            if (PasswordMd5 != null)
            {
                f["safepay[is_safepassword]"] = "1";
                f["safepay[safepassword]"] = PasswordMd5;
            }
            return f;
        }
    }
}

/// <summary>构造下单表单所需的输入，把上层产物翻译成表单字段。</summary>
public sealed record OrderDraft
{
    public PurchaseProduct Product { get; }
    public int Count { get; }
    public string TargetUserId { get; }
    public PaymentMethod Method { get; }
    public string? CouponId { get; }
    public BalanceUse? Balance { get; }
    public SafepayForm? Safepay { get; }

    public OrderDraft(
        PurchaseProduct product,
        int count,
        string targetUserId,
        PaymentMethod method,
        string? couponId = null,     // 所选券 Id（null/空 = 不用）
        BalanceUse? balance = null,  // 扣减结果（null = 不用余额）
        SafepayForm? safepay = null) // 安全支付（null = 不用）
    {
        Product = product;
        // Count is clamped to at least 1, so 0 or -3 both become 1.
        Count = Math.Max(1, count);
        TargetUserId = targetUserId;
        Method = method;
        CouponId = couponId;
        Balance = balance;
        Safepay = safepay;
    }

    /// <summary>翻译成下单表单字段（exec_buy 的 data）。orderKey 来自 buy_check 的 OrderCheckInfo。</summary>
    public IReadOnlyDictionary<string, string> FormFields(string orderKey)
    {
        // discount_id is always "-1"; pay_user_cash_money is "0" without a balance, otherwise the
        // deduction formatted by MoneyString.
        var f = new Dictionary<string, string>
        {
            ["c"] = Product.Id,
            ["payment"] = Method.PaymentCode,
            ["count"] = Count.ToString(CultureInfo.InvariantCulture),
            ["to"] = TargetUserId,
            ["discount_id"] = "-1",
            ["order_key"] = orderKey,
            ["pay_user_cash_money"] = Balance is { } b ? PurchaseMoney.MoneyString(b.Deduction) : "0"
        };

        if (Method.BankCode is { } bank) f["bank"] = bank;
        // An empty coupon id is treated the same as no coupon.
        if (!string.IsNullOrEmpty(CouponId)) f["act_coupon_yhq_id"] = CouponId!;
        // The encrypted string and its request time go together and only when a balance deduction
        // is used.
        if (Balance is { } bal)
        {
            f["user_cash_encrypt_str"] = bal.CashKey.Encrypted;
            // Invariant culture keeps the number free of locale-specific formatting.
            f["user_cash_req_time"] = bal.CashKey.RequestTime.ToString(CultureInfo.InvariantCulture);
        }
        // Safepay fields are merged last, so they overwrite any earlier key with the same name.
        if (Safepay is { } sp) foreach (var (k, v) in sp.Fields) f[k] = v;

        return f;
    }
}
