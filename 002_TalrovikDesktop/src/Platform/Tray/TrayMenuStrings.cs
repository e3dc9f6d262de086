/*
 * Supplies the tray menu and tooltip labels as one of three fixed string sets. The set is chosen
 * either by an exact language code or by a culture name, and anything unmatched falls back to the
 * simplified Chinese set.
 */
using System.Globalization;

namespace Talrovik.Desktop.Platform.Tray;

/// <summary>
/// 托盘菜单 / ToolTip 文案三态（托盘文案随显式语言设置联动）。
/// <see cref="ForCurrentUICulture"/> 仍保留供无语言设置场景；显式语言请用 <see cref="ForLanguage"/>。
/// </summary>
public sealed record TrayMenuStrings(string ShowMainWindow, string Quit, string ToolTip)
{
    /// <summary>简体文案。</summary>
    private static readonly TrayMenuStrings ZhHans = new("显示主窗口", "退出 115生活", "115生活");

    /// <summary>繁体文案。</summary>
    private static readonly TrayMenuStrings ZhHant = new("顯示主視窗", "結束 115生活", "115生活");

    /// <summary>英文文案。</summary>
    private static readonly TrayMenuStrings En = new("Show Main Window", "Quit 115 Life", "115 Life");

    /// <summary>按显式语言代码查表（<c>zh-Hans</c>/<c>zh-Hant</c>/<c>en</c>；未知回退 zh-Hans）。</summary>
    public static TrayMenuStrings ForLanguage(string code) => code switch
    {
        "zh-Hant" => ZhHant,
        "en" => En,
        _ => ZhHans,
    };

    /// <summary>按 <see cref="CultureInfo.CurrentUICulture"/> 取托盘文案表（保留·语言联动前的兼容入口）。</summary>
    public static TrayMenuStrings ForCurrentUICulture() => ForCulture(CultureInfo.CurrentUICulture);

    /// <summary>按指定 <see cref="CultureInfo"/> 自解析托盘文案表。</summary>
    public static TrayMenuStrings ForCulture(CultureInfo? culture)
    {
        if (culture is null)
            return ZhHans;

        var name = culture.Name;
        // The invariant culture has an empty name and gets the default set.
        if (name.Length == 0)
            return ZhHans;

        // Any name beginning with en, such as en-US or EN-gb, picks English, because case is
        // ignored.
        if (name.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            return En;

        // Traditional script is matched by an explicit Hant subtag, for example zh-Hant-HK, or by
        // a region prefix such as zh-TW. Names like zh-CN or zh-SG fall through to the simplified
        // set.
        if (name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("zh-MO", StringComparison.OrdinalIgnoreCase))
        {
            return ZhHant;
        }

        return ZhHans;
    }
}
