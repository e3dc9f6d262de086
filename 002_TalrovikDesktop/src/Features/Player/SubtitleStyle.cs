/*
 * Defines the subtitle appearance options for the player: font-size bounds and defaults,
 * index-based position and effect choices, a fixed colour palette and grouped text encodings for a
 * dropdown. EncodingLabel looks up a stored encoding value in those groups to get its display
 * label. NormalizedFontSize reads a stored size and maps the old five-slot indices 0–4 to point
 * sizes. It clamps every other value to 16–56. SubtitleStyleSettings.Default gathers the defaults
 * into one value.
 */
namespace Talrovik.Desktop.Features.Player;

/// <summary>下拉可选的字幕编码项。</summary>
public sealed record SubtitleEncodingOption(string Value, string Label);

/// <summary>编码下拉的一个分组（常用/完整列表）。</summary>
public sealed record SubtitleEncodingGroup(string? Group, IReadOnlyList<SubtitleEncodingOption> Items);

/// <summary>
/// 字幕外观选项：字号 16–56，默认 22。
/// 位置 0 底部/1 中部/2 顶部，效果 0 关闭/1 描边/2 阴影/3 边框。
/// </summary>
public static class SubtitleStyle
{
    public const int MinFontSize = 16;
    public const int MaxFontSize = 56;
    public const int DefaultFontSize = 22;
    public const int DefaultPosition = 0;
    public const int DefaultEffect = 1;
    /// <summary>
    /// Plain RRGGBB with no alpha byte; it matches the first entry of Colors.
    /// </summary>
    public const int DefaultColor = 0xFFFFFF;
    /// <summary>
    /// This value belongs to the only option in the first group, which has a null group name and is
    /// labelled as automatic detection.
    /// </summary>
    public const string DefaultEncoding = "auto";

    /// <summary>位置下拉标签《底部/中部/顶部》，索引即位置编号。</summary>
    public static IReadOnlyList<string> PositionNames => [Talrovik.Desktop.Localization.L.T("底部"), Talrovik.Desktop.Localization.L.T("中部"), Talrovik.Desktop.Localization.L.T("顶部")];

    /// <summary>效果下拉标签《关闭/描边/阴影/边框》。</summary>
    public static IReadOnlyList<string> EffectNames => [Talrovik.Desktop.Localization.L.T("关闭"), Talrovik.Desktop.Localization.L.T("描边"), Talrovik.Desktop.Localization.L.T("阴影"), Talrovik.Desktop.Localization.L.T("边框")];

    /// <summary>
    /// 编码下拉的分组选项。
    /// </summary>
    public static IReadOnlyList<SubtitleEncodingGroup> EncodingGroups =>
    [
        new(null, [new SubtitleEncodingOption(DefaultEncoding, Talrovik.Desktop.Localization.L.T("自动检测"))]),
        new("Unicode",
        [
            new("UTF-8", "UTF-8"), new("UTF-16", "UTF-16"),
            new("UTF-16BE", "UTF-16BE"), new("UTF-16LE", "UTF-16LE"),
        ]),
        new(Talrovik.Desktop.Localization.L.T("简体中文"),
        [
            new("GB18030", "GB18030"), new("GBK", "GBK"), new("GB2312", "GB2312"),
        ]),
        new(Talrovik.Desktop.Localization.L.T("繁体中文"),
        [
            new("Big5", "Big5"), new("Big5-HKSCS", "Big5 HKSCS"),
        ]),
        new(Talrovik.Desktop.Localization.L.T("日语"),
        [
            new("Shift_JIS", "Shift JIS"), new("EUC-JP", "EUC-JP"), new("ISO-2022-JP", "ISO 2022-JP"),
        ]),
        new(Talrovik.Desktop.Localization.L.T("韩语"),
        [
            new("EUC-KR", "EUC-KR"),
        ]),
        new(Talrovik.Desktop.Localization.L.T("西里尔文"),
        [
            new("windows-1251", "Windows-1251"), new("KOI8-R", "KOI8-R"), new("KOI8-U", "KOI8-U"),
        ]),
        new(Talrovik.Desktop.Localization.L.T("泰语"),
        [
            new("TIS-620", "TIS-620"),
        ]),
        new(Talrovik.Desktop.Localization.L.T("土耳其语"),
        [
            new("ISO-8859-9", "ISO-8859-9"), new("windows-1254", "Windows-1254"),
        ]),
        new(Talrovik.Desktop.Localization.L.T("希腊语"),
        [
            new("ISO-8859-7", "ISO-8859-7"), new("windows-1253", "Windows-1253"),
        ]),
        new(Talrovik.Desktop.Localization.L.T("希伯来语"),
        [
            new("ISO-8859-8", "ISO-8859-8"), new("windows-1255", "Windows-1255"),
        ]),
        new(Talrovik.Desktop.Localization.L.T("阿拉伯语"),
        [
            new("ISO-8859-6", "ISO-8859-6"), new("windows-1256", "Windows-1256"),
        ]),
        new(Talrovik.Desktop.Localization.L.T("中欧"),
        [
            new("ISO-8859-2", "ISO-8859-2"), new("windows-1250", "Windows-1250"),
        ]),
        new(Talrovik.Desktop.Localization.L.T("西欧"),
        [
            new("ISO-8859-1", "ISO-8859-1"), new("ISO-8859-15", "ISO-8859-15"),
            new("windows-1252", "Windows-1252"), new("macintosh", "Mac Roman"),
        ]),
    ];

    /// <summary>编码值 → 显示名。<paramref name="value"/> 与 <see cref="EncodingGroups"/> 任一项的 Value 都能命中，未命中时原样返回。</summary>
    public static string EncodingLabel(string value)
    {
        // EncodingGroups is a computed property, so each call builds a fresh list and re-runs the
        // localisation lookups before the linear scan.
        foreach (var group in EncodingGroups)
        {
            foreach (var option in group.Items)
            {
                // String equality here is ordinal and case-sensitive, so "Big5-HKSCS" yields "Big5
                // HKSCS", while "utf-8" fails to match "UTF-8".
                if (option.Value == value)
                {
                    return option.Label;
                }
            }
        }
        // Values that no option matches come back unchanged as their own label. Null also falls
        // through to here.
        return value;
    }

    /// <summary>
    /// 旧版字号是 5 档索引：<paramref name="raw"/> 命中时换算为字号，否则按字号钳制到 16–56。
    /// </summary>
    public static int NormalizedFontSize(int raw)
    {
        // Because the minimum real size is 16, no current size can fall in 0–4, so treating those
        // values as indices causes no conflict. For example, 2 becomes 28, 5 is clamped to 16 and
        // 30 stays 30.
        if (raw >= 0 && raw < LegacyFontSizes.Length)
        {
            return LegacyFontSizes[raw];
        }
        return ClampFontSize(raw);
    }

    /// <summary>
    /// The inner Max raises values below 16, and the outer Min caps values above 56. For example,
    /// 10 becomes 16 and 60 becomes 56.
    /// </summary>
    public static int ClampFontSize(int value) => Math.Min(MaxFontSize, Math.Max(MinFontSize, value));

    /// <summary>旧版 5 档字号，只用来把旧存储迁移到 16–56 区间。</summary>
    private static readonly int[] LegacyFontSizes = [16, 22, 28, 34, 40];

    /// <summary>字色下拉《白色、黑色、红色、黄色、绿色、蓝色、紫色》，值为 RRGGBB 数值。</summary>
    public static readonly IReadOnlyList<int> Colors = [0xFFFFFF, 0x000000, 0xFF4B30, 0xFFC132, 0x43BA81, 0x2777F8, 0x5F42F2];
}

/// <summary>字幕外观设置。</summary>
public readonly record struct SubtitleStyleSettings(
    int FontSizePt,
    int PositionIndex,
    double SyncOffset,
    int ColorHex,
    int EffectIndex)
{
    /// <summary>
    /// The defaults are 22 pt, the bottom position, no sync offset, white text and the outline
    /// effect.
    /// </summary>
    public static readonly SubtitleStyleSettings Default = new(SubtitleStyle.DefaultFontSize, SubtitleStyle.DefaultPosition, 0, SubtitleStyle.DefaultColor, SubtitleStyle.DefaultEffect);
}
