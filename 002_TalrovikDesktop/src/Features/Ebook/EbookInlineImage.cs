namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// One inline image found in a chapter's sanitised HTML, paired with its
/// character offset in the *rendered* string the reader draws. It carries
/// the image URL/src directly.
/// </summary>
public readonly record struct EbookInlineImage(int RenderedIndex, string Src);
