/*
 * Builds an image book from a ZIP archive. Every entry that is not a folder, not under __MACOSX/,
 * not hidden and has an image extension becomes one page, in the order NaturalCompare gives, so
 * "2.jpg" comes before "10.jpg". The title is the file name without its extension, and an archive
 * with no qualifying image throws.
 */
namespace Zalbelor.Net.Ebook;

/// <summary>
/// CBZ 漫画包：ZIP 内的图片按路径自然顺序（"2.jpg" 在 "10.jpg" 之前）各成一页；
/// 跳过 __MACOSX 与隐藏文件。书名取文件名（不含扩展名）。
/// </summary>
public static class CbzParser
{
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp"];

    public static EbookImageBook Parse(byte[] data, string fileName)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(fileName);
        var zip = new ZipArchive(data);
        // The extension is lowercased, so ".JPG" counts. Distinct turns a name listed twice into a
        // single page.
        var names = zip.EntryNames
            .Where(n => !n.EndsWith('/') && !n.StartsWith("__MACOSX/", StringComparison.Ordinal)
                && !Path.GetFileName(n).StartsWith('.')
                && ImageExtensions.Contains(Path.GetExtension(n).ToLowerInvariant()))
            .Distinct()
            .Order(Comparer<string>.Create(NaturalCompare))
            .ToList();
        if (names.Count == 0) throw EbookParseException.Empty();
        return new EbookImageBook(Path.GetFileNameWithoutExtension(fileName), names.Select(zip.GetEntryData).ToList());
    }

    /// <summary>Compares runs of digits by value and everything else case-insensitively.</summary>
    private static int NaturalCompare(string a, string b)
    {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            // A run of digits in both strings is compared by value after dropping leading zeros:
            // the longer run is larger, and runs of equal length compare ordinally. So "2" sorts
            // before "10", while "007" equals "7" and the comparison moves on past both runs.
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int si = i, sj = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                var x = a[si..i].TrimStart('0');
                var y = b[sj..j].TrimStart('0');
                var c = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
                if (c != 0) return c;
                continue;
            }
            var d = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
            if (d != 0) return d;
            i++; j++;
        }
        // When one string runs out first, the one with fewer characters left sorts first, so "a"
        // comes before "a1"; the result is 0 only when both are used up.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
