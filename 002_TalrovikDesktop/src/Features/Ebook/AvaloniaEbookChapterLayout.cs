/*
 * Splits a chapter's rendered text into pages. It lays the whole chapter out once with Avalonia's
 * TextLayout and closes a page at a line boundary once the next line would exceed the page height;
 * a line holding an inline image is stretched to the tallest image in it. The page ranges drive
 * the text queries, the binary-search page lookup and hit-testing. Hit-testing builds a separate
 * TextLayout per page on demand and caches it until Dispose. The speech highlight and the
 * decorations are stored state, and changing either raises HighlightChanged; source/rendered
 * offset conversions are passed to the source map.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Utilities;
using CoreSourceOffsetMap = Zalbelor.Net.Ebook.Reader.SourceOffsetMap;
using CoreSourceByteRange = Zalbelor.Net.Ebook.Reader.SourceByteRange;
using CoreRenderedTextRange = Zalbelor.Net.Ebook.Reader.RenderedTextRange;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>レイアウトを行単位でページ化した章</summary>
/// <remarks>Avalonia実装固有の<see cref="TextLayout"/>にだけ依存</remarks>
public sealed class AvaloniaEbookChapterLayout : IEbookChapterLayout, IDisposable
{
    /// <summary>
    /// Page cap: once BuildPages has this many pages it stops splitting and appends the remaining
    /// text to the last page.
    /// </summary>
    private const int MaxPages = 5000;
    private readonly EbookPageSize _pageSize;
    private readonly IReadOnlyList<EbookInlineImageBox> _images;
    private readonly List<EbookTextRange> _pages;
    /// <summary>
    /// Per-page layouts built lazily by PageLayout and owned by this object; Dispose disposes every
    /// one of them.
    /// </summary>
    private readonly Dictionary<int, TextLayout> _pageLayouts = [];
    private bool _disposed;
    /// <summary>
    /// True when the page width or height is not positive or the text is empty; such a layout has
    /// one page covering all text, and rectangle queries return nothing.
    /// </summary>
    private readonly bool _degenerate;

    /// <inheritdoc />
    public IReadOnlyList<EbookTextDecoration> Decorations { get; private set; } = Array.Empty<EbookTextDecoration>();

    internal AvaloniaEbookChapterLayout(
        string text,
        int titleLength,
        CoreSourceOffsetMap sourceMap,
        double fontSize,
        double lineHeight,
        Typeface bodyTypeface,
        Typeface titleTypeface,
        EbookPageSize pageSize,
        IReadOnlyList<EbookInlineImageBox>? images = null)
    {
        FullText = text;
        TitleLength = titleLength;
        SourceMap = sourceMap;
        FontSize = fontSize;
        // The title is drawn 6 points larger than the body, e.g. a body size of 16 gives a title
        // size of 22.
        TitleFontSize = fontSize + 6d;
        LineHeight = lineHeight;
        BodyTypeface = bodyTypeface;
        TitleTypeface = titleTypeface;
        _pageSize = pageSize;
        _images = images ?? [];
        _degenerate = pageSize.Width <= 0d || pageSize.Height <= 0d || text.Length == 0;
        // BuildPages reads TitleTypeface, TitleFontSize, LineHeight and _images, so every
        // assignment above must come before this line.
        _pages = _degenerate ? [new EbookTextRange(0, text.Length)] : BuildPages(text, titleLength, pageSize);
    }

    /// <summary>インライン画像を含むページ内の画像箱</summary>
    public IReadOnlyList<EbookInlineImageBox> ImagesOnPage(int page)
    {
        // An out-of-range page yields an empty list rather than an exception.
        if (CharacterRange(page) is not { } range) return [];
        var images = new List<EbookInlineImageBox>();
        images.AddRange(_images.Where(i => i.RenderedIndex >= range.Location && i.RenderedIndex < range.End));
        return images;
    }

    /// <summary>ページ内のindexまでに増えた高さ（画像が行の高さを超えた分だけを足す）</summary>
    private double ExtraHeightBefore(int indexInChapter, int page)
    {
        if (CharacterRange(page) is not { } range) return 0d;
        var extra = 0d;
        foreach (var image in _images)
        {
            // Only images on this page that come before indexInChapter count. Example: with
            // LineHeight 24, images of height 60 and 10 add 36 and 0, so extra is 36.
            if (image.RenderedIndex >= range.Location && image.RenderedIndex < indexInChapter)
            {
                // 行の高さ以下の画像は増やさない
                extra += Math.Max(0d, image.Height - LineHeight);
            }
        }
        return extra;
    }

    /// <inheritdoc />
    public string FullText { get; }

    /// <inheritdoc />
    public int PageCount => _pages.Count;

    /// <inheritdoc />
    public int TitleLength { get; }

    /// <inheritdoc />
    public CoreSourceOffsetMap SourceMap { get; }

    /// <inheritdoc />
    public double FontSize { get; }

    /// <inheritdoc />
    public double TitleFontSize { get; }

    /// <inheritdoc />
    public double LineHeight { get; }

    /// <inheritdoc />
    public Typeface BodyTypeface { get; }

    /// <inheritdoc />
    public Typeface TitleTypeface { get; }

    /// <inheritdoc />
    public (EbookTextRange Range, EbookSpeechHighlight Color)? CurrentHighlight { get; private set; }

    /// <inheritdoc />
    public event EventHandler? HighlightChanged;

    private List<EbookTextRange> BuildPages(string text, int titleLength, EbookPageSize pageSize)
    {
        // The whole chapter is laid out once at page width; only line lengths and heights are
        // needed, so the layout is disposed when splitting ends.
        using var layout = BuildLayout(text, titleLength, pageSize.Width);
        var pages = new List<EbookTextRange>();
        var pageStart = 0;
        var length = 0;
        var height = 0d;
        foreach (var line in layout.TextLines)
        {
            // Chapter index of this line's first character, since pageStart plus the lengths
            // already placed on this page sums every earlier line.
            var lineStart = pageStart + length;
            // 行に画像があれば、その高さまで行を広げる
            var lineHeight = Math.Max(line.Height, TallestImageIn(lineStart, lineStart + line.Length));
            // The length > 0 guard always places a page's first line, even one taller than the
            // page, so no page is empty. Example: with page height 100 and lines of 40, the third
            // line gives 120 > 100 and the page closes with two lines.
            if (length > 0 && height + lineHeight > pageSize.Height)
            {
                pages.Add(new EbookTextRange(pageStart, length));
                pageStart += length;
                length = 0;
                height = 0d;
                // After the cap, the remaining lines are neither measured nor placed; the code
                // after the loop appends them to the last page.
                if (pages.Count >= MaxPages) break;
            }
            height += lineHeight;
            length += line.Length;
        }
        // The trailing partial page is added only if the cap was not reached.
        if (pages.Count < MaxPages && length > 0)
        {
            pages.Add(new EbookTextRange(pageStart, length));
        }
        // A layout with no lines still yields one page spanning the whole text.
        if (pages.Count == 0)
        {
            pages.Add(new EbookTextRange(0, text.Length));
        }
        else if (pages[^1].End < text.Length)
        {
            // ページ数の上限で打ち切った章。残りの文字を最終ページに足す
            var last = pages[^1];
            // Extends the last page to the end of the text so that every character belongs to some
            // page.
            pages[^1] = new EbookTextRange(last.Location, text.Length - last.Location);
        }
        return pages;
    }

    /// <summary>[from, to)のレンダリング文字位置に挟まれた画像の最大高さ</summary>
    private double TallestImageIn(int from, int to)
    {
        var tallest = 0d;
        foreach (var image in _images)
        {
            // Half-open range: an image at index to belongs to the next line.
            if (image.RenderedIndex >= from && image.RenderedIndex < to)
            {
                tallest = Math.Max(tallest, image.Height);
            }
        }
        return tallest;
    }

    private TextLayout BuildLayout(string text, int titleLength, double maxWidth)
    {
        // Title properties cover the first titleLength characters; everything else uses the body
        // typeface and size passed to TextLayout. With no title, no override is given.
        IReadOnlyList<ValueSpan<TextRunProperties>>? spans = titleLength > 0
            ?
            [
                new ValueSpan<TextRunProperties>(0, titleLength, new GenericTextRunProperties(TitleTypeface, TitleFontSize, null, null, null, BaselineAlignment.Baseline, null, null)),
            ]
            : null;
        return new TextLayout(text, BodyTypeface, FontSize, Brushes.Black, textWrapping: TextWrapping.Wrap, textAlignment: TextAlignment.Left, textStyleOverrides: spans, lineHeight: LineHeight, maxWidth: maxWidth);
    }

    /// <inheritdoc />
    public EbookTextRange? CharacterRange(int page)
        => page >= 0 && page < _pages.Count ? _pages[page] : null;

    /// <inheritdoc />
    public string PageText(int page)
        => CharacterRange(page) is { } range ? FullText.Substring(range.Location, range.Length) : string.Empty;

    /// <inheritdoc />
    public int TitleLengthOnPage(int page)
    {
        // The title always occupies chapter indices [0, TitleLength).
        if (TitleLength <= 0 || CharacterRange(page) is not { } range)
        {
            return 0;
        }
        var end = Math.Min(range.End, TitleLength);
        // Example: with TitleLength 30, page [20, 50) gives end 30 and returns 10, while a page
        // starting at 40 gives 0.
        return end > range.Location ? end - range.Location : 0;
    }

    /// <inheritdoc />
    public int? PageContaining(int characterIndex)
    {
        if (_pages.Count == 0)
        {
            return null;
        }
        // A negative index maps to the first page; an index past the end is clamped to
        // FullText.Length.
        var clamped = Math.Clamp(characterIndex, 0, FullText.Length);
        var low = 0;
        var high = _pages.Count - 1;
        // The binary search relies on the pages being contiguous, ascending and non-overlapping,
        // as BuildPages produces them.
        while (low <= high)
        {
            var mid = (low + high) / 2;
            var range = _pages[mid];
            if (clamped < range.Location)
            {
                high = mid - 1;
            }
            else if (clamped >= range.End)
            {
                low = mid + 1;
            }
            else
            {
                return mid;
            }
        }
        // 章末尾（FullText.Length）はどのページにも含まれないので最終ページとする
        return _pages.Count - 1;
    }

    /// <inheritdoc />
    public void SetSpeechHighlight(EbookTextRange range, EbookSpeechHighlight color)
    {
        // An invalid range is ignored silently and raises no event.
        if (!IsValid(range))
        {
            return;
        }
        CurrentHighlight = (range, color);
        HighlightChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public void ClearSpeechHighlight(EbookTextRange range)
    {
        // The range is only validated, not compared with the current highlight, so any valid range
        // clears whatever highlight is set.
        if (!IsValid(range))
        {
            return;
        }
        CurrentHighlight = null;
        HighlightChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The range must be half-open and lie within FullText, so an empty range at the text end is
    /// accepted.
    /// </summary>
    private bool IsValid(EbookTextRange range)
        => range.Location >= 0 && range.Length >= 0 && range.End <= FullText.Length;

    /// <inheritdoc />
    /// <remarks>ハイライト範囲と<paramref name="page"/>の重なりを、TextLayout.HitTestTextRange による行矩形で返す。</remarks>
    public IReadOnlyList<Rect> HighlightRects(int page)
    {
        if (_disposed || _degenerate || CurrentHighlight is not { Range: var range }
            || CharacterRange(page) is not { } pageRange)
        {
            return [];
        }
        // Clips the highlight to the page; with no overlap, end <= start and nothing is returned.
        var start = Math.Max(range.Location, pageRange.Location);
        var end = Math.Min(range.End, pageRange.End);
        return end <= start ? [] : RectsFor(new EbookTextRange(start, end - start), page);
    }

    /// <inheritdoc />
    /// <remarks>HitTest で得た行矩形を返す。</remarks>
    public IReadOnlyList<Rect> RectsFor(EbookTextRange range, int page)
    {
        // A disposed or degenerate layout has no page layouts to hit-test, so it returns nothing.
        if (_disposed || _degenerate || CharacterRange(page) is not { } pageRange)
        {
            return [];
        }
        var start = Math.Max(range.Location, pageRange.Location);
        var end = Math.Min(range.End, pageRange.End);
        if (end <= start)
        {
            return [];
        }
        // 画像の無い章はHitTestTextRangeの結果をそのまま返す
        if (_images.Count == 0)
        {
            var direct = new List<Rect>();
            // The page layout holds only the page's text, so chapter indices are shifted to
            // page-relative offsets by subtracting pageRange.Location.
            direct.AddRange(PageLayout(page).HitTestTextRange(start - pageRange.Location, end - start));
            return direct;
        }
        // 画像の位置で範囲を区切り、各区切りの矩形を手前の画像が行の高さを超えた分だけ下げる
        var breaks = _images
            .Where(i => i.RenderedIndex >= pageRange.Location && i.RenderedIndex < pageRange.End)
            .Select(i => i.RenderedIndex)
            .Order()
            .ToList();
        var rects = new List<Rect>();
        var sliceStart = start;
        foreach (var index in breaks)
        {
            // Each image's own character is skipped: a slice ends at the image and the next one
            // starts after it. Example: range [10, 20) with an image at 14 gives slices [10, 14)
            // and [15, 20).
            if (index >= sliceStart && index < end)
            {
                AddRectsFor(sliceStart, index);
                sliceStart = index + 1;
            }
        }
        AddRectsFor(sliceStart, end);
        return rects;

        void AddRectsFor(int from, int to)
        {
            if (to <= from)
            {
                return;
            }
            // Rectangles of a slice are shifted down by the excess height of the images on this
            // page before the slice.
            var extra = ExtraHeightBefore(from, page);
            foreach (var rect in PageLayout(page).HitTestTextRange(from - pageRange.Location, to - from))
            {
                rects.Add(extra == 0d ? rect : rect.WithY(rect.Y + extra));
            }
        }
    }

    /// <inheritdoc />
    public void SetDecorations(IReadOnlyList<EbookTextDecoration> decorations)
    {
        // A null list throws; an empty list is allowed and clears the decorations.
        ArgumentNullException.ThrowIfNull(decorations);
        // 中身が同じなら何もしない
        if (Decorations.Count == decorations.Count && Decorations.SequenceEqual(decorations))
        {
            return;
        }
        // Copies the items into a new collection, so later changes to the caller's list do not
        // affect this layout.
        Decorations = [.. decorations];
        // Decorations share HighlightChanged with the speech highlight, so one handler redraws
        // both.
        HighlightChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    public int SourceOffsetForRendered(int index) => SourceMap.SourceOffsetForRendered(index);

    /// <inheritdoc />
    public CoreSourceByteRange SourceRangeForRendered(EbookTextRange range)
        => SourceMap.SourceRangeForRendered(new CoreRenderedTextRange(range.Location, range.Length));

    /// <inheritdoc />
    public EbookTextRange RenderedRangeForSource(CoreSourceByteRange range)
    {
        // Converts the map's rendered range into this feature's range type.
        var rendered = SourceMap.RenderedRangeForSource(range);
        return new EbookTextRange(rendered.Location, rendered.Length);
    }

    /// <inheritdoc />
    public int BlockStartForRendered(int index) => SourceMap.BlockStartForRendered(index);

    private TextLayout PageLayout(int page)
    {
        if (_pageLayouts.TryGetValue(page, out var cached))
        {
            return cached;
        }
        // The layout is built from the page text alone, with the title span cut to this page's
        // title characters, so hit-test offsets are page-relative.
        var text = PageText(page);
        var title = TitleLengthOnPage(page);
        var layout = BuildLayout(text, title, _pageSize.Width);
        _pageLayouts[page] = layout;
        return layout;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
        {
            return;
        }
        // Setting the flag makes later rectangle queries return empty results instead of building
        // new page layouts.
        _disposed = true;
        foreach (var layout in _pageLayouts.Values)
        {
            layout.Dispose();
        }
        _pageLayouts.Clear();
    }
}
