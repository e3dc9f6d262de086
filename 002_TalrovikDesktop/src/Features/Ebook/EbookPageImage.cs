namespace Talrovik.Desktop.Features.Ebook;

// A rasterised page: a native image handle and its display size.
public sealed record EbookPageImage(object Native, double Width, double Height);
