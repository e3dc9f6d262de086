namespace Talrovik.Desktop.Features.Ebook;

/// <summary>A run of characters in a chapter's laid-out text.</summary>
public readonly record struct EbookCharacterRange(int Location, int Length);

/// <summary>Cuts a visible range of text into its non-blank paragraphs (lines).</summary>
public static class ParagraphSplitter
{
    public static IReadOnlyList<EbookCharacterRange> Split(string text, EbookCharacterRange range)
    {
        var list = new List<EbookCharacterRange>();
        int end = Math.Min(text.Length, range.Location + range.Length);
        for (int start = Math.Max(0, range.Location); start < end;)
        {
            int stop = text.IndexOf('\n', start, end - start);
            if (stop < 0) stop = end;
            if (!string.IsNullOrWhiteSpace(text.AsSpan(start, stop - start).ToString()))
                list.Add(new EbookCharacterRange(start, stop - start));
            start = stop + 1;
        }
        return list;
    }
}

/// <summary>Shares one screen's dwell among its paragraphs by length; each paragraph gets at least the minimum.</summary>
public static class AutoReadSchedule
{
    public static IReadOnlyList<double> Allocate(IReadOnlyList<EbookCharacterRange> paragraphs, double interval, double minimumSeconds)
    {
        double total = paragraphs.Sum(p => (double)Math.Max(0, p.Length));
        return paragraphs.Select(p => Math.Max(minimumSeconds,
            total <= 0 ? interval / paragraphs.Count : interval * Math.Max(0, p.Length) / total)).ToList();
    }
}
