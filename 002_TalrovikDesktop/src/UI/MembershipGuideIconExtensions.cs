/*
 * Gives each membership guide icon its asset base name and file extension.
 */
namespace Talrovik.Desktop.UI;

public static class MembershipGuideIconExtensions
{
    public static string AssetName(this MembershipGuideIcon icon) => icon switch
    {
        MembershipGuideIcon.Diamond => "vip_diamond",
        MembershipGuideIcon.Space => "vip_space",
        MembershipGuideIcon.Download => "vip_no_login_download",
        _ => throw new ArgumentOutOfRangeException(nameof(icon), icon, null)
    };

    /// <summary>
    /// Only Space maps to pdf; any other value, even one AssetName rejects, gets svg rather than
    /// throwing.
    /// </summary>
    public static string Ext(this MembershipGuideIcon icon) => icon is MembershipGuideIcon.Space ? "pdf" : "svg";
}
