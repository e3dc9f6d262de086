/*
 * Holds a fixed table of banks and decides which bank code applies for each payment kind.
 * Bank.Code is the one rule: it returns the code for a kind, or null when the bank is not offered
 * for that kind. BanksFor filters the table with that rule, and SelectionKey uses it to build a
 * string id that joins the kind and the code. Menu filtering and selection keys therefore always
 * agree on which banks are available.
 */
using Zalbelor.Net.Purchase;

namespace Zalbelor.Net.Purchase;

/// <summary>
/// 手机 V4 在线支付携带的银行 —— 码<b>会过期轮换</b>（2026-07 改版,旧码仍返回成功却不生成
/// 二维码）。`PnrNewCode` 为 default（key `10`）输出值,与官方 App channel=1 轮换表
/// 逐条基本一致;changefee 等决策只用旧 `Pnr` 码（`10` 格式）,之后仍匹配。
/// 微信 App V3 的品牌 code 是另一套不受影响。<br/>
/// 广发 `PnrNewEnabled=false`;上海 `PnrEnabled=false`（旧码停用,只走新码体系）。
/// </summary>
public sealed record Bank(string Name, string Pnr, bool PnrEnabled, string PnrNewCode,
    bool PnrNewEnabled, string Soopay, string Logo)
{
    /// <summary>首项「其他银行」码为空串、名称特判（离线充值按此名当空码处理、IndexOf 捕获）。</summary>
    public bool IsOther => Name == "其他银行";

    /// <summary>按种类取该行携带的银行码;<c>Code == null</c> = 此行当前支付网关下线（菜单过滤）。</summary>
    public string? Code(BankKind kind) => kind switch
    {
        BankKind.OnlineBank => PnrNewEnabled && (PnrNewCode.Length > 0 || IsOther) ? IsOther ? "" : PnrNewCode : null,
        BankKind.CreditCard => PnrEnabled && Pnr.Length > 0 ? Pnr : null,
        _ => null,
    };
}

/// <summary>
/// Static table and helpers; everything here reads Bank.Code, so changing a bank's flags or codes
/// changes both the menus and the keys.
/// </summary>
public static class BankCatalog
{
    /// <summary>
    /// BanksFor filters this list without reordering it. The last entry, 其他银行, has empty codes. For
    /// OnlineBank it still gets a code through the IsOther rule, but for CreditCard its empty Pnr
    /// makes the code null, so it is left out of that list.
    /// </summary>
    public static readonly IReadOnlyList<Bank> Banks =
    [
        new("工商银行", "25", true, "01020000", true, "ICBC", "icbc"),
        new("招商银行", "28", true, "03080000", true, "CMB", "cmb"),
        new("建设银行", "27", true, "01050000", true, "CCB", "ccb"),
        new("浦发银行", "16", true, "03100000", true, "SPDB", "spdb"),
        new("平安银行", "50", true, "03134402", true, "SPAB", "pab"),
        new("农业银行", "29", true, "01030000", true, "ABC", "abc"),
        new("中国银行", "45", true, "01040000", true, "BOC", "boc"),
        new("交通银行", "21", true, "03010000", true, "COMM", "comm"),
        new("深发银行", "14", false, "", false, "SDB", "sdb"),
        new("广发银行", "19", true, "03060000", false, "GDB", "gdb"),
        new("邮储银行", "46", true, "04030000", true, "PSBC", "psbc"),
        new("华夏银行", "13", true, "03040000", true, "HXB", "hx"),
        new("光大银行", "36", true, "03030000", true, "CEB", "ceb"),
        new("民生银行", "12", true, "03050000", true, "CMBC", "cmbc"),
        new("中信银行", "33", true, "03020000", true, "CITIC", "citic"),
        new("兴业银行", "09", true, "03090000", true, "CIB", "cib"),
        new("北京银行", "15", false, "", false, "BJB", "bjb"),
        new("上海银行", "54", false, "03130031", true, "SHB", "shb"),
        new("其他银行", "", true, "", true, "", "union"),
    ];

    /// <summary>该支付种类可用的银行。</summary>
    public static IReadOnlyList<Bank> BanksFor(BankKind kind) => Banks.Where(b => b.Code(kind) != null).ToList();

    /// <summary>
    /// 银行选择键 —— 同银行在在线/信用卡种类的码不同（如工行 01020000 / 25）,必须带种类,
    /// 否则「种类可用性过滤」后的银行表项对不上、解码跳过该项。
    /// 格式：`"种类::码"`（机器 id 标记,非用户可见文案）。
    /// </summary>
    public static string? SelectionKey(Bank bank, BankKind kind)
    {
        // Because the key includes the kind, the same bank gets different keys per kind, since its
        // two codes differ.
        var code = bank.Code(kind);
        if (code is null)
        {
            // A null code means the bank is not offered for this kind, so it has no key.
            return null;
        }
        // Example: 工商银行 as OnlineBank gives the kind's raw value, then ::, then 01020000. For 其他银行
        // the code is empty and is written as other, so the key never ends with a bare separator.
        return BankKindExtensions.RawValue(kind) + "::" + (code.Length == 0 ? "other" : code);
    }
}
