using Avalonia.Media;

namespace Talrovik.Desktop.Features.Ebook;

// A presentational mark over a range of characters, drawn in a given
// style, colour and opacity.
//
// A decoration is immutable and freely shared; the value itself is a
// plain record.
public readonly record struct EbookTextDecoration(
    EbookTextRange Range,
    EbookDecorationStyle Style,
    Color Color,
    double Opacity = 1.0);
