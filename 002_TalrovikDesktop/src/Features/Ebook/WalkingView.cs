/*
 * Immutable value types that carry ebook page dimensions, inline image sizes with their rendered
 * index, and a speech highlight with an alpha value.
 */
using Avalonia;

namespace Talrovik.Desktop.Features.Ebook;

public readonly record struct EbookPageSize(double Width, double Height)
{
    public static EbookPageSize Zero => new(0, 0);
    /// <summary>
    /// True only when both sides are exactly zero, so a page with one zero side still counts as
    /// sized.
    /// </summary>
    public bool IsZero => Width == 0 && Height == 0;
}

public readonly record struct EbookInlineImageBox(int RenderedIndex, EbookPageImage Image, double Width, double Height);

public readonly record struct EbookSpeechHighlight(EbookSpeechHighlightBase Base, double Alpha);
