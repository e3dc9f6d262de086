using System;
using System.Collections.Generic;

namespace Zalbelor.Net.Purchase;

/// <summary>
/// pds_preorder_app_confirm 的 `state:true` 外层：标识本单已经产生付款入口。
/// </summary>
public sealed record PreOrder(
    int AppId,
    long OrderId,
    string AmountCny,
    string Subject,
    int TimeoutSeconds,
    string Payment,
    Uri SubmitUrl,
    IReadOnlyDictionary<string, string> SubmitForm,
    bool IsDirectDeduct);

/// <summary>微信加密二维码载荷与后续状态入口。</summary>
public sealed record WeChatQrPayload(Uri QrcodeUrl, Uri StatusUrl, string BizPayUrl, long? PayOrderId = null);

/// <summary>支付收银解析结果：保留网页全页链接与表单，由壳层决定是复制外链 / QR / 内嵌 Web。</summary>
public abstract record CashierSurface
{
    /// <summary>微信会员二维码载荷。</summary>
    public sealed record WechatQr(WeChatQrPayload Payload) : CashierSurface;

    /// <summary>系统默认浏览器 / WebView2 可提交的外链表单。</summary>
    public sealed record ExternalWeb(Uri Url, IReadOnlyDictionary<string, string> Form) : CashierSurface;

    /// <summary>余额或活动直接抵扣完成。</summary>
    public sealed record DirectDone : CashierSurface;

    /// <summary>续费页返回支付 QR 图片（当前覆盖微信 Notify 图片与支付宝 QR 验证页）。</summary>
    public sealed record RenewalQr(byte[] ImageData, bool IsAlipay) : CashierSurface;
}

/// <summary>订单状态轮询解释。</summary>
public sealed record OrderPollResult(OrderPollState State, string? Message = null)
{
    /// <summary>
    /// Every state except Waiting counts as terminal, so a poll loop stops on any other value of
    /// OrderPollState, including ones it does not handle specifically. Only Waiting means polling
    /// should continue.
    /// </summary>
    public bool IsTerminal => State != OrderPollState.Waiting;
}
