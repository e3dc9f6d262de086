/*
 * Resolves a reading font family to a Typeface, using the first candidate name found in the
 * installed set at normal weight. If no candidate is installed, it falls back to the default font,
 * made bold when the settings metrics ask for it. The parameterless overload builds the installed
 * set from system fonts, compared case-insensitively.
 */
using Avalonia.Media;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// 阅读字体解析：按字族的候选族名依次查找已安装的字体；都找不到就退回默认字体，由字族决定是否加粗。
/// </summary>
public static class EbookFonts
{
    /// <summary>某字族按优先级排列的族名候选。</summary>
    public static IReadOnlyList<string> Candidates(EbookFontFamily family) =>
        EbookSettingsMetrics.FontNameCandidates(family);

    public static Typeface Resolve(EbookFontFamily family, ISet<string> installedFamilies)
    {
        ArgumentNullException.ThrowIfNull(installedFamilies);
        foreach (string candidate in Candidates(family))
        {
            if (installedFamilies.Contains(candidate))
                return new Typeface(candidate, FontStyle.Normal, FontWeight.Normal);
        }
        FontWeight weight = EbookSettingsMetrics.FallsBackToBoldSystemFont(family)
            ? FontWeight.Bold
            : FontWeight.Normal;
        return new Typeface(FontFamily.Default, FontStyle.Normal, weight);
    }

    public static Typeface Resolve(EbookFontFamily family)
    {
        // The case-insensitive comparer lets candidate names match installed names that differ
        // only in letter case.
        HashSet<string> installed = new(Avalonia.Media.FontManager.Current.SystemFonts.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
        return Resolve(family, installed);
    }
}
