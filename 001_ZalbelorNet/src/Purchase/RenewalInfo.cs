using System.Text.Json;

namespace Zalbelor.Net.Purchase;

/// <summary>签约状态（逐字段兜底）。</summary>
public sealed record RenewalInfo(
    int RenewalStatus,
    int? Status,
    int? ThirdStatus,
    int? CurSignPayStatus,
    string ProductId,
    string ExpireText,
    string NextRenewalText,
    string PaymentTypeText)
{
    // 已签约判定：renewal_status∈{1,2} || (status==1 && third_status==1)
    public bool IsSigned => RenewalStatus is 1 or 2 || (Status == 1 && ThirdStatus == 1);
    // 签约且当期已支付
    public bool IsSignedAndPaid => IsSigned && CurSignPayStatus == 1;
}
