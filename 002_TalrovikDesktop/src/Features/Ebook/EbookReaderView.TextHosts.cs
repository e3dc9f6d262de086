/*
 * Renders an ebook chapter's text in two ways: one paginated page drawn from a chapter layout that
 * has already been computed, or the whole chapter as a vertical scrolling stack. Both hosts cut
 * the text into selectable text blocks with inline images between them. At each image the anchor
 * character is dropped, and the break-newlines at the image's edges are trimmed. Each block
 * records where it starts, so a block-local selection or caret can be turned back into chapter
 * coordinates and raised through SelectionChanged or CaretMoved. Decorations paint on a canvas
 * behind the text. Apply compares its inputs with the cached values and rebuilds the blocks only
 * when they differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Ebook;

public partial class EbookReaderView : UserControl, IWindowChromeHost, IEbookPageCurlHost
{
    /// <summary>
    /// One page's surface, sized to the page. A canvas of highlights sits under a stack of text
    /// blocks. A selection maps to the chapter as page start + the block's offset within the page
    /// text + the block-local index.
    /// </summary>
    private sealed class EbookTextPage : Panel
    {
        private readonly Canvas _highlight = new();
        private readonly StackPanel _text = new();
        private AvaloniaEbookChapterLayout? _layout;
        /// <summary>
        /// Set to -1 here and by Reset while no page is shown.
        /// </summary>
        private int _page = -1;
        private Color _foreground;
        private Color _selection;
        private EbookPageSize _pageSize;
        /// <summary>
        /// Index in the page text where the body starts, after the title and any gap newline that
        /// was stripped. Text segments start counting from here.
        /// </summary>
        private int _bodyOffsetInPage;

        /// <summary>Fires when the user changes or clears the selection,
        /// with the selected range (chapter coordinates) and its bounds
        /// within the panel.</summary>
        public Action<EbookTextRange, Rect>? SelectionChanged { get; set; }

        /// <summary>Fires when a caret (collapsed selection) lands, with the
        /// character's index in chapter coordinates.</summary>
        public Action<int>? CaretMoved { get; set; }

        public EbookTextPage()
        {
            // Per-page coordinate space: some line box heights understate
            // their content, and the last page of the gap layouts takes
            // whatever is left — either way text must not paint over its
            // neighbour.
            ClipToBounds = true;
            // The highlight canvas is added before the text stack so the text paints over the
            // highlights.
            Children.Add(_highlight);
            Children.Add(_text);
        }

        /// <summary>
        /// Width and height are set on every call. The text is rebuilt only when the layout
        /// instance (compared by reference), the page, a colour or the size differs. Highlights are
        /// repainted every time, because decorations and the speech highlight can change while the
        /// text stays the same.
        /// </summary>
        public void Apply(AvaloniaEbookChapterLayout layout, int page, Color foreground, Color selection, EbookPageSize pageSize)
        {
            bool textChanged = !ReferenceEquals(_layout, layout) || _page != page || _foreground != foreground || _selection != selection || _pageSize != pageSize;
            _layout = layout;
            _page = page;
            _foreground = foreground;
            _selection = selection;
            _pageSize = pageSize;
            Width = pageSize.Width;
            Height = pageSize.Height;
            if (textChanged)
            {
                RebuildText();
            }
            RefreshHighlight();
        }

        /// <summary>
        /// Clearing _layout makes the next Apply rebuild, because a non-null layout no longer
        /// matches by reference.
        /// </summary>
        public void Reset()
        {
            _layout = null;
            _page = -1;
            _text.Children.Clear();
            _highlight.Children.Clear();
        }

        /// <summary>
        /// Clears the canvas and repaints from scratch. First come the decorations that fall on
        /// this page, using the layout's rects. Then, when a speech highlight is active, its rects
        /// come from HighlightRects for this page, painted in a single brush.
        /// </summary>
        public void RefreshHighlight()
        {
            _highlight.Children.Clear();
            var layout = _layout;
            if (layout is null)
            {
                return;
            }
            foreach (var decoration in layout.Decorations)
            {
                foreach (var rect in layout.RectsFor(decoration.Range, _page))
                {
                    EbookDecorationPainter.Paint(_highlight, rect, decoration);
                }
            }
            if (layout.CurrentHighlight is (var range, var color))
            {
                var brush = HighlightBrush(color);
                foreach (var rect in layout.HighlightRects(_page))
                {
                    EbookDecorationPainter.AddRect(_highlight, rect, brush);
                }
            }
        }

        /// <summary>
        /// A White base maps to white, and any other base to the fixed RGB (255, 204, 0). Both keep
        /// the highlight's alpha.
        /// </summary>
        private static SolidColorBrush HighlightBrush(EbookSpeechHighlight color) => new(
            color.Base == EbookSpeechHighlightBase.White ? Colors.White : Color.FromRgb(255, 204, 0),
            color.Alpha);

        /// <summary>
        /// Lays out the page as an optional title block at the top, then body segments with images
        /// between them. Example: the page text is "Intro\n\nBody" and the title length is 6. The
        /// title block shows "Intro", the body begins with '\n', so that newline is dropped and
        /// _bodyOffsetInPage becomes 7.
        /// </summary>
        private void RebuildText()
        {
            _text.Children.Clear();
            var layout = _layout;
            if (layout is null)
            {
                return;
            }
            string pageText = layout.PageText(_page);
            int titleLength = layout.TitleLengthOnPage(_page);
            var foreground = new SolidColorBrush(_foreground);
            var selection = new SolidColorBrush(_selection);
            if (titleLength > 0)
            {
                // Skip painting the gap's trailing newlines.
                string titleText = pageText[..titleLength].TrimEnd('\n');
                // The title block starts at the top of the page, so its offset within the page is
                // 0.
                _text.Children.Add(TrackSelection(
                    MakeBlock(titleText, layout.TitleFontSize, layout.TitleTypeface, layout.LineHeight, foreground, selection),
                    offsetInPage: 0));
            }
            string bodyText = pageText[titleLength..];
            _bodyOffsetInPage = titleLength;
            if (titleLength > 0 && bodyText.StartsWith('\n'))
            {
                // The gap boundary break IS the block gap; put the body back
                // at the page top instead of a body-line below it.
                bodyText = bodyText[1..];
                _bodyOffsetInPage += 1;
            }
            if (bodyText.Length == 0)
            {
                return;
            }
            // Image RenderedIndex values are chapter indices. Subtracting the page's start gives
            // the index within the page. When there is no character range, 0 is used.
            int pageStart = layout.CharacterRange(_page)?.Location ?? 0;
            var images = layout.ImagesOnPage(_page);
            int textFrom = _bodyOffsetInPage;
            // Images that fall before the current text position (for example, inside the title) or
            // past the page text are skipped. Example: the page starts at 1000 and an image is at
            // 1040. Text 7..40 is added, then the image, and the text resumes at 41 because the
            // image replaces its anchor character.
            foreach (var image in images)
            {
                int localStart = image.RenderedIndex - pageStart;
                if (localStart < textFrom || localStart >= pageText.Length)
                {
                    continue;
                }
                AddTextSegment(textFrom, localStart);
                AddImage(image);
                textFrom = localStart + 1;
            }
            AddTextSegment(textFrom, pageText.Length);

            // The block's offset is the trimmed start, so index 0 of the block lines up with
            // pageText[from].
            void AddTextSegment(int from, int to)
            {
                // Trim break-newlines: an image-terminated segment leaves one
                // at its end and the next segment one at its start, which
                // would stack with the image's own line height.
                while (from < to && pageText[from] == '\n')
                {
                    from++;
                }
                int end = to;
                while (end > from && pageText[end - 1] == '\n')
                {
                    end--;
                }
                if (end <= from)
                {
                    return;
                }
                var block = TrackSelection(
                    MakeBlock(pageText[from..end], layout.FontSize, layout.BodyTypeface, layout.LineHeight, foreground, selection),
                    offsetInPage: from);
                _text.Children.Add(block);
            }

            void AddImage(EbookInlineImageBox box)
            {
                // With no native image, an empty Border of the box height still holds the space
                // the layout gave the image. Neither element takes pointer input, so selection
                // drags pass over them.
                if (box.Image?.Native is not IImage native)
                {
                    _text.Children.Add(new Border { Height = box.Height, IsHitTestVisible = false });
                    return;
                }
                _text.Children.Add(new Image
                {
                    Source = native,
                    Width = box.Width,
                    Height = box.Height,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    IsHitTestVisible = false,
                });
            }
        }

        /// <summary>
        /// Reads _layout and _page when the event fires. Example: the page starts at 1200, the
        /// block offset is 7, and the selection runs 3..10. The result is the range (1210, 7),
        /// whose bounds are the union of the layout's rects for that range on this page. A
        /// collapsed selection raises CaretMoved only while the block has focus; otherwise nothing
        /// fires.
        /// </summary>
        private SelectableTextBlock TrackSelection(SelectableTextBlock block, int offsetInPage)
        {
            block.PropertyChanged += (_, e) =>
            {
                if (e.Property != SelectableTextBlock.SelectionStartProperty
                    && e.Property != SelectableTextBlock.SelectionEndProperty)
                {
                    return;
                }
                var layout = _layout;
                if (layout?.CharacterRange(_page) is not { } pageRange)
                {
                    return;
                }
                int start = pageRange.Location + offsetInPage;
                int min = Math.Min(block.SelectionStart, block.SelectionEnd);
                int max = Math.Max(block.SelectionStart, block.SelectionEnd);
                if (max > min)
                {
                    var chapterRange = new EbookTextRange(start + min, max - min);
                    SelectionChanged?.Invoke(chapterRange, UnionRect(layout.RectsFor(chapterRange, _page)));
                }
                else if (block.IsFocused)
                {
                    CaretMoved?.Invoke(start + min);
                }
            };
            return block;
        }

        /// <summary>
        /// An empty list gives the default rect: zero size at the origin.
        /// </summary>
        private static Rect UnionRect(IReadOnlyList<Rect> rects)
        {
            if (rects.Count == 0)
            {
                return default;
            }
            var bounds = rects[0];
            for (int i = 1; i < rects.Count; i++)
            {
                bounds = bounds.Union(rects[i]);
            }
            return bounds;
        }

        /// <summary>
        /// Builds a wrapping, left-aligned block with no context flyout. Selected text keeps its
        /// normal colour because the selection foreground is the same brush.
        /// </summary>
        private static SelectableTextBlock MakeBlock(
            string text,
            double fontSize,
            Typeface typeface,
            double lineHeight,
            IBrush foreground,
            IBrush selection)
        {
            var block = new SelectableTextBlock
            {
                Text = text,
                FontFamily = typeface.FontFamily,
                FontStyle = typeface.Style,
                FontWeight = typeface.Weight,
                FontStretch = typeface.Stretch,
                FontSize = fontSize,
                LineHeight = lineHeight,
                Foreground = foreground,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Left,
                SelectionBrush = selection,
                SelectionForegroundBrush = foreground,
                ContextFlyout = null,
            };
            // The paginator measured the page at this size: the app-wide font scale must not enlarge it.
            AppFontScale.SetFixed(block, TextElement.FontSizeProperty, fontSize);
            return block;
        }
    }

    private sealed partial class EbookScrollHost : ScrollViewer
    {
        /// <summary>
        /// Avalonia finds styles by this key, so the subclass picks up the stock ScrollViewer theme
        /// and template.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(ScrollViewer);

        private readonly StackPanel _stack = new() { Orientation = Orientation.Vertical };
        private readonly Canvas _decorations = new() { IsHitTestVisible = false };
        /// <summary>
        /// Each text block paired with the chapter index of its first character. Selection
        /// reporting and decoration painting both read it, in stack order.
        /// </summary>
        private readonly List<(SelectableTextBlock Block, int ChapterOffset)> _segments = [];
        /// <summary>
        /// False until the first Apply, so that first call always rebuilds.
        /// </summary>
        private bool _hasKey;
        private string _body = "";
        private int _chapterIndex = -1;
        private double _fontSize;
        private EbookFontFamily _fontFamily;
        private EbookLineSpacing _lineSpacing;
        private EbookTheme _theme;
        private IReadOnlyList<EbookInlineImage> _images = [];
        private Func<string, EbookPageImage>? _imageResolver;

        /// <summary>Fires when the user changes the text selection, with the
        /// selection in chapter coordinates and its bounds inside this
        /// viewport.</summary>
        public Action<EbookTextRange, Rect>? SelectionChanged { get; set; }

        /// <summary>Fires when a caret (collapsed selection) lands, with the
        /// character's index in chapter coordinates.</summary>
        public Action<int>? CaretMoved { get; set; }

        private IReadOnlyList<EbookTextDecoration> _decorationList = [];

        /// <summary>
        /// Both children of the overlay panel fill the same area. Turning off horizontal scrolling
        /// makes the content's width follow the viewport, so the blocks wrap instead of growing
        /// wider.
        /// </summary>
        public EbookScrollHost()
        {
            // The decorations sit BEHIND the stack, so the text paints over
            // the highlights.
            var overlay = new Panel();
            overlay.Children.Add(_decorations);
            overlay.Children.Add(_stack);
            Content = overlay;
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            // Scrolling moves the selection's on-screen bounds, so report it
            // again.
            ScrollChanged += (_, _) => ReportSelection();
            // LayoutUpdated fires often. The stale check keeps most of these calls down to a
            // reference comparison and a size comparison.
            LayoutUpdated += (_, _) => RepaintDecorationsIfStale();
        }

        /// <summary>Swaps the decoration overlays in place, without disturbing
        /// the text segments, where a full <see cref="Apply"/> would rebuild
        /// the whole chapter.</summary>
        public void SetDecorations(IReadOnlyList<EbookTextDecoration> decorations)
        {
            ArgumentNullException.ThrowIfNull(decorations);
            // Compared by reference, so a list changed in place under the same instance is not
            // repainted here.
            if (ReferenceEquals(_decorationList, decorations))
            {
                return;
            }
            _decorationList = decorations;
            RepaintDecorations();
        }

        // Layout can move the text without any call reaching here, and the
        // overlays are rebuilt only on change: repaint when either the list
        // or the size moved.
        private object? _paintedList;
        private Size _paintedSize;

        private void RepaintDecorationsIfStale()
        {
            if (ReferenceEquals(_paintedList, _decorationList)
                && _paintedSize == _stack.Bounds.Size)
            {
                return;
            }
            RepaintDecorations();
        }

        /// <summary>
        /// The list and size are recorded before the early returns. A pass at zero width still
        /// counts as painted, and the next size change triggers a repaint once layout gives the
        /// stack a width.
        /// </summary>
        private void RepaintDecorations()
        {
            _paintedList = _decorationList;
            _paintedSize = _stack.Bounds.Size;
            _decorations.Children.Clear();
            // Resolve each decoration against the segments' live geometry.
            if (_decorationList.Count == 0 || _stack.Bounds.Width <= 0)
            {
                return;
            }
            foreach (var (block, chapterOffset) in _segments)
            {
                var text = block.Text;
                if (string.IsNullOrEmpty(text) || block.Bounds.Width <= 0)
                {
                    continue;
                }
                // Maps the block's content origin, inside its padding, into canvas space. A block
                // that cannot be translated is skipped.
                var where = block.TranslatePoint(
                    new Point(block.Padding.Left, block.Padding.Top), _decorations);
                if (where is not { } origin)
                {
                    continue;
                }
                var offset = new Vector(origin.X, origin.Y);
                var layout = block.TextLayout;
                foreach (var decoration in _decorationList)
                {
                    // Clips the decoration to the segment's chapter span, then hit-tests in
                    // block-local indices. Example: segment offset 500, text length 200,
                    // decoration 450..520. That clips to 500..520, and the hit test runs at (0,
                    // 20).
                    int start = Math.Max(decoration.Range.Location, chapterOffset);
                    int end = Math.Min(decoration.Range.End, chapterOffset + text.Length);
                    if (end <= start)
                    {
                        continue;
                    }
                    foreach (var rect in layout.HitTestTextRange(start - chapterOffset, end - start))
                    {
                        EbookDecorationPainter.Paint(_decorations, rect.Translate(offset), decoration);
                    }
                }
            }
        }

        /// <summary>
        /// Only the first segment, in stack order, that has a non-empty selection is reported. If
        /// no segment has one, nothing fires.
        /// </summary>
        private void ReportSelection()
        {
            foreach (var (block, chapterOffset) in _segments)
            {
                int start = Math.Min(block.SelectionStart, block.SelectionEnd);
                int end = Math.Max(block.SelectionStart, block.SelectionEnd);
                if (end > start)
                {
                    SelectionChanged?.Invoke(new EbookTextRange(chapterOffset + start, end - start),
                        SelectionRect(block, start, end - start));
                    return;
                }
            }
        }

        /// <summary>Bounds of the selection inside one segment, in this
        /// viewport's space.</summary>
        private Rect SelectionRect(SelectableTextBlock block, int start, int length)
        {
            // The hit-test rects are local to the block. Their union is moved into this viewport's
            // space. If that translation fails, the top-left stays in block coordinates.
            var rects = block.TextLayout.HitTestTextRange(start, length).ToList();
            if (rects.Count == 0)
            {
                return default;
            }
            var union = rects[0];
            for (int i = 1; i < rects.Count; i++)
            {
                union = union.Union(rects[i]);
            }
            return new Rect(block.TranslatePoint(union.TopLeft, this) ?? union.TopLeft, union.Size);
        }

        /// <summary>
        /// The rebuild key covers the text (compared ordinally), the chapter, the font size, the
        /// font family, the spacing and the theme. Images and the resolver are stored on every call
        /// but are not in the key, so they are used at the next rebuild.
        /// </summary>
        public void Apply(string text, int chapterIndex, double fontSize, EbookFontFamily fontFamily, EbookLineSpacing lineSpacing, EbookTheme theme, IReadOnlyList<EbookInlineImage> images, Func<string, EbookPageImage>? imageResolver)
        {
            bool keyChanged = !_hasKey
                || !string.Equals(_body, text, StringComparison.Ordinal)
                || _chapterIndex != chapterIndex
                || _fontSize != fontSize
                || _fontFamily != fontFamily
                || _lineSpacing != lineSpacing
                || _theme != theme;
            _hasKey = true;
            _body = text;
            _chapterIndex = chapterIndex;
            _fontSize = fontSize;
            _fontFamily = fontFamily;
            _lineSpacing = lineSpacing;
            _theme = theme;
            _images = images ?? [];
            _imageResolver = imageResolver;
            if (!keyChanged)
            {
                return;
            }
            // Only a key change invalidates the cached paint and rebuilds the
            // segments.
            _paintedList = null;
            Rebuild();
        }

        /// <summary>
        /// Line height is the font size times the spacing multiple. The theme's text colour is
        /// OR-ed with 0xFF000000 to make it fully opaque: for example, 0x333333 becomes 0xFF333333.
        /// </summary>
        private void Rebuild()
        {
            _stack.Children.Clear();
            _segments.Clear();
            var typeface = EbookFonts.Resolve(_fontFamily);
            double lineHeight = _fontSize * EbookSettingsMetrics.Multiple(_lineSpacing);
            var foreground = new SolidColorBrush(Color.FromUInt32(0xFF000000 | EbookSettingsMetrics.TextHex(_theme)));
            var selectionBrush = ThemeSelectionBrush(_theme);

            void AddTextSegment(int from, int to)
            {
                // Segment edges shed break-newlines; kept, they would put a
                // blank line at every image boundary. Offsets stay in chapter
                // coordinates.
                while (from < to && _body[from] == '\n')
                {
                    from++;
                }
                int end = to;
                while (end > from && _body[end - 1] == '\n')
                {
                    end--;
                }
                if (end <= from)
                {
                    return;
                }
                var block = new SelectableTextBlock
                {
                    Text = _body[from..end],
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Left,
                    ContextFlyout = null,
                    FontFamily = typeface.FontFamily,
                    FontStyle = typeface.Style,
                    FontWeight = typeface.Weight,
                    FontStretch = typeface.Stretch,
                    LineHeight = lineHeight,
                    Foreground = foreground,
                    SelectionBrush = selectionBrush,
                    SelectionForegroundBrush = foreground,
                };
                // Unlike the page host, which calls SetFixed, this block's font size goes through
                // AppFontScale.SetBase.
                AppFontScale.SetBase(block, TextElement.FontSizeProperty, _fontSize);
                TrackSelection(block, from);
                // The recorded offset is the trimmed start, in chapter coordinates, matching index
                // 0 of the block's text.
                _segments.Add((block, from));
                _stack.Children.Add(block);
            }

            void AddImage(EbookInlineImage image)
            {
                EbookPageImage? resolved = null;
                // An exception from the resolver is treated as a missing image.
                try
                {
                    resolved = _imageResolver?.Invoke(image.Src);
                }
                catch (Exception)
                {
                    resolved = null;
                }
                // A usable image must have a positive size and a native source. It is capped at
                // its own size and, being DownOnly, can shrink to fit the width but never grows.
                // Anything else becomes a blank spacer one line high.
                if (resolved is { Width: > 0, Height: > 0, Native: IImage native })
                {
                    _stack.Children.Add(new Image
                    {
                        Source = native,
                        MaxWidth = resolved.Width,
                        MaxHeight = resolved.Height,
                        Stretch = Stretch.Uniform,
                        StretchDirection = StretchDirection.DownOnly,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        IsHitTestVisible = false,
                    });
                }
                else
                {
                    _stack.Children.Add(new Border { Height = lineHeight, IsHitTestVisible = false });
                }
            }

            int cursor = 0;
            // Images are taken in index order. Any at or before an image already placed, or past
            // the end of the body, are skipped. Example: body length 100 and two images at 40. The
            // text 0..40 is added, then the first image, and the cursor moves to 41, so the second
            // image is dropped.
            foreach (var image in _images.OrderBy(i => i.RenderedIndex))
            {
                if (image.RenderedIndex < cursor || image.RenderedIndex >= _body.Length)
                {
                    continue;
                }
                AddTextSegment(cursor, image.RenderedIndex);
                AddImage(image);
                // Skip the anchor character itself.
                cursor = image.RenderedIndex + 1;
            }
            AddTextSegment(cursor, _body.Length);
        }

        /// <summary>
        /// Block-local indices plus the block's chapter offset give chapter positions. Bounds come
        /// from SelectionRect, in viewport space. A collapsed selection raises CaretMoved only
        /// while the block has focus.
        /// </summary>
        private void TrackSelection(SelectableTextBlock block, int chapterOffset)
        {
            block.PropertyChanged += (_, e) =>
            {
                if (e.Property != SelectableTextBlock.SelectionStartProperty
                    && e.Property != SelectableTextBlock.SelectionEndProperty)
                {
                    return;
                }
                int start = Math.Min(block.SelectionStart, block.SelectionEnd);
                int end = Math.Max(block.SelectionStart, block.SelectionEnd);
                if (end > start)
                {
                    SelectionChanged?.Invoke(new EbookTextRange(chapterOffset + start, end - start),
                        SelectionRect(block, start, end - start));
                }
                else if (block.IsFocused)
                {
                    CaretMoved?.Invoke(chapterOffset + start);
                }
            };
        }
    }
}
