namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// A contiguous run of characters in a reader's plain text, given by its
/// start index and length.
/// </summary>
public readonly record struct EbookTextRange(int Location, int Length)
{
    /// <summary>
    /// End is exclusive, one past the last character, so a zero-length range has End equal to
    /// Location.
    /// </summary>
    public int End => Location + Length;
}
