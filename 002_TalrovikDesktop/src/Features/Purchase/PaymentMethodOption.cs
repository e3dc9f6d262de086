using Zalbelor.Net.Purchase;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>
/// 购买弹窗：本次支付方式（微信 / 支付宝 / 银行卡 / 枫币）。
/// </summary>
public enum PaymentMethodOption
{
    /// <summary>微信支付。</summary>
    Wechat = 0,
    /// <summary>支付宝。</summary>
    Alipay = 1,
    /// <summary>银行卡。</summary>
    Bank = 2,
    /// <summary>枫币。</summary>
    Fengbi = 3,
}

/// <summary>
/// <see cref="PaymentMethodOption"/> 的 UI 展示标题扩展。
/// </summary>
public static class PaymentMethodOptionExtensions
{
    /// <summary>
    /// 将支付方式枚举映射为中文显示文本。
    /// </summary>
    /// <param name="option">支付方式枚举值。</param>
    /// <returns>中文显示名；未知值返回空字符串。</returns>
    public static string Title(this PaymentMethodOption option) => option switch
    {
        PaymentMethodOption.Wechat => "微信支付",
        PaymentMethodOption.Alipay => "支付宝",
        PaymentMethodOption.Bank => "银行卡",
        PaymentMethodOption.Fengbi => "枫币",
        _ => "",
    };
}
