using System;

namespace Talrovik.Desktop.UI;

/// <summary>
/// Maps an account's VIP plan name to a Lucide icon name. Used by the global
/// status bar for the VIP indicator.
///
/// Match is by substring so trial / experience cards still pick the right
/// tint (试用卡 → vip_trial_vip_small etc.).
/// </summary>
public static class VipBadgeIcon
{
    /// <summary>
    /// Pairs of (vipName substring, lucide icon name).
    ///
    /// Order matters — first match wins. The most specific name must come
    /// first because "超级年费" contains "年费" and "超级" but only the
    /// _annual_vip_super icon looks right.
    /// </summary>
    private static readonly (string VipName, string IconName)[] Rules = new[]
    {
        // 长期会员统一用短词 "长期" 命中，放在最顶部以免被其它规则抢先。
        ("长期",     "vip_longterm_vip_small"),
        ("超级年费", "vip_annual_vip_super_small"),
        ("超级",     "vip_super_vip_small"),
        ("年费",     "vip_annual_vip_small"),
        ("月费",     "vip_monthly_vip_small"),
        ("体验",     "vip_experience_vip_small"),
        ("尝鲜",     "vip_trial_vip_small"),
        ("试用",     "vip_trial_vip_small"),
        ("高级",     "vip_senior_vip_small"),
        ("特",       "vip_special_vip_small"),
        ("原石",     "vip_gemstone_member_small"),
        ("宝石",     "vip_gemstone_member_small"),
    };

    /// <summary>
    /// Returns the icon of the first rule whose key occurs in vipName, so a name holding several
    /// keys takes the earliest one: "超级年费卡" matches "超级年费" before "超级" or "年费".
    /// </summary>
    public static string IconName(string vipName)
    {
        // Null or empty input yields null, the same result as an unmatched name, so callers get no
        // icon either way.
        if (string.IsNullOrEmpty(vipName)) return null!;
        foreach (var (key, icon) in Rules)
        {
            // Ordinal comparison matches exact characters with no culture rules.
            if (vipName.Contains(key, StringComparison.Ordinal)) return icon;
        }
        return null!;
    }
}
