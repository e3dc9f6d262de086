using System.Text;
using Zalbelor.Net.Ebook.Reader;

namespace Zalbelor.Net.Ebook;

/// <summary>One chapter: HTML or plain text, with where its text starts in the source file.</summary>
public sealed record EbookChapter(string Id, string Title, string Body, bool IsHtml,
    LocatorScope Scope = default, int SourceBaseOffset = 0);

public sealed record EbookMetadata
{
    public required string Title { get; init; }
    public string? Author { get; init; }
    public byte[]? CoverImageData { get; init; }
    public EbookFormat Format { get; init; }
}

public static class EbookFormatExtensions
{
    /// <summary>Case-insensitive, with or without a leading dot; null for an extension no parser reads.</summary>
    public static EbookFormat? FromExtension(string ext) => ext.TrimStart('.').ToLowerInvariant() switch
    {
        "epub" => EbookFormat.Epub,
        "txt" => EbookFormat.Txt,
        "mobi" or "prc" or "pdb" or "azw" => EbookFormat.Mobi,
        "azw3" => EbookFormat.Azw3,
        "fb2" or "fbz" => EbookFormat.Fb2,
        "cbz" => EbookFormat.Cbz,
        _ => null,
    };
}

public static class EbookTitleText
{
    /// <summary>Drops control characters, folds whitespace runs into one space and trims.</summary>
    public static string Sanitize(string title)
    {
        if (string.IsNullOrEmpty(title)) return string.Empty;
        var sb = new StringBuilder(title.Length);
        var space = false;
        foreach (var c in title)
        {
            if (char.IsWhiteSpace(c)) { space = sb.Length > 0; continue; }
            if (char.IsControl(c) || c == '\uFEFF') continue;
            if (space) { sb.Append(' '); space = false; }
            sb.Append(c);
        }
        return sb.ToString();
    }
}
