/*
 * Maps a language choice to one of three fixed menu title tables (Simplified Chinese, Traditional
 * Chinese, English) and looks up top-level menu titles and item titles in the chosen table.
 * ForLanguage reads a stored code by exact, case-sensitive match. ForCulture reads a .NET culture
 * name with prefix and substring tests. Both fall back to the Simplified table for anything they
 * do not recognize. The three tables are static instances built once and handed out as the same
 * objects each time, so a caller can compare a result to its current table by reference to learn
 * whether the language really changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Talrovik.Desktop.Features.Main;

/// <summary>
/// 应用主菜单文案表。
///
/// <para>菜单只有 3 种语言(简体 / 繁体 / 英文),文案是普通常量表查找。</para>
///
/// <para>换语言时 <see cref="AppMenuViewModel"/> 换用另一份表并发出
/// <see cref="AppMenuViewModel.StringsChanged"/>,菜单托管者据此重建菜单。</para>
/// </summary>
public sealed class AppMenuStrings
{
    /// <summary>
    /// 语言代码,与 <c>LocalizationSettings.LanguageCode</c> 的取值一致。
    /// </summary>
    public required string LanguageCode { get; init; }

    /// <summary>
    /// Maps each top-level menu id to its title. Only the three static tables below fill it,
    /// through the private constructor.
    /// </summary>
    private readonly IReadOnlyDictionary<AppMenuId, string> _menuTitles;
    /// <summary>
    /// Maps each item command to its title. Every command the menu shows needs an entry in all
    /// three tables, or ItemTitle throws for users of any language whose table lacks it.
    /// </summary>
    private readonly IReadOnlyDictionary<AppMenuCommand, string> _itemTitles;

    /// <summary>
    /// Private, so the three static tables are the only instances. Callers always get one of these
    /// shared objects back, which lets a reference comparison stand in for a language comparison.
    /// </summary>
    private AppMenuStrings(
        IReadOnlyDictionary<AppMenuId, string> menuTitles,
        IReadOnlyDictionary<AppMenuCommand, string> itemTitles
    )
    {
        // The dictionaries are stored by reference, not copied.
        _menuTitles = menuTitles;
        _itemTitles = itemTitles;
    }

    /// <summary>顶层菜单标题。未知 id 抛 ArgumentOutOfRangeException。</summary>
    public string MenuTitle(AppMenuId id) =>
        _menuTitles.TryGetValue(id, out var title)
            ? title
            : throw new ArgumentOutOfRangeException(nameof(id), id, null);

    /// <summary>菜单项标题。未知命令抛 ArgumentOutOfRangeException。</summary>
    public string ItemTitle(AppMenuCommand command) =>
        _itemTitles.TryGetValue(command, out var title)
            ? title
            : throw new ArgumentOutOfRangeException(nameof(command), command, null);

    /// <summary>
    /// 把持久化的语言代码解释为标题表。只认本产品认得的三个代码,其余(含空)一律
    /// 回落简体。
    /// </summary>
    public static AppMenuStrings ForLanguage(string code) =>
        code switch
        {
            "zh-Hant" => ZhHant,
            "en" => En,
            // zh-Hans 与一切陌生代码。
            _ => ZhHans,
        };

    /// <summary>
    /// 按 <see cref="CultureInfo.CurrentUICulture"/> 解释标题表。
    ///
    /// <para>只有收到明确的菜单语言变更消息时,<see cref="AppMenuViewModel"/> 才会覆盖
    /// 这份继承值。</para>
    /// </summary>
    public static AppMenuStrings ForCurrentUICulture() => ForCulture(CultureInfo.CurrentUICulture);

    /// <summary>
    /// 把一份 .NET 文化(通常是 <see cref="CultureInfo.CurrentUICulture"/>)解释为标题表。
    ///
    /// <para>文化名是 <c>language-Script-REGION</c> 形态(如 <c>zh-Hans-CN</c>、
    /// <c>zh-Hant-TW</c>、<c>en-US</c>)。只认本产品认得的三种语言族:其余(含空)
    /// 一律回落简体,与 <see cref="ForLanguage"/> 同一条回落规则。</para>
    /// </summary>
    public static AppMenuStrings ForCulture(CultureInfo culture)
    {
        // The null-conditional read sends a null culture to the same fallback as an empty name.
        // The invariant culture, whose Name is empty, lands there too.
        var name = culture?.Name;
        if (string.IsNullOrEmpty(name))
        {
            return ZhHans;
        }
        // Checked before the Chinese tests and ignores case. Example: en-US and en-GB both start
        // with en and get the English table without any look at script or region.
        if (name.StartsWith("en", StringComparison.OrdinalIgnoreCase))
        {
            return En;
        }
        // Traditional script is recognized either by an explicit Hant script tag (zh-Hant,
        // zh-Hant-TW) or by a region-only name for Taiwan, Hong Kong or Macau. Example: zh-HK
        // matches the second region test and returns Traditional, while zh-CN fails all four tests
        // and drops to Simplified below.
        if (
            name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase)
        )
        {
            return ZhHant;
        }
        // Everything left over falls back to Simplified, including zh-Hans-CN, zh-CN and every
        // non-Chinese, non-English culture such as ja-JP.
        return ZhHans;
    }

    // ── 简体中文 ────────────────────────────────────────────────────────────────
    private static readonly AppMenuStrings ZhHans = new(
        new Dictionary<AppMenuId, string>
        {
            [AppMenuId.App] = "115生活",
            [AppMenuId.File] = "文件",
            [AppMenuId.Edit] = "编辑",
            [AppMenuId.View] = "显示",
            [AppMenuId.Action] = "操作",
            [AppMenuId.Account] = "账号",
            [AppMenuId.Help] = "帮助",
        },
        new Dictionary<AppMenuCommand, string>
        {
            [AppMenuCommand.OpenSettings] = "设置…",
            [AppMenuCommand.CheckForUpdate] = "检查更新…",
            [AppMenuCommand.Quit] = "退出 115生活",
            [AppMenuCommand.NewFolder] = "新建文件夹",
            [AppMenuCommand.Upload] = "上传…",
            [AppMenuCommand.GoUp] = "返回上级",
            [AppMenuCommand.FocusSearch] = "搜索",
            [AppMenuCommand.Refresh] = "刷新",
            [AppMenuCommand.EditUndo] = "撤销",
            [AppMenuCommand.EditRedo] = "重做",
            [AppMenuCommand.EditCut] = "剪切",
            [AppMenuCommand.EditCopy] = "复制",
            [AppMenuCommand.EditPaste] = "粘贴",
            [AppMenuCommand.EditSelectAll] = "全选",
            [AppMenuCommand.ToggleSidebar] = "收起 / 展开侧边栏",
            [AppMenuCommand.ViewList] = "列表视图",
            [AppMenuCommand.ViewGrid] = "网格视图",
            [AppMenuCommand.Open] = "打开",
            [AppMenuCommand.Share] = "分享…",
            [AppMenuCommand.Download] = "下载",
            [AppMenuCommand.MoveTo] = "移动到…",
            [AppMenuCommand.CopyTo] = "复制到…",
            [AppMenuCommand.ToggleStar] = "星标",
            [AppMenuCommand.ToggleTop] = "置顶",
            [AppMenuCommand.ToggleHide] = "加密隐藏",
            [AppMenuCommand.FamilyShare] = "设置共享",
            [AppMenuCommand.Rating] = "评分",
            [AppMenuCommand.Label] = "标签",
            [AppMenuCommand.Remark] = "备注…",
            [AppMenuCommand.ToggleShortcutPin] = "设为快捷入口",
            [AppMenuCommand.Rename] = "重命名",
            [AppMenuCommand.Properties] = "属性",
            [AppMenuCommand.SwitchAccount] = "切换账号…",
            [AppMenuCommand.HelpGuide] = "使用帮助",
            [AppMenuCommand.ContactSupport] = "联系客服",
            [AppMenuCommand.ShortcutHelp] = "键盘快捷键",
        }
    )
    {
        // ForLanguage has no explicit zh-Hans case. A stored zh-Hans reaches this instance through
        // its default branch.
        LanguageCode = "zh-Hans",
    };

    // ── 繁體中文 ────────────────────────────────────────────────────────────────
    private static readonly AppMenuStrings ZhHant = new(
        new Dictionary<AppMenuId, string>
        {
            [AppMenuId.App] = "115生活",
            [AppMenuId.File] = "檔案",
            [AppMenuId.Edit] = "編輯",
            [AppMenuId.View] = "顯示",
            [AppMenuId.Action] = "操作",
            [AppMenuId.Account] = "帳號",
            [AppMenuId.Help] = "說明",
        },
        new Dictionary<AppMenuCommand, string>
        {
            [AppMenuCommand.OpenSettings] = "設定…",
            [AppMenuCommand.CheckForUpdate] = "檢查更新…",
            [AppMenuCommand.Quit] = "結束 115生活",
            [AppMenuCommand.NewFolder] = "新增資料夾",
            [AppMenuCommand.Upload] = "上傳…",
            [AppMenuCommand.GoUp] = "返回上層",
            [AppMenuCommand.FocusSearch] = "搜尋",
            [AppMenuCommand.Refresh] = "重新整理",
            [AppMenuCommand.EditUndo] = "還原",
            [AppMenuCommand.EditRedo] = "重做",
            [AppMenuCommand.EditCut] = "剪下",
            [AppMenuCommand.EditCopy] = "複製",
            [AppMenuCommand.EditPaste] = "貼上",
            [AppMenuCommand.EditSelectAll] = "全選",
            [AppMenuCommand.ToggleSidebar] = "收合 / 展開側邊欄",
            [AppMenuCommand.ViewList] = "清單檢視",
            [AppMenuCommand.ViewGrid] = "網格檢視",
            [AppMenuCommand.Open] = "開啟",
            [AppMenuCommand.Share] = "分享…",
            [AppMenuCommand.Download] = "下載",
            [AppMenuCommand.MoveTo] = "移動到…",
            [AppMenuCommand.CopyTo] = "複製到…",
            [AppMenuCommand.ToggleStar] = "星標",
            [AppMenuCommand.ToggleTop] = "置頂",
            [AppMenuCommand.ToggleHide] = "加密隱藏",
            [AppMenuCommand.FamilyShare] = "設定共享",
            [AppMenuCommand.Rating] = "評分",
            [AppMenuCommand.Label] = "標籤",
            [AppMenuCommand.Remark] = "備註…",
            [AppMenuCommand.ToggleShortcutPin] = "設為快捷入口",
            [AppMenuCommand.Rename] = "重新命名",
            [AppMenuCommand.Properties] = "屬性",
            [AppMenuCommand.SwitchAccount] = "切換帳號…",
            [AppMenuCommand.HelpGuide] = "使用說明",
            [AppMenuCommand.ContactSupport] = "聯絡客服",
            [AppMenuCommand.ShortcutHelp] = "鍵盤快速鍵",
        }
    )
    {
        // Must stay equal to the zh-Hant case in ForLanguage, so that a stored code round-trips to
        // this same instance.
        LanguageCode = "zh-Hant",
    };

    // ── English ─────────────────────────────────────────────────────────────────
    private static readonly AppMenuStrings En = new(
        new Dictionary<AppMenuId, string>
        {
            [AppMenuId.App] = "soldato Life",
            [AppMenuId.File] = "File",
            [AppMenuId.Edit] = "Edit",
            [AppMenuId.View] = "View",
            [AppMenuId.Action] = "Actions",
            [AppMenuId.Account] = "Account",
            [AppMenuId.Help] = "Help",
        },
        new Dictionary<AppMenuCommand, string>
        {
            [AppMenuCommand.OpenSettings] = "Settings…",
            [AppMenuCommand.CheckForUpdate] = "Check for Updates…",
            [AppMenuCommand.Quit] = "Quit soldato Life",
            [AppMenuCommand.NewFolder] = "New Folder",
            [AppMenuCommand.Upload] = "Upload…",
            [AppMenuCommand.GoUp] = "Back",
            [AppMenuCommand.FocusSearch] = "Search",
            [AppMenuCommand.Refresh] = "Refresh",
            [AppMenuCommand.EditUndo] = "Undo",
            [AppMenuCommand.EditRedo] = "Redo",
            [AppMenuCommand.EditCut] = "Cut",
            [AppMenuCommand.EditCopy] = "Copy",
            [AppMenuCommand.EditPaste] = "Paste",
            [AppMenuCommand.EditSelectAll] = "Select All",
            [AppMenuCommand.ToggleSidebar] = "Hide / Show Sidebar",
            [AppMenuCommand.ViewList] = "List View",
            [AppMenuCommand.ViewGrid] = "Grid View",
            [AppMenuCommand.Open] = "Open",
            [AppMenuCommand.Share] = "Share…",
            [AppMenuCommand.Download] = "Download",
            [AppMenuCommand.MoveTo] = "Move to…",
            [AppMenuCommand.CopyTo] = "Copy to…",
            [AppMenuCommand.ToggleStar] = "Star",
            [AppMenuCommand.ToggleTop] = "Pin to Top",
            [AppMenuCommand.ToggleHide] = "Encrypt & Hide",
            [AppMenuCommand.FamilyShare] = "Set Sharing",
            [AppMenuCommand.Rating] = "Rate",
            [AppMenuCommand.Label] = "Tags",
            [AppMenuCommand.Remark] = "Note…",
            [AppMenuCommand.ToggleShortcutPin] = "Add Shortcut",
            [AppMenuCommand.Rename] = "Rename",
            [AppMenuCommand.Properties] = "Properties",
            [AppMenuCommand.SwitchAccount] = "Switch Account…",
            [AppMenuCommand.HelpGuide] = "Help",
            [AppMenuCommand.ContactSupport] = "Contact Support",
            [AppMenuCommand.ShortcutHelp] = "Keyboard Shortcuts",
        }
    )
    {
        // Must stay equal to the en case in ForLanguage. That match is exact and case-sensitive,
        // so a stored EN or en-US resolves to Simplified instead.
        LanguageCode = "en",
    };
}
