/*
 * Holds a parsed text ebook: metadata, chapters, a table of contents and embedded resources keyed
 * by path. ImageData normalizes the requested source, then tries the full key and after that its
 * last path segment. FillMissingTocProgress gives each TOC entry that has no progress the share of
 * UTF-8 body bytes that come before its chapter. Equality and hashing cover metadata, chapters and
 * TOC in order, but not Resources.
 */
using System.Linq;

namespace Zalbelor.Net.Ebook;

public sealed record EbookDocument
{
    public required EbookMetadata Metadata { get; set; }
    public required IReadOnlyList<EbookChapter> Chapters { get; set; }
    public required IReadOnlyList<TocNode> Toc { get; set; }
    /// <summary>
    /// The default map is ordinal, so ImageData only finds keys that are stored already normalized:
    /// lowercase, with no query or fragment.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> Resources { get; set; } =
        new Dictionary<string, byte[]>(StringComparer.Ordinal);

    /// <summary>
    /// For "./Img/Cover.PNG?v=2" the key is "img/cover.png"; if that is absent, "cover.png" is
    /// tried, and otherwise null is returned.
    /// </summary>
    public byte[]? ImageData(string src)
    {
        var key = NormalizeResourceKey(src);
        if (Resources.TryGetValue(key, out var exact)) return exact;
        var slash = key.LastIndexOf('/');
        var basename = slash >= 0 ? key[(slash + 1)..] : key;
        return Resources.TryGetValue(basename, out var byName) ? byName : null;
    }

    public void FillMissingTocProgress()
    {
        var lengths = Chapters.Select(c => System.Text.Encoding.UTF8.GetByteCount(c.Body)).ToArray();
        var total = 0L; foreach (var l in lengths) total += l;
        if (total <= 0) return;
        // starts[i] is the byte offset of chapter i. Lengths 100 and 300 give starts 0 and 100 and
        // a total of 400, so chapter 1 gets 0.25.
        var starts = new long[lengths.Length];
        { long acc = 0; for (var i = 0; i < lengths.Length; i++) { starts[i] = acc; acc += lengths[i]; } }
        IReadOnlyList<TocNode> Fill(IReadOnlyList<TocNode> nodes)
        {
            foreach (var n in nodes)
            {
                // Existing progress is kept, and entries with out-of-range chapter indexes stay
                // null. Nodes are changed in place and their children are filled recursively.
                if (n.Progress == null && n.ChapterIndex >= 0 && n.ChapterIndex < starts.Length)
                {
                    n.Progress = Math.Min(1.0, Math.Max(0.0, starts[n.ChapterIndex] / (double)total));
                }
                n.Children = Fill(n.Children);
            }
            return nodes;
        }
        Toc = Fill(Toc);
    }

    public static string NormalizeResourceKey(string src)
    {
        ArgumentNullException.ThrowIfNull(src);
        var s = src;
        var q = s.IndexOf('?', StringComparison.Ordinal);
        if (q >= 0) s = s[..q];
        var h = s.IndexOf('#', StringComparison.Ordinal);
        if (h >= 0) s = s[..h];
        while (s.StartsWith("./", StringComparison.Ordinal)) s = s[2..];
        return s.ToLowerInvariant();
    }

    public bool Equals(EbookDocument? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Metadata == other.Metadata
            && Chapters.SequenceEqual(other.Chapters)
            && Toc.SequenceEqual(other.Toc);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Metadata);
        foreach (var c in Chapters) hash.Add(c);
        foreach (var t in Toc) hash.Add(t);
        return hash.ToHashCode();
    }
}
