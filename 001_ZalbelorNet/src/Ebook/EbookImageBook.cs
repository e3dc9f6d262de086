/*
 * Holds an image book as a title plus page images, and defines EbookContent, the result of a load,
 * which is either text or images. Image books compare by title and by the bytes of each page, and
 * the hash reads every byte.
 */
namespace Zalbelor.Net.Ebook;

public sealed class EbookImageBook : IEquatable<EbookImageBook>
{
    public string Title { get; }
    public IReadOnlyList<byte[]> Pages { get; }
    public int PageCount => Pages.Count;

    public EbookImageBook(string title, IReadOnlyList<byte[]> pages)
    {
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(pages);
        Title = title;
        // The list is stored as passed, so later changes made through the caller's list show
        // through.
        Pages = pages;
    }

    public bool Equals(EbookImageBook? other)
    {
        if (other == null) return false;
        if (ReferenceEquals(this, other)) return true;
        if (Title != other.Title || Pages.Count != other.Pages.Count) return false;
        for (var i = 0; i < Pages.Count; i++)
        {
            if (!Pages[i].AsSpan().SequenceEqual(other.Pages[i])) return false;
        }
        return true;
    }

    public override bool Equals(object? obj) => Equals(obj as EbookImageBook);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Title);
        hash.Add(Pages.Count);
        foreach (var p in Pages) { hash.Add(p.Length); foreach (var b in p) hash.Add(b); }
        return hash.ToHashCode();
    }
}

public abstract record EbookContent
{
    /// <summary>
    /// The private constructor lets only the nested Text and Images records derive, so the set of
    /// variants is closed.
    /// </summary>
    private EbookContent()
    {
    }

    public sealed record Text(EbookDocument Document) : EbookContent;

    public sealed record Images(EbookImageBook ImageBook) : EbookContent;
}
