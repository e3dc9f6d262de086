/*
 * Reduces an HLS master playlist to a single variant stream. The text is split on '\n', and each
 * #EXT-X-STREAM-INF tag is paired with the next line that is neither blank nor a '#' line, which
 * is taken as its URI. One variant is chosen by bandwidth. The tag and URI lines of every other
 * variant are removed, and the remaining lines are joined again with '\n'. A playlist with fewer
 * than two variants is returned untouched, with Changed false.
 */
using System.Globalization;

namespace Zalbelor.Net.Video;

/// <summary>
/// M3U8 のマスタープレイリストから、指定帯域に最も近いバリアントだけを残した
/// プレイリストを作る。
/// </summary>
public static class HlsVariantSelector
{
    private const string StreamInfPrefix = "#EXT-X-STREAM-INF:";

    /// <summary>
    /// Changed is false only when Text is the input itself. SelectedBandwidth is 0 when there is no
    /// variant or its BANDWIDTH could not be read.
    /// </summary>
    public readonly record struct SelectResult(string Text, bool Changed, int SelectedBandwidth);

    public static SelectResult SelectVariant(string text, int preferredBandwidth)
    {
        ArgumentNullException.ThrowIfNull(text, nameof(text));

        // Splitting and joining on '\n' alone keeps any '\r' at the end of each line, so CRLF
        // playlists keep their line endings. The prefix match and the digit scan are not affected
        // by that '\r'.
        var lines = text.Split('\n');
        var variants = ParseVariants(lines);
        if (variants.Count < 2)
        {
            // 単一バリアント(セグメント一覧)はそのままが正しい。
            return new SelectResult(text, false, variants.Count == 1 ? variants[0].Bandwidth : 0);
        }

        var selected = Choose(variants, preferredBandwidth);
        // Holds line indices into the split array rather than the lines' text, so identical lines
        // elsewhere in the playlist are not removed.
        var drop = new HashSet<int>();
        foreach (var variant in variants)
        {
            // InfLine identifies a variant uniquely, because each tag line is parsed once.
            if (variant.InfLine == selected.InfLine)
            {
                continue;
            }
            drop.Add(variant.InfLine);
            drop.Add(variant.UriLine);
        }

        var kept = new List<string>(lines.Length - drop.Count);
        for (var i = 0; i < lines.Length; i++)
        {
            if (!drop.Contains(i))
            {
                kept.Add(lines[i]);
            }
        }
        return new SelectResult(string.Join('\n', kept), true, selected.Bandwidth);
    }

    private static List<Variant> ParseVariants(string[] lines)
    {
        var variants = new List<Variant>();
        for (var i = 0; i < lines.Length; i++)
        {
            if (!lines[i].StartsWith(StreamInfPrefix, StringComparison.Ordinal))
            {
                continue;
            }
            // A tag with no URI line after it is not counted as a variant, so it is left in the
            // output.
            var uriLine = -1;
            for (var j = i + 1; j < lines.Length; j++)
            {
                var trimmed = lines[j].Trim();
                // Trimming first means blank lines, and lines that are only whitespace, are
                // skipped along with tags and comments.
                if (trimmed.Length > 0 && trimmed[0] != '#')
                {
                    uriLine = j;
                    break;
                }
            }
            if (uriLine >= 0)
            {
                variants.Add(new Variant(i, uriLine, Bandwidth(lines[i])));
            }
        }
        return variants;
    }

    private static Variant Choose(List<Variant> variants, int preferredBandwidth)
    {
        // Only an exact match counts. For variants 800000 and 1500000, a preference of 1500000
        // picks the second; a preference of 1000000 falls through to the highest.
        if (preferredBandwidth > 0)
        {
            foreach (var variant in variants)
            {
                if (variant.Bandwidth == preferredBandwidth)
                {
                    return variant;
                }
            }
        }
        // 帯域情報が無い・未指定なら最高品質側に倒す。
        var best = variants[0];
        foreach (var variant in variants)
        {
            // The strict comparison lets the first variant win ties, and a list where every
            // bandwidth is 0 yields the first variant.
            if (variant.Bandwidth > best.Bandwidth)
            {
                best = variant;
            }
        }
        return best;
    }

    /// <summary>
    /// 属性の並びに依存しない BANDWIDTH 抽出。
    /// <c>AVERAGE-BANDWIDTH=</c> のように属性名の末尾に部分一致するため、
    /// 属性名の直前が <c>:</c> か <c>,</c> であることを確認する。
    /// </summary>
    private static int Bandwidth(string line)
    {
        const string key = "BANDWIDTH=";
        for (var index = line.IndexOf(key, StringComparison.Ordinal); index >= 0;
             index = line.IndexOf(key, index + key.Length, StringComparison.Ordinal))
        {
            // For ":AVERAGE-BANDWIDTH=900,BANDWIDTH=1200", the first match follows '-' and is
            // skipped; the second follows ',' and yields 1200.
            if (index > 0 && line[index - 1] is not ':' and not ',')
            {
                continue;
            }
            var start = index + key.Length;
            var end = start;
            while (end < line.Length && char.IsAsciiDigit(line[end]))
            {
                end++;
            }
            // NumberStyles.None accepts digits only. A value above int.MaxValue fails to parse and
            // becomes 0, as does a key with no digits after it.
            return end > start && int.TryParse(line.AsSpan(start, end - start),
                NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;
        }
        return 0;
    }

    private readonly record struct Variant(int InfLine, int UriLine, int Bandwidth);
}
