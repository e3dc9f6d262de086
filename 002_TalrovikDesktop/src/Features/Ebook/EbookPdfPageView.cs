/*
 * Draws a rendered page scaled to fit and centred in the control, and keeps text boxes and
 * highlights in page coordinates, mapping them to the control on each render so they follow
 * resizes. A drag starts only once page text is set: pressing records the start, moving grows the
 * rectangle, and releasing converts it to page space, asks PdfTextLocator for the characters
 * inside and reports them through SelectionChanged. SetHighlights reads the current text's boxes,
 * so it must run after PageText is assigned.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Input;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// A PDF page: its rendered image with selectable text above it. Dragging over the page selects
/// the characters whose boxes fall inside the dragged rectangle; spoken-text highlights are drawn
/// over the image.
/// </summary>
public sealed class EbookPdfPageView : Avalonia.Controls.Control
{
    private IImage? _source;
    private PdfiumDocument.PdfPageText? _text;
    /// <summary>
    /// Null whenever no drag is in progress; the drag rectangle is kept in control coordinates.
    /// </summary>
    private Point? _dragStart;
    private Rect _dragRect;

    public int PageIndex { get; set; } = -1;

    /// <summary>Brush colour of the spoken-text highlight drawn over the page's rendered image.</summary>
    public IBrush HighlightBrush { get; set; } = new SolidColorBrush(Color.FromArgb(102, 255, 213, 79));

    public IImage? Source
    {
        get => _source;
        set { if (ReferenceEquals(_source, value)) return; _source = value; InvalidateVisual(); }
    }

    public PdfiumDocument.PdfPageText? PageText
    {
        get => _text;
        set { _text = value; ClearSelection(); }
    }

    /// <summary>
    /// Receives page index, the page's full text, start index, length and the drag rectangle in
    /// control coordinates.
    /// </summary>
    public Action<int, string, int, int, Rect>? SelectionChanged { get; set; }

    public Action? SelectionCleared { get; set; }

    /// <summary>
    /// Each index in a range picks one entry of text.Boxes; indices past the box count and boxes
    /// with zero width and height are skipped. Without page text the highlights are only cleared.
    /// </summary>
    public void SetHighlights(IEnumerable<(int Location, int Length)> ranges, IBrush brush)
    {
        _highlightRects.Clear();
        HighlightBrush = brush;
        if (_text is { } text)
        {
            foreach (var (location, length) in ranges)
            {
                for (var box = location;  box < location + length && box < text.Boxes.Count; box++)
                {
                    var rect = text.Boxes[box];
                    if (rect.Width > 0 || rect.Height > 0) _highlightRects.Add(rect);
                }
            }
        }
        InvalidateVisual();
    }

    public void ClearSelection()
    {
        _dragStart = null;
        _dragRect = default;
        InvalidateVisual();
    }

    private Rect ImageBounds()
    {
        // Page size comes from the measured text when it has one, else from the image's own size.
        var pageWidth = _text is { PageWidth: > 0, PageHeight: > 0 } text ? text.PageWidth : _source?.Size.Width ?? 0;
        var pageHeight = _text is { PageWidth: > 0, PageHeight: > 0 } measured ? measured.PageHeight : _source?.Size.Height ?? 0;
        if (pageWidth <= 0 || pageHeight <= 0 || Bounds.Width <= 0 || Bounds.Height <= 0) return default;

        // Example: a 612×792 page in a 400×800 control gives scale min(0.654, 1.01) = 0.654, an
        // image of 400×517.6 offset 141.2 down to centre it.
        var scale = Math.Min(Bounds.Width / pageWidth, Bounds.Height / pageHeight);
        var width = pageWidth * scale;
        var height = pageHeight * scale;
        return new Rect((Bounds.Width - width) / 2, (Bounds.Height - height) / 2, width, height);
    }

    private Rect PageFromControl(Rect rect)
    {
        var image = ImageBounds();
        if (image.Width <= 0 || _text is not { } text) return default;

        var xScale = text.PageWidth / image.Width;
        var yScale = text.PageHeight / image.Height;
        return new Rect((rect.X - image.X) * xScale, (rect.Y - image.Y) * yScale, rect.Width * xScale, rect.Height * yScale);
    }

    private Rect ControlFromPage(Rect rect)
    {
        var image = ImageBounds();
        if (image.Width <= 0 || _text is not { PageWidth: > 0, PageHeight: > 0 } text) return default;

        var xScale = image.Width / text.PageWidth;
        var yScale = image.Height / text.PageHeight;
        return new Rect(image.X + rect.X * xScale, image.Y + rect.Y * yScale, rect.Width * xScale, rect.Height * yScale);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (_text is null) return;
        _dragStart = e.GetPosition(this);
        _dragRect = default;
        SelectionCleared?.Invoke();
        // Capturing keeps move and release events coming even when the pointer leaves the control.
        e.Pointer.Capture(this);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_dragStart is not { } start) return;
        var point = e.GetPosition(this);
        _dragRect = new Rect(Math.Min(start.X, point.X), Math.Min(start.Y, point.Y), Math.Abs(point.X - start.X), Math.Abs(point.Y - start.Y));
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        e.Pointer.Capture(null);
        if (_dragStart is null || _text is not { } text) return;
        _dragStart = null;
        // Only when both sides are under 3 pixels is the gesture treated as a click, which drops
        // the selection.
        if (_dragRect.Width < 3 && _dragRect.Height < 3) { _dragRect = default; InvalidateVisual(); return; }
        // When characters are found, _dragRect is left in place so it stays drawn as the visible
        // selection.
        if (PdfTextLocator.CharacterRange(text.Boxes, PageFromControl(_dragRect)) is not (var location, var length)) { _dragRect = default; InvalidateVisual(); return; }
        SelectionChanged?.Invoke(PageIndex, text.Text, location, length, _dragRect);
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var image = ImageBounds();
        if (_source is { } source && image.Width > 0)
            context.DrawImage(source, new Rect(source.Size), image);

        foreach (var rect in _highlightRects)
        {
            // Conversion happens at draw time so highlights track the current layout.
            var screen = ControlFromPage(rect);
            if (screen.Width > 0 && screen.Height > 0) context.FillRectangle(HighlightBrush, screen);
        }
        if (_dragRect.Width > 0 && _dragRect.Height > 0)
            context.FillRectangle(new SolidColorBrush(Color.FromArgb(51, 47, 128, 237)), _dragRect);
    }
    private readonly List<Rect> _highlightRects = [];
}
