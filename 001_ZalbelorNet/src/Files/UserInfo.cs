using System;

namespace Zalbelor.Net.Files;

/// <summary>
/// 表示 115 授权后获取到的用户信息
/// </summary>
/// <param name="UserId">用户 ID</param>
/// <param name="Name">用户昵称</param>
/// <param name="AvatarUrl">用户头像地址</param>
/// <param name="VipName">原始 VIP 名称</param>
/// <param name="VipMark">原始 VIP 标识</param>
/// <param name="VipExpireAt">原始 VIP 到期时间戳转换后的时间</param>
/// <param name="VipExpireText">原始 VIP 到期时间字符串</param>
public sealed record UserInfo(
    int UserId,
    string Name,
    Uri AvatarUrl,
    string VipName,
    int VipMark = 0,
    DateTime? VipExpireAt = null,
    string? VipExpireText = null)
{
    /// <summary>
    /// 面向界面展示的 VIP 名称
    /// </summary>
    /// <remarks>
    /// 115 在不同 VIP 级别下返回的原始 vipName 并不完全一致，这里统一按会员家族归一化：
    /// - 长期 VIP 家族等级，或原始名称为年费高级/特级、超级、长期高级/特级/超级/至尊版的，统一显示为“长期VIP”
    /// - 其余仍保留原始名称
    /// </remarks>
    public string VipDisplayName
    {
        // Level is worked out again from VipMark on every read. The raw-name match is exact and
        // ordinal, so a name that differs by even a space or a bracket style is shown unchanged as
        // VipName.
        get
        {
            // The mark-derived level is checked first, so any long-term-family level shows the
            // common name whatever VipName says. Only other levels fall back to the raw-name list,
            // which also covers accounts whose mark maps outside that family.
            return Level switch
            {
                VIPLevel.LongTerm or
                VIPLevel.LongTermAdvanced or
                VIPLevel.LongTermSpecial or
                VIPLevel.LongTermSuper => "长期VIP",
                _ => VipName switch
                {
                    "年费VIP(高级)" or
                    "年费VIP(特级)" or
                    "超级VIP" or
                    "长期VIP(高级版)" or
                    "长期VIP(特级版)" or
                    "长期VIP(超级版)" or
                    "长期VIP(至尊版)" => "长期VIP",
                    _ => VipName,
                },
            };
        }
    }

    /// <summary>
    /// 当前账号的标准化 VIP 等级
    /// </summary>
    public VIPLevel Level => VIPLevelExtensions.FromMark(VipMark);

    /// <summary>
    /// 当前账号是否为付费 VIP
    /// </summary>
    public bool IsPaidVIP => Level >= VIPLevel.Burgeoning;

    /// <summary>
    /// 当前账号是否至少为月会员
    /// </summary>
    public bool IsMonthlyVIPOrAbove => Level >= VIPLevel.MonthlyAdvanced;

    /// <summary>
    /// 当前账号是否至少为限时体验会员
    /// </summary>
    public bool IsExperienceVIPOrAbove => Level >= VIPLevel.Experience;

    /// <summary>
    /// 当前账号是否至少为年会员
    /// </summary>
    public bool IsAnnualVIPOrAbove => Level >= VIPLevel.AnnualAdvanced;

    /// <summary>
    /// 当前账号是否为长期 VIP 完整版
    /// </summary>
    public bool IsLongTermVIP => Level == VIPLevel.LongTerm;

    /// <summary>
    /// 当前账号是否属于长期 VIP 家族（含高级/特级版及其历史标记）
    /// </summary>
    public bool IsLongTermVIPFamily => Level >= VIPLevel.LongTerm;
}
