/*
 * Maps share filter and batch-operation enum values to display titles by passing fixed source
 * strings through Localization.L.T, and marks which batch operations count as destructive. Any
 * enum value not listed in a switch throws ArgumentOutOfRangeException instead of returning a
 * fallback title.
 */
using System;

namespace Talrovik.Desktop.Features.Share;

/// <summary>
/// Extension holder so callers can write filter.Title() on a ShareFilter value.
/// </summary>
public static class ShareFilterExtensions
{
    /// <summary>
    /// Only All, Active and Invalid have titles, so adding a ShareFilter member without a new arm
    /// here makes Title throw at runtime.
    /// </summary>
    public static string Title(this ShareFilter filter) => filter switch
    {
        ShareFilter.All => Localization.L.T("全部"),
        ShareFilter.Active => Localization.L.T("有效"),
        ShareFilter.Invalid => Localization.L.T("已失效"),
        _ => throw new ArgumentOutOfRangeException(nameof(filter), filter, null)
    };
}

/// <summary>
/// 分享批量操作的标题与破坏性判定。
/// </summary>
public static class ShareBatchOpExtensions
{
    /// <summary>动作标题（批量按钮/菜单）。</summary>
    public static string Title(this ShareBatchOp op) => op switch
    {
        ShareBatchOp.Copy => Localization.L.T("复制链接"),
        ShareBatchOp.ChangeCode => Localization.L.T("变更访问码"),
        ShareBatchOp.LongTerm => Localization.L.T("设为长期"),
        ShareBatchOp.AutoOn => Localization.L.T("自动续期"),
        ShareBatchOp.AutoOff => Localization.L.T("取消自动续期"),
        ShareBatchOp.Reset => Localization.L.T("重置接收次数"),
        ShareBatchOp.SkipOn => Localization.L.T("开启免登录"),
        ShareBatchOp.SkipOff => Localization.L.T("关闭免登录"),
        ShareBatchOp.Cancel => Localization.L.T("取消分享"),
        ShareBatchOp.Delete => Localization.L.T("删除"),
        ShareBatchOp.Activate => Localization.L.T("激活"),
        _ => throw new ArgumentOutOfRangeException(nameof(op), op, null)
    };

    /// <summary>破坏性动作（取消分享/删除/激活）。</summary>
    public static bool Destructive(this ShareBatchOp op) =>
        op is ShareBatchOp.Cancel or ShareBatchOp.Delete or ShareBatchOp.Activate;
}
