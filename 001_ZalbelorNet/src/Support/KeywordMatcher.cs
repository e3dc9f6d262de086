namespace Zalbelor.Net.Support;

/// <summary>Finds where a search keyword occurs in a text (case-insensitive), for highlighting matches.</summary>
public static class KeywordMatcher
{
    /// <summary>Ascending, non-overlapping (Start, Length) ranges; none for an empty keyword.</summary>
    public static IReadOnlyList<(int Start, int Length)> Ranges(string keyword, string text)
    {
        var ranges = new List<(int Start, int Length)>();
        if (string.IsNullOrEmpty(keyword) || string.IsNullOrEmpty(text)) return ranges;
        for (var at = text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = text.IndexOf(keyword, at + keyword.Length, StringComparison.OrdinalIgnoreCase))
            ranges.Add((at, keyword.Length));
        return ranges;
    }
}
