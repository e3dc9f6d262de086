/*
 * Describes a membership guide dialog as immutable records: a title, a description, a required
 * primary action, an optional secondary action, an icon and a scrim flag. Dialogs come from shared
 * static presets, from factories that choose buttons by whether the user is a long-term VIP, or
 * from a playback tip. Each action is a title plus an optional anchor, and the shared Upgrade
 * action has no anchor. Because all properties are init-only, presets can be shared and variants
 * made with a with expression instead of changing them.
 */
using System;
using Zalbelor.Net.Video;

namespace Talrovik.Desktop.UI;

/// <summary>会员引导弹窗上的按钮：标题与跳转锚点</summary>
public sealed record MembershipGuideAction(string Title, string? Anchor)
{
    /// <summary>默认的升级 VIP 按钮</summary>
    public static readonly MembershipGuideAction Upgrade = new("升级VIP", null);
}

/// <summary>需要会员引导弹窗的可识别场景与其内容</summary>
public sealed record MembershipGuideConfig
{
    /// <summary>
    /// Most presets leave this unset, so it keeps the enum's default value; among the presets only
    /// the space, cloud-quota and traffic dialogs set it.
    /// </summary>
    public MembershipGuideIcon Icon { get; init; }

    /// <summary>
    /// Title and Desc are required, so every initializer, including each preset below, must set
    /// both or it will not compile.
    /// </summary>
    public required string Title { get; init; }

    public required string Desc { get; init; }

    /// <summary>
    /// Also required; most presets reuse the shared Upgrade instance here instead of creating an
    /// equal one.
    /// </summary>
    public required MembershipGuideAction Primary { get; init; }

    /// <summary>
    /// Null means the dialog has only the primary button; the factories set it only for users who
    /// are not long-term VIPs, and it then offers the other choice (buy space, or upgrade).
    /// </summary>
    public MembershipGuideAction? Secondary { get; init; }

    /// <summary>
    /// No preset or factory here assigns this, so all of them take the value set by the
    /// constructor.
    /// </summary>
    public bool ShowScrim { get; init; }

    /// <summary>由播放提示构造引导弹窗</summary>
    public static MembershipGuideConfig FromPlayTip(PlayTip tip)
    {
        ArgumentNullException.ThrowIfNull(tip);
        // Only Title, Desc and Primary are filled. A button text that is null, empty or equal to
        // Upgrade's title maps to the shared Upgrade action, and any other text becomes a new
        // action with no anchor. Icon keeps its default, Secondary stays null and the scrim is on.
        return new()
        {
            Title = tip.Title,
            Desc = tip.Desc,
            Primary = string.IsNullOrEmpty(tip.Button) || tip.Button == MembershipGuideAction.Upgrade.Title
                ? MembershipGuideAction.Upgrade
                : new MembershipGuideAction(tip.Button, null),
        };
    }

    /// <summary>
    /// This runs before every object initializer, so it only sets a default; an initializer that
    /// assigns ShowScrim overrides it, and a with expression copies the source's value.
    /// </summary>
    public MembershipGuideConfig() => ShowScrim = true;

    /// <summary>免费用户剩余空间不足</summary>
    public static MembershipGuideConfig SpaceInsufficient(bool isLongTermVIP) => new()
    {
        Icon = MembershipGuideIcon.Space,
        Title = "剩余空间不足",
        Desc = isLongTermVIP ? "请购买扩容空间" : "升级VIP获得赠送空间或购买扩容空间",
        Primary = isLongTermVIP ? new("扩容空间", "space") : MembershipGuideAction.Upgrade,
        Secondary = isLongTermVIP ? null : new MembershipGuideAction("扩容空间", "space"),
    };

    /// <summary>云下载配额不足</summary>
    public static MembershipGuideConfig CloudQuotaInsufficient(bool isLongTermVIP) => new()
    {
        Icon = MembershipGuideIcon.Download,
        Title = "云下载配额不足",
        Desc = isLongTermVIP ? "请购买云下载配额" : "请升级VIP获得赠送配额或购买云下载配额",
        Primary = new("购买配额", "odq"),
        Secondary = isLongTermVIP ? null : MembershipGuideAction.Upgrade,
    };

    /// <summary>在线文档为VIP专属权益</summary>
    public static readonly MembershipGuideConfig OnlineDocument = new()
    {
        Title = "在线文档为VIP专属权益",
        Desc = "升级VIP即可新建并在线编辑Word/Excel/PPT文档",
        Primary = MembershipGuideAction.Upgrade,
    };

    /// <summary>电子书阅读器为VIP专属权益</summary>
    public static readonly MembershipGuideConfig Ebook = new()
    {
        Title = "电子书阅读器为VIP专属权益",
        Desc = "升级VIP即可打开 EPUB/PDF/漫画等图书",
        Primary = MembershipGuideAction.Upgrade,
    };

    /// <summary>单文件大于5GB不能上传</summary>
    public static readonly MembershipGuideConfig BigUpload5G = new()
    {
        Title = "单文件大于5GB不能上传",
        Desc = "升级体验VIP及以上支持115GB大文件上传",
        Primary = MembershipGuideAction.Upgrade,
    };

    /// <summary>单文件大于15GB不能上传</summary>
    public static readonly MembershipGuideConfig BigUpload15G = new()
    {
        Title = "单文件大于15GB不能上传",
        Desc = "升级体验VIP及以上支持115GB大文件上传",
        Primary = MembershipGuideAction.Upgrade,
    };

    /// <summary>转存数量超出上限</summary>
    public static readonly MembershipGuideConfig SaveCountExceeded = new()
    {
        Title = "转存数量超出上限",
        Desc = "升级年费VIP及以上，单次最多接收10万个文件，也可选择分批接收",
        Primary = MembershipGuideAction.Upgrade,
    };

    /// <summary>云解压为月费VIP及以上专属权益</summary>
    public static readonly MembershipGuideConfig CloudArchive = new()
    {
        Title = "云解压为月费VIP及以上专属权益",
        Desc = "升级后即可在线预览解压20GB内压缩包",
        Primary = MembershipGuideAction.Upgrade,
    };

    /// <summary>共享文件为VIP专属权益</summary>
    public static readonly MembershipGuideConfig FamilyShare = new()
    {
        Title = "共享文件为VIP专属权益",
        Desc = "升级VIP即可共享文件夹",
        Primary = MembershipGuideAction.Upgrade,
    };

    /// <summary>年费及以上VIP专属权益</summary>
    public static readonly MembershipGuideConfig ShareCountExceeded = new()
    {
        Title = "年费及以上VIP专属权益",
        Desc = "单次最多分享1万个文件，可分批分享；升级年费VIP后单次可分享10万个",
        Primary = MembershipGuideAction.Upgrade,
    };

    /// <summary>自定义访问码为年费VIP及以上专属权益</summary>
    public static readonly MembershipGuideConfig CustomShareCode = new()
    {
        Title = "自定义访问码为年费VIP及以上专属权益",
        Desc = "升级年费VIP及以上即可自定义分享链接的访问码",
        Primary = MembershipGuideAction.Upgrade,
    };

    /// <summary>免登录下载长期有效为年费VIP及以上专属权益</summary>
    public static readonly MembershipGuideConfig LongTermGuestDownload = new()
    {
        Title = "免登录下载长期有效为年费VIP及以上专属权益",
        Desc = "升级年费VIP及以上即可将免登录下载有效期设为长期",
        Primary = MembershipGuideAction.Upgrade,
    };

    /// <summary>年费VIP及以上专属权益</summary>
    public static readonly MembershipGuideConfig CloudSinglePkg = new()
    {
        Title = "年费VIP及以上专属权益",
        Desc = "升级年费VIP及以上最高支持500GB的种子文件",
        Primary = MembershipGuideAction.Upgrade,
    };

    /// <summary>免登录下载流量不足</summary>
    public static readonly MembershipGuideConfig NldTrafficInsufficient = new()
    {
        Icon = MembershipGuideIcon.Download,
        Title = "免登录下载流量不足",
        Desc = "请购买流量套餐包获得更多的免登录下载流量",
        Primary = new("购买流量", "nld"),
    };

    /// <summary>免登录下载流量已用完</summary>
    public static readonly MembershipGuideConfig NldTrafficUsedUp = new()
    {
        Icon = MembershipGuideIcon.Download,
        Title = "免登录下载流量已用完",
        Desc = "请购买流量套餐包获得更多的免登录下载流量",
        Primary = new("购买流量", "nld"),
    };
}
