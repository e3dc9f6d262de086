/*
 * Converts each reader setting enum to and from the string kept in storage, and supplies the
 * localized labels and fixed numbers the reader shows for each option. EbookSettingsRawValues
 * pairs every ToRawValue writer with a FromRawValue parser, so a value written out reads back as
 * the same enum. EbookSettingsMetrics maps the same enums to labels through L.T, and to font
 * names, line-height multiples, padding and theme colors. Both classes hold no state and consist
 * only of static extension or lookup methods. Writers throw on an enum value outside the listed
 * cases, while parsers return null for any string they do not know, so callers can choose their
 * own default.
 */
using System;
using System.Collections.Generic;
using Zalbelor.Net.Ebook.Reader;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Ebook;

/// Stable raw spellings used to store each reading-setting enum.
public static class EbookSettingsRawValues
{
    /// <summary>
    /// Throws ArgumentOutOfRangeException for any value not listed, such as an integer cast to the
    /// enum, so an undefined member is never written out as a string.
    /// </summary>
    public static string ToRawValue(this EbookFontFamily value) => value switch
    {
        EbookFontFamily.System => "system",
        EbookFontFamily.Songti => "songti",
        EbookFontFamily.Kaiti => "kaiti",
        EbookFontFamily.Heiti => "heiti",
        EbookFontFamily.Fangsong => "fangsong",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// Matches exactly and case-sensitively against the spellings ToRawValue writes: "Songti", "
    /// songti", the empty string and null all fall to the discard and return null.
    /// </summary>
    public static EbookFontFamily? FontFamilyFromRawValue(string raw) => raw switch
    {
        "system" => EbookFontFamily.System,
        "songti" => EbookFontFamily.Songti,
        "kaiti" => EbookFontFamily.Kaiti,
        "heiti" => EbookFontFamily.Heiti,
        "fangsong" => EbookFontFamily.Fangsong,
        _ => null,
    };

    /// <summary>
    /// Each case here has a matching string in LineSpacingFromRawValue; a new member needs an entry
    /// in both switches, or a stored value will read back as null.
    /// </summary>
    public static string ToRawValue(this EbookLineSpacing value) => value switch
    {
        EbookLineSpacing.Compact => "compact",
        EbookLineSpacing.Normal => "normal",
        EbookLineSpacing.Relaxed => "relaxed",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// Unknown or empty input gives null rather than a default, so the caller decides which spacing
    /// applies.
    /// </summary>
    public static EbookLineSpacing? LineSpacingFromRawValue(string raw) => raw switch
    {
        "compact" => EbookLineSpacing.Compact,
        "normal" => EbookLineSpacing.Normal,
        "relaxed" => EbookLineSpacing.Relaxed,
        _ => null,
    };

    /// <summary>
    /// Writes lowercase size words that MarginFromRawValue below reads back.
    /// </summary>
    public static string ToRawValue(this EbookMargin value) => value switch
    {
        EbookMargin.Small => "small",
        EbookMargin.Medium => "medium",
        EbookMargin.Large => "large",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// Returns null for anything other than the three spellings written above.
    /// </summary>
    public static EbookMargin? MarginFromRawValue(string raw) => raw switch
    {
        "small" => EbookMargin.Small,
        "medium" => EbookMargin.Medium,
        "large" => EbookMargin.Large,
        _ => null,
    };

    /// <summary>
    /// Stored spellings are the lowercase member names; Original is a stored choice of its own, not
    /// the absence of a value.
    /// </summary>
    public static string ToRawValue(this ChineseVariant value) => value switch
    {
        ChineseVariant.Original => "original",
        ChineseVariant.Simplified => "simplified",
        ChineseVariant.Traditional => "traditional",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// An unrecognized string gives null, which is distinct from Original.
    /// </summary>
    public static ChineseVariant? ChineseVariantFromRawValue(string raw) => raw switch
    {
        "original" => ChineseVariant.Original,
        "simplified" => ChineseVariant.Simplified,
        "traditional" => ChineseVariant.Traditional,
        _ => null,
    };

    /// <summary>
    /// Same round-trip rule as the other writers; PageModeFromRawValue must list every string
    /// produced here.
    /// </summary>
    public static string ToRawValue(this EbookPageMode value) => value switch
    {
        EbookPageMode.Flip => "flip",
        EbookPageMode.Slide => "slide",
        EbookPageMode.Scroll => "scroll",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// Returns null for any other input, including differently cased spellings such as "Flip".
    /// </summary>
    public static EbookPageMode? PageModeFromRawValue(string raw) => raw switch
    {
        "flip" => EbookPageMode.Flip,
        "slide" => EbookPageMode.Slide,
        "scroll" => EbookPageMode.Scroll,
        _ => null,
    };

    /// <summary>
    /// The stored spellings are "single" and "double", not the member names One and Two, so the
    /// parser matches these strings rather than the enum names.
    /// </summary>
    public static string ToRawValue(this EbookColumns value) => value switch
    {
        EbookColumns.One => "single",
        EbookColumns.Two => "double",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// Reading "one" or "two" returns null, since only the spellings written by ToRawValue are
    /// accepted.
    /// </summary>
    public static EbookColumns? ColumnsFromRawValue(string raw) => raw switch
    {
        "single" => EbookColumns.One,
        "double" => EbookColumns.Two,
        _ => null,
    };

    /// <summary>
    /// Five themes, each written as its lowercase member name.
    /// </summary>
    public static string ToRawValue(this EbookTheme value) => value switch
    {
        EbookTheme.White => "white",
        EbookTheme.Warm => "warm",
        EbookTheme.Green => "green",
        EbookTheme.Sepia => "sepia",
        EbookTheme.Dark => "dark",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// Returns null for any other string, so a stored theme that is no longer listed is treated as
    /// absent.
    /// </summary>
    public static EbookTheme? ThemeFromRawValue(string raw) => raw switch
    {
        "white" => EbookTheme.White,
        "warm" => EbookTheme.Warm,
        "green" => EbookTheme.Green,
        "sepia" => EbookTheme.Sepia,
        "dark" => EbookTheme.Dark,
        _ => null,
    };
}

/// Display strings and fixed lookup tables for the reading settings (line-height
/// multiples 1.5/1.8/2.2, horizontal padding 24/56/96, theme colors).
public static class EbookSettingsMetrics
{
    /// <summary>
    /// Labels go through L.T and so follow the active localization; values outside the listed cases
    /// throw, as in the raw-value writers.
    /// </summary>
    public static string DisplayName(this EbookFontFamily value) => value switch
    {
        EbookFontFamily.System => L.T("默认"),
        EbookFontFamily.Songti => L.T("宋体"),
        EbookFontFamily.Kaiti => L.T("楷体"),
        EbookFontFamily.Heiti => L.T("黑体"),
        EbookFontFamily.Fangsong => L.T("仿宋"),
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// Preview-row sample font; null = the inherited system font.
    public static string? PreviewFontName(this EbookFontFamily value) => value switch
    {
        EbookFontFamily.System => null,
        EbookFontFamily.Songti => "Songti SC",
        EbookFontFamily.Kaiti => "Kaiti SC",
        EbookFontFamily.Heiti => "Heiti SC",
        EbookFontFamily.Fangsong => "STFangsong",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// CJK family names tried in order; System has none and uses the inherited typeface.
    public static IReadOnlyList<string> FontNameCandidates(this EbookFontFamily value) => value switch
    {
        EbookFontFamily.System => [],
        EbookFontFamily.Songti => ["Songti SC", "STSong", "SimSun", "NSimSun"],
        EbookFontFamily.Kaiti => ["Kaiti SC", "STKaiti", "KaiTi", "DFKai-SB"],
        EbookFontFamily.Heiti => ["Heiti SC", "STHeiti", "SimHei", "Microsoft YaHei"],
        EbookFontFamily.Fangsong => ["STFangsong", "FangSong"],
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// Heiti falls back to a bold system font.
    public static bool FallsBackToBoldSystemFont(this EbookFontFamily value) => value == EbookFontFamily.Heiti;

    /// <summary>
    /// Localized label for each script choice, read through L.T.
    /// </summary>
    public static string DisplayName(this ChineseVariant value) => value switch
    {
        ChineseVariant.Original => L.T("原文"),
        ChineseVariant.Simplified => L.T("简体"),
        ChineseVariant.Traditional => L.T("繁体"),
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// Labels name the spacing feel; the numeric multiple for the same value comes from Multiple
    /// below.
    /// </summary>
    public static string DisplayName(this EbookLineSpacing value) => value switch
    {
        EbookLineSpacing.Compact => L.T("紧凑"),
        EbookLineSpacing.Normal => L.T("适中"),
        EbookLineSpacing.Relaxed => L.T("宽松"),
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// Line-height multiple.
    public static double Multiple(this EbookLineSpacing value) => value switch
    {
        EbookLineSpacing.Compact => 1.5,
        EbookLineSpacing.Normal => 1.8,
        EbookLineSpacing.Relaxed => 2.2,
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// Localized size labels; the pixel padding for the same value comes from Horizontal below.
    /// </summary>
    public static string DisplayName(this EbookMargin value) => value switch
    {
        EbookMargin.Small => L.T("小"),
        EbookMargin.Medium => L.T("中"),
        EbookMargin.Large => L.T("大"),
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// Horizontal padding in px.
    public static double Horizontal(this EbookMargin value) => value switch
    {
        EbookMargin.Small => 24,
        EbookMargin.Medium => 56,
        EbookMargin.Large => 96,
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// Localized labels for the three page modes; only Scroll gives false from IsPaginated.
    /// </summary>
    public static string DisplayName(this EbookPageMode value) => value switch
    {
        EbookPageMode.Flip => L.T("仿真翻页"),
        EbookPageMode.Slide => L.T("平滑滑动"),
        EbookPageMode.Scroll => L.T("上下滚动"),
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// Flip and Slide paginate; only Scroll is a vertical layout.
    public static bool IsPaginated(this EbookPageMode value) => value != EbookPageMode.Scroll;

    /// <summary>
    /// Localized labels for one and two columns; the stored spellings come from ToRawValue, not
    /// from these labels.
    /// </summary>
    public static string DisplayName(this EbookColumns value) => value switch
    {
        EbookColumns.One => L.T("单栏"),
        EbookColumns.Two => L.T("双栏"),
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// The labels do not repeat the member names (Warm shows 护眼, Green shows 暗绿), so a member
    /// cannot be inferred from its label.
    /// </summary>
    public static string DisplayName(this EbookTheme value) => value switch
    {
        EbookTheme.White => L.T("白色"),
        EbookTheme.Warm => L.T("护眼"),
        EbookTheme.Green => L.T("暗绿"),
        EbookTheme.Sepia => L.T("棕褐"),
        EbookTheme.Dark => L.T("夜间"),
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    // The five themes as sRGB hex.
    public static uint BackgroundHex(this EbookTheme value) => value switch
    {
        EbookTheme.White => 0xFFFFFF,
        EbookTheme.Warm => 0xFFF8E1,
        EbookTheme.Green => 0xE8F5E9,
        EbookTheme.Sepia => 0xF5E6D0,
        EbookTheme.Dark => 0x1A1A2E,
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// Text color for each theme, used together with BackgroundHex for the same theme; Dark pairs
    /// 0xC8C8D0 text with a 0x1A1A2E background and is the only light-on-dark pair, while the other
    /// four put dark text on a light background.
    /// </summary>
    public static uint TextHex(this EbookTheme value) => value switch
    {
        EbookTheme.White => 0x1A2734,
        EbookTheme.Warm => 0x5D4037,
        EbookTheme.Green => 0x2E4F2E,
        EbookTheme.Sepia => 0x5B4636,
        EbookTheme.Dark => 0xC8C8D0,
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// Border color for each theme, in the same 0xRRGGBB form as the background and text values,
    /// with no alpha byte.
    /// </summary>
    public static uint BorderHex(this EbookTheme value) => value switch
    {
        EbookTheme.White => 0xE8E8E8,
        EbookTheme.Warm => 0xE8D5A3,
        EbookTheme.Green => 0xA5D6A7,
        EbookTheme.Sepia => 0xD4B896,
        EbookTheme.Dark => 0x333333,
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// Only Dark gives true; Sepia and Green count as light, in line with their light BackgroundHex
    /// values.
    /// </summary>
    public static bool IsDark(this EbookTheme value) => value == EbookTheme.Dark;
}
