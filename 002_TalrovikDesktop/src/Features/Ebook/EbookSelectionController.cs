using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Zalbelor.Net.Ebook.Reader;
using CommunityToolkit.Mvvm.ComponentModel;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Ebook;

/// Selection controller for the reader: the popup bar's highlight, note, copy and
/// web-search actions, plus the note preview shown while the caret rests on a note.
/// The chosen highlight style and color are persisted through SettingsStore.
public sealed partial class EbookSelectionController : ObservableObject
{
    /// <summary>
    /// Stored values are the RawValue spellings; a stored string that no longer parses falls back
    /// to the constructor defaults instead of failing.
    /// </summary>
    internal const string StyleKey = "ebook.highlight.style";
    internal const string ColorKey = "ebook.highlight.color";

    private readonly EbookReaderViewModel _model;
    private readonly EbookAnnotationStore _store;
    private readonly SettingsStore _settings;

    [ObservableProperty]
    private EbookSelection? _selection;
    [ObservableProperty]
    private EbookNoteDraft? _noteDraft;
    /// The note under the caret, shown as a transient preview panel; null hides it.
    [ObservableProperty]
    private BookAnnotation? _noteToPreview;
    [ObservableProperty]
    private HighlightStyle _style;
    [ObservableProperty]
    private HighlightColor _color;

    public EbookSelectionController(
        EbookReaderViewModel model, EbookAnnotationStore store, SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(settings);
        _model = model;
        _store = store;
        _settings = settings;
        // Missing or invalid settings fall back to the defaults.
        _style = BookReaderEnumExtensions.HighlightStyleFrom(settings.GetString(StyleKey, "")) ?? HighlightStyle.Underline;
        // default is the HighlightColor member whose value is zero, so it is also the color used
        // when nothing is stored.
        _color = BookReaderEnumExtensions.HighlightColorFrom(settings.GetString(ColorKey, "")) ?? default;
    }

    /// <summary>
    /// Generated property hook: runs only when Style really changes, so setting the same style
    /// again never writes to the store.
    /// </summary>
    partial void OnStyleChanged(HighlightStyle value) =>
        _settings.SetString(StyleKey, BookReaderEnumExtensions.RawValue(value));

    partial void OnColorChanged(HighlightColor value) =>
        _settings.SetString(ColorKey, BookReaderEnumExtensions.RawValue(value));

    public void Clear() => Selection = null;

    /// A rendered-text selection mapped through the chapter source map to a source
    /// byte range, with the newline-flattened excerpt and the existing highlight (if
    /// any) that overlaps it.
    public void UpdateSelection(EbookTextRange renderedRange, Rect anchorRect)
    {
        // Empty or inverted selections close the popup bar instead of showing it with an empty
        // excerpt.
        if (renderedRange.Length <= 0)
        {
            Clear();
            return;
        }
        var chapterIndex = _model.CurrentChapterIndex;
        var renderedText = _model.RenderedTextFor(chapterIndex);
        // Rendered text can hold characters with no source bytes; a range made up only of those
        // maps to length zero and is dropped just below.
        var sourceRange = _model.SourceMapFor(chapterIndex)
            .SourceRangeForRendered(new RenderedTextRange(renderedRange.Location, renderedRange.Length));
        if (sourceRange.Length <= 0)
        {
            Clear();
            return;
        }
        // Clamping keeps Substring inside the rendered text even when the view reports a range
        // past its end, for example location 95, length 10 against 100 characters gives 95..100.
        var location = Math.Clamp(renderedRange.Location, 0, renderedText.Length);
        var length = Math.Clamp(renderedRange.Length, 0, renderedText.Length - location);
        // Newlines become spaces so the excerpt stays on one line in the bar, in notes and in
        // search queries.
        var excerpt = renderedText.Substring(location, length).Replace('\n', ' ');
        Selection = new EbookSelection(
            chapterIndex,
            renderedRange,
            sourceRange,
            excerpt,
            anchorRect,
            HitHighlight(sourceRange));
    }

    /// Text selection on a PDF page: the char range maps to the byte range the
    /// highlight annotations store (PdfTextLocator.ByteRange), the selected page text
    /// is the excerpt, and the overlapping highlight comes from the same hit test as
    /// the rendered-text path. The selection remembers its PDF page.
    public void UpdatePdfSelection(int pdfPageIndex, string pageText, int charLocation, int charLength, Rect anchorRect)
    {
        if (charLength <= 0 || string.IsNullOrEmpty(pageText)) { Clear(); return; }
        (int Start, int EndExclusive) bytes;
        // A null result means the char range cannot be turned into bytes, and then the selection
        // is cleared rather than stored with an empty range.
        if (PdfTextLocator.ByteRange(pageText, charLocation, charLength) is { } span) bytes = span; else { Clear(); return; }
        var location = Math.Clamp(charLocation, 0, pageText.Length);
        var length = Math.Clamp(charLength, 0, pageText.Length - location);
        var excerpt = pageText.Substring(location, length).Replace('\n', ' ');
        // ByteRange returns an end-exclusive pair, which SourceByteRange keeps as Start and End.
        var sourceRange = new SourceByteRange(bytes.Start, bytes.EndExclusive);
        Selection = new EbookSelection(
            _model.CurrentChapterIndex,
            new EbookTextRange(location, length),
            sourceRange,
            excerpt,
            anchorRect,
            HitHighlight(sourceRange, pdfPageIndex),
            pdfPageIndex);
    }

    /// On a layout chapter the caret's rendered index maps to a source byte offset;
    /// the note whose range contains it becomes NoteToPreview, a miss publishes null.
    public void HandleCaretMoved(int renderedIndex)
    {
        // Only a layout chapter can map the caret to a source offset; otherwise the current
        // preview is left as it is.
        if (_model.CurrentLayout is not AvaloniaEbookChapterLayout layout)
        {
            return;
        }
        var offset = layout.SourceOffsetForRendered(renderedIndex);
        // When notes overlap, the first one in VisibleAnnotations order wins. Annotations with no
        // Start or End are never matched.
        NoteToPreview = _store.VisibleAnnotations.FirstOrDefault(item =>
            item.Type == AnnotationType.Note
            && item.Locator.Start is { } start && item.Locator.End is { } endExclusive
            && offset >= start && offset < endExclusive);
    }

    /// <summary>
    /// Half-open overlap test: ranges that only touch, such as [0,5) and [5,9), do not count as
    /// overlapping.
    /// </summary>
    private BookAnnotation? HitHighlight(SourceByteRange source, int? page = null) =>
        _store.VisibleAnnotations.FirstOrDefault(a =>
            a.Type == AnnotationType.Highlight && a.Locator.Scope == _model.RangeLocator(source, page).Scope
            && a.Locator.Start is { } start && a.Locator.End is { } endExclusive
            && start < source.End && endExclusive > source.Start);

    public Task ApplyHighlightAsync(HighlightStyle style, HighlightColor color)
    {
        if (Selection is not { } selection)
        {
            return Task.CompletedTask;
        }
        // Setting these properties also saves them as the next default through the change hooks.
        Style = style;
        Color = color;
        // Captured before Clear drops the selection.
        var sourceRange = selection.SourceRange;
        var excerpt = selection.Excerpt;
        // The bar closes before the store call starts, so a slow or failing save does not keep the
        // bar open.
        Clear();
        return _store.AddHighlightAsync(sourceRange, excerpt, style, color, selection.PdfPageIndex);
    }

    public Task RemoveHighlightAsync()
    {
        if (Selection?.ExistingHighlight is not { } annotation)
        {
            return Task.CompletedTask;
        }
        // ExistingHighlight was taken when the selection was made, so it is the highlight that
        // overlapped at that time.
        Clear();
        return _store.DeleteAsync(annotation);
    }

    /// "新建笔记": hands the selection to the note popup editor as a fresh-note draft.
    public void StartNote()
    {
        if (Selection is not { } selection)
        {
            return;
        }
        // A null AnnotationId and a null ExistingLocator together mark a new note; EditNote sets
        // both from the annotation instead.
        NoteDraft = new EbookNoteDraft(
            AnnotationId: null,
            Excerpt: selection.Excerpt,
            SourceRange: selection.SourceRange,
            ExistingLocator: null,
            ContentHtml: "",
            PdfPageIndex: selection.PdfPageIndex);
        Clear();
    }

    /// Opens an existing note in the popup editor, seeded with its stored HTML and locator.
    public void EditNote(BookAnnotation annotation, string contentHtml)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        NoteDraft = new EbookNoteDraft(
            annotation.Id,
            annotation.Excerpt,
            SourceRange: null,
            ExistingLocator: annotation.Locator,
            ContentHtml: contentHtml ?? "");
    }

    public void CloseNoteEditor() => NoteDraft = null;

    /// The popup editor's 保存: stores the draft's note with the given HTML content.
    public Task SaveNoteAsync(string contentHtml)
    {
        if (NoteDraft is not { } draft)
        {
            return Task.CompletedTask;
        }
        // The draft is cleared before saving, so a second save while the first one is still
        // running does nothing.
        NoteDraft = null;
        return _store.SaveNoteAsync(draft.AnnotationId, draft.SourceRange, draft.ExistingLocator, draft.Excerpt, contentHtml ?? "", draft.PdfPageIndex);
    }

    /// Popup bar 复制: copies the selection's excerpt, closes the bar and shows a
    /// "已复制" toast.
    public void CopySelection(Action<string> setClipboard)
    {
        ArgumentNullException.ThrowIfNull(setClipboard);
        if (Selection is not { } selection)
        {
            return;
        }
        var excerpt = selection.Excerpt;
        // The bar closes before the clipboard write and the toast.
        Clear();
        setClipboard(excerpt);
        _model.Toast(L.T("已复制"), EbookToastKind.Success);
    }

    /// Popup bar 网络搜索: opens a Baidu search for the trimmed excerpt and closes
    /// the bar; blank selections do nothing.
    public void WebSearch(Action<string> open)
    {
        ArgumentNullException.ThrowIfNull(open);
        if (Selection is not { } selection)
        {
            return;
        }
        var query = selection.Excerpt.Trim();
        // A selection of only whitespace leaves the bar open and opens nothing.
        if (query.Length == 0)
        {
            return;
        }
        Clear();
        // The query is escaped so that characters such as & or # in the excerpt stay part of wd.
        open("https://www.baidu.com/s?wd=" + Uri.EscapeDataString(query));
    }

    /// Fire-and-forget tracked by the annotation store.
    public void Run(Task task) => _store.Forget(task);

    // "共 N 条" through the shared L.F template.
    internal static string CountText(int count) => L.F("共 {0} 条", count.ToString(System.Globalization.CultureInfo.InvariantCulture));
}
