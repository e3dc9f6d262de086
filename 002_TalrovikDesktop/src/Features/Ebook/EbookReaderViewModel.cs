/*
 * Drives an ebook reader screen. LoadAsync fetches the book: a PDF becomes an image book whose
 * pages are rendered on demand, and other formats arrive as text or image content. The paginator
 * lays out each chapter when it is first needed and caches the result by chapter index. The paging
 * methods move a chapter and page cursor, and PositionChanged then passes each move to auto-turn,
 * selection, progress reporting and annotations. Server assets arrive separately through
 * AttachReaderAssets and then BootstrapAssetsAsync. Saved progress is applied only once both the
 * document and the progress exist, so either load may finish first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Talrovik.Desktop.Localization;
using Zalbelor.Net.Ebook;
using Zalbelor.Net.Ebook.Reader;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// The reader's model: loads the book through the loader, lays chapters out into pages, turns
/// pages, and keeps progress, annotations and search history on the server once assets attach.
/// </summary>
public sealed partial class EbookReaderViewModel : ObservableObject, IEbookProgressHost, IDisposable
{
    /// <summary>Books above this size are not fetched.</summary>
    public const long SizeLimit = 200L * 1024 * 1024;

    private readonly IEbookLoader _loader;
    private readonly IEbookPaginator _paginator;
    private readonly IEbookImageDecoder _decoder;
    /// <summary>
    /// Set only by LoadPdfAsync. While it is non-null, pages render from it, search reads its page
    /// text and locators use the PDF format.
    /// </summary>
    private IEbookPdfDocument? _pdf;
    private readonly SettingsStore _store;
    /// <summary>
    /// Runs a callback on the UI thread. Every result of a background await is routed through it
    /// before observable state changes.
    /// </summary>
    private readonly Action<Action> _post;
    /// <summary>
    /// Per-chapter layout cache. Layout fills it lazily, and Relayout and Dispose dispose and empty
    /// it.
    /// </summary>
    private readonly Dictionary<int, IEbookChapterLayout> _layouts = new();
    /// <summary>
    /// Decoded image-book pages keyed by page index. A failed decode is stored as null, so that
    /// page is not decoded again.
    /// </summary>
    private readonly Dictionary<int, EbookPageImage?> _images = new();
    private readonly EbookProgressReporter _progress;
    /// <summary>
    /// Progress read from the server, held until RestoreProgress can apply it. RestoreProgress
    /// clears it, so it is applied only once.
    /// </summary>
    private ReadingProgress? _savedProgress;
    private bool _disposed;

    [ObservableProperty] private EbookDocument? _document;
    [ObservableProperty] private EbookImageBook? _imageBook;
    [ObservableProperty] private int _currentChapterIndex;
    [ObservableProperty] private int _currentPageInChapter;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _assetsAvailable;
    [ObservableProperty] private BookFileInfo? _serverFile;
    [ObservableProperty] private EbookReaderPanel? _activePanel;
    [ObservableProperty] private bool _showSettings;
    [ObservableProperty] private bool _showBookInfo;
    [ObservableProperty] private bool _tocAscending = true;
    [ObservableProperty] private string _searchQuery = "";
    [ObservableProperty] private string _activeSearchQuery = "";
    [ObservableProperty] private IReadOnlyList<EbookSearchHit> _searchResults = Array.Empty<EbookSearchHit>();
    [ObservableProperty] private IReadOnlyList<string> _searchHistory = Array.Empty<string>();
    [ObservableProperty] private string? _toastMessage;
    [ObservableProperty] private EbookToastKind _toastKind;
    /// <summary>
    /// Default page size. Assigning a new size triggers OnPageSizeChanged and a full relayout.
    /// </summary>
    [ObservableProperty] private EbookPageSize _pageSize = new(560, 760);

    public EbookReaderViewModel(IEbookLoader loader, IEbookPaginator paginator, IEbookImageDecoder decoder,
        SettingsStore settings, FileItem item, Action<Action>? postToUi = null)
    {
        ArgumentNullException.ThrowIfNull(loader);
        ArgumentNullException.ThrowIfNull(paginator);
        ArgumentNullException.ThrowIfNull(decoder);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(item);
        _loader = loader;
        _paginator = paginator;
        _decoder = decoder;
        _store = settings;
        // Without a post callback, posted actions run inline on whatever thread posts them.
        _post = postToUi ?? (a => a());
        Item = item;
        Settings = EbookSettings.Load(settings);
        Annotations = new EbookAnnotationStore(this);
        // Selection takes the annotation store, so Annotations must be built first. Each helper
        // gets this model as its host.
        Selection = new EbookSelectionController(this, Annotations, settings);
        AutoTurn = new EbookAutoTurnController(this);
        _progress = new EbookProgressReporter(this);
    }

    public FileItem Item { get; }
    public EbookSettings Settings { get; }
    public EbookAnnotationStore Annotations { get; }
    public EbookSelectionController Selection { get; }
    public EbookAutoTurnController AutoTurn { get; }
    public EbookAutoTurnController? ActiveAutoTurn => AutoTurn;
    public EbookSpeechViewModel? Speech { get; private set; }
    public IEbookPageCurlHost? CurlHost { get; set; }
    /// <summary>
    /// Null until AttachReaderAssets runs. BootstrapAssetsAsync checks for that before using it.
    /// </summary>
    public BookReaderService ReaderService { get; private set; } = null!;
    public string PickCode => Item.PickCode ?? "";
    public string ShareId => "";
    public EbookSpeechHighlight SpeechHighlight { get; } = new(EbookSpeechHighlightBase.SystemYellow, 0.35);

    public bool IsImageBook => ImageBook != null;
    /// <summary>
    /// An image book counts as one chapter. With nothing loaded the count is 0.
    /// </summary>
    public int ChapterCount => ImageBook != null ? 1 : Document?.Chapters.Count ?? 0;
    public string CurrentChapterTitle => ImageBook?.Title ?? (Document is { } d && CurrentChapterIndex < d.Chapters.Count ? d.Chapters[CurrentChapterIndex].Title : "");
    public int PageNoForServer => CurrentPageInChapter + 1;
    public ReadingMode CurrentReadingMode => Settings.PageMode == EbookPageMode.Scroll ? ReadingMode.Scroll : ReadingMode.Paged;
    /// <summary>
    /// Pages are paired only in paginated modes. Step is the number of pages one turn advances: 2
    /// for a spread, otherwise 1.
    /// </summary>
    public bool TwoUp => Settings.Columns == EbookColumns.Two && EbookSettingsMetrics.IsPaginated(Settings.PageMode);
    int Step => TwoUp ? 2 : 1;
    public IEbookChapterLayout? CurrentLayout => Layout(CurrentChapterIndex);
    public int CurrentChapterPageCount => ImageBook?.PageCount ?? CurrentLayout?.PageCount ?? 0;
    /// <summary>
    /// True while a further page or spread remains in this chapter, or while a later chapter
    /// exists.
    /// </summary>
    public bool CanNextPage => CurrentPageInChapter + Step < CurrentChapterPageCount || CurrentChapterIndex + 1 < ChapterCount;
    public bool CanPrevPage => CurrentPageInChapter > 0 || CurrentChapterIndex > 0;
    /// <summary>
    /// PDFs show their file extension, text books their metadata format, and image books fall back
    /// to CBZ.
    /// </summary>
    public string FormatBadge => (_pdf != null ? Item.Ext : Document?.Metadata.Format.ToString() ?? (IsImageBook ? "CBZ" : Item.Ext)).ToUpperInvariant();

    /// <summary>
    /// No panels are offered before a document loads. Without server assets, only the table of
    /// contents and search are offered.
    /// </summary>
    public IReadOnlyList<EbookReaderPanel> AvailablePanels => Document == null
        ? Array.Empty<EbookReaderPanel>()
        : AssetsAvailable ? Enum.GetValues<EbookReaderPanel>() : [EbookReaderPanel.Toc, EbookReaderPanel.Search];

    /// <summary>
    /// Finished chapters plus the share of the current chapter read through the end of the visible
    /// page or spread. Example: chapter index 2 of 4 chapters, page index 4 of 10, single column
    /// gives (2 + 5/10) / 4 = 0.625.
    /// </summary>
    public double ProgressFraction => ChapterCount == 0 ? 0
        : (CurrentChapterIndex + (CurrentChapterPageCount == 0 ? 0 : (double)Math.Min(CurrentPageInChapter + Step, CurrentChapterPageCount) / CurrentChapterPageCount)) / ChapterCount;
    /// <summary>
    /// Uses the same end-of-view rule for the current chapter alone. Example: two-up at page index
    /// 8 of 9 pages gives min(10, 9) / 9, which is 100.
    /// </summary>
    public double ChapterProgressPercent => CurrentChapterPageCount == 0 ? 0
        : 100d * Math.Min(CurrentPageInChapter + Step, CurrentChapterPageCount) / CurrentChapterPageCount;

    // ---------------- 加载 ----------------

    public void Load() => _ = LoadAsync();

    public async Task LoadAsync()
    {
        IsLoading = true;
        ErrorMessage = null;
        try
        {
            // PDFs go through LoadPdfAsync, and every other format goes through the loader with
            // the size limit. The awaits do not resume on the UI context, so every state change
            // below is posted.
            var content = Item.Ext.Equals("pdf", StringComparison.OrdinalIgnoreCase)
                ? await LoadPdfAsync().ConfigureAwait(false)
                : await _loader.LoadContentAsync(PickCode, Item.Ext, SizeLimit, Item.Name).ConfigureAwait(false);
            _post(() =>
            {
                // A text result sets only Document. An image result also gets a synthetic
                // one-chapter Document, so the table of contents, search and position code have a
                // document to read.
                if (content is EbookContent.Text text) Document = text.Document;
                else if (content is EbookContent.Images images)
                {
                    ImageBook = images.ImageBook;
                    Document = new EbookDocument
                    {
                        Metadata = new EbookMetadata { Title = images.ImageBook.Title, Format = EbookFormat.Cbz },
                        Chapters = [new EbookChapter("cbz", images.ImageBook.Title, "", false)],
                        Toc = [],
                    };
                }
                IsLoading = false;
                // Applies server progress if BootstrapAssetsAsync already delivered it; otherwise
                // that call applies it later.
                RestoreProgress();
                PositionChanged();
            });
        }
        catch (Exception ex)
        {
            // A failure surfaces only as ErrorMessage, and no document is set.
            _post(() => { IsLoading = false; ErrorMessage = ex.Message; });
        }
    }

    /// <summary>A PDF reads as an image book whose pages PDFium renders when shown.</summary>
    private async Task<EbookContent> LoadPdfAsync()
    {
        // The whole file is downloaded, capped by SizeLimit. If the decoder cannot open it, the
        // book is reported as corrupted.
        var data = await _loader.DownloadDataAsync(PickCode, Item.Ext, SizeLimit).ConfigureAwait(false);
        _pdf = _decoder.OpenPdf(data) ?? throw EbookParseException.Corrupted(Item.Name);
        // Each page gets an empty byte array, because Image renders PDF pages from _pdf rather
        // than decoding these bytes.
        return new EbookContent.Images(new EbookImageBook(Path.GetFileNameWithoutExtension(Item.Name), Enumerable.Repeat(Array.Empty<byte>(), _pdf.PageCount).ToArray()));
    }

    /// <summary>
    /// Must be called before BootstrapAssetsAsync, which returns without doing anything while no
    /// service is attached.
    /// </summary>
    public void AttachReaderAssets(BookReaderService service) => ReaderService = service ?? throw new ArgumentNullException(nameof(service));

    public void AttachSpeech(EbookSpeechViewModel speech) => Speech = speech;

    /// <summary>Reads progress, annotations and search history; without them the reader still opens.</summary>
    public async Task BootstrapAssetsAsync()
    {
        // With no service or no pick code there are no server assets, and the reader keeps working
        // without them.
        if (ReaderService is null || string.IsNullOrEmpty(PickCode)) return;
        try
        {
            var init = await ReaderService.InitReaderAsync(PickCode).ConfigureAwait(false);
            _post(() =>
            {
                ServerFile = init.File;
                SearchHistory = init.SearchHistory.Select(h => h.Keyword).ToList();
                _savedProgress = init.Progress;
                // Setting AssetsAvailable opens every panel and lets RunSearch save search
                // history.
                AssetsAvailable = true;
                Annotations.Bootstrap(init);
                RestoreProgress();
                PositionChanged();
            });
        }
        catch (Exception ex)
        {
            // An asset failure is only logged, and the book stays readable.
            _post(() => LogAssetWarning(L.F("阅读资产加载失败：{0}", ex.Message)));
        }
    }

    /// <summary>Goes to the saved chapter and the page holding the saved offset, once both the book and the progress are in.</summary>
    private void RestoreProgress()
    {
        // Called after both the book load and the asset load; it acts only once both the document
        // and the saved progress exist.
        if (_savedProgress is not { } p || Document == null) return;
        // Cleared before it is applied, so later calls do not jump back to the saved place.
        _savedProgress = null;
        // The saved chapter index is clamped into range. Example: index 12 in a 5-chapter book
        // gives 4.
        var chapter = (int)Math.Clamp(p.ChapterIndex, 0, Math.Max(0, ChapterCount - 1));
        CurrentChapterIndex = chapter;
        // Image books keep the page index directly in the locator scope.
        if (IsImageBook) { CurrentPageInChapter = AlignPage(p.Locator.Scope.PageIndex); return; }
        var page = 0;
        if (Layout(chapter) is { } layout && p.Locator.Offset is { } offset)
        {
            var map = layout.SourceMap;
            // When the map has runs, the saved value is a source offset and is converted to a
            // rendered index. Without runs the two indices are the same.
            var rendered = map.Runs.Count > 0 ? map.RenderedIndexForSource(offset) : offset;
            // If no page holds the offset, the reader falls back to the first page.
            page = layout.PageContaining(rendered) ?? 0;
        }
        CurrentPageInChapter = AlignPage(page);
    }

    // ---------------- 排版 ----------------

    public IEbookChapterLayout? Layout(int chapterIndex)
    {
        // Image books have no text layout. Out-of-range indices return null rather than throwing.
        if (IsImageBook || Document is not { } doc || chapterIndex < 0 || chapterIndex >= doc.Chapters.Count) return null;
        if (_layouts.TryGetValue(chapterIndex, out var cached)) return cached;
        // Laid out with the current settings and page size, and cached until the next relayout.
        var layout = _paginator.Layout(doc.Chapters[chapterIndex], Settings, PageSize, ResolveImage);
        _layouts[chapterIndex] = layout;
        return layout;
    }

    internal EbookPageImage? ResolveImage(string src)
        => Document?.ImageData(src) is { } data ? _decoder.Decode(data) : null;

    /// <summary>The decoded page of an image book, or null past its end or when it cannot decode.</summary>
    public EbookPageImage? Image(int page)
    {
        if (ImageBook is not { } book || page < 0 || page >= book.PageCount) return null;
        if (!_images.TryGetValue(page, out var image))
        {
            // PDF pages render from the open PDF, and other pages decode their bytes. Any
            // exception becomes a cached null.
            try { image = _pdf?.RenderPage(page) ?? _decoder.Decode(book.Pages[page]); } catch (Exception) { image = null; }
            _images[page] = image;
        }
        return image;
    }

    /// <summary>The text layer of a PDF page, or null for other books.</summary>
    public PdfiumDocument.PdfPageText? PageText(int page) => _pdf?.LoadPageText(page);

    public string? RenderedTextFor(int chapterIndex) => Layout(chapterIndex)?.FullText;

    public SourceOffsetMap SourceMapFor(int chapterIndex) => Layout(chapterIndex)?.SourceMap ?? SourceOffsetMap.Empty;

    /// <summary>Characters on the visible page or spread.</summary>
    public EbookTextRange? VisibleCharacterRange()
    {
        if (CurrentLayout is not { } layout || layout.CharacterRange(CurrentPageInChapter) is not { } left) return null;
        // In two-up the range runs from the start of the left page to the end of the right page.
        // Example: left at 100 and right at 400 with length 150 give location 100 and length 450.
        if (TwoUp && layout.CharacterRange(CurrentPageInChapter + 1) is { } right)
            return new EbookTextRange(left.Location, right.Location + right.Length - left.Location);
        return left;
    }

    /// <summary>Settings were changed: they are saved and every chapter is laid out again at the same place.</summary>
    public void SettingsChanged()
    {
        // Settings are saved first and the layout rebuilt second. The notification then makes
        // bindings reread the same settings object.
        Settings.Save(_store);
        Relayout();
        OnPropertyChanged(nameof(Settings));
    }

    /// <summary>Lays the book out again for a new page size, keeping the first visible character on screen.</summary>
    partial void OnPageSizeChanged(EbookPageSize value) => Relayout();

    private void Relayout()
    {
        // The anchor is captured before the cache is cleared, because VisibleCharacterRange reads
        // the old layout.
        var anchor = VisibleCharacterRange()?.Location;
        foreach (var layout in _layouts.Values) (layout as IDisposable)?.Dispose();
        _layouts.Clear();
        // CurrentLayout builds the chapter afresh, and the page holding the anchor is shown.
        // Without an anchor the old page is clamped. Example: page 30 with 20 pages becomes 19, or
        // 18 in two-up.
        if (anchor is { } a && CurrentLayout?.PageContaining(a) is { } page) CurrentPageInChapter = AlignPage(page);
        else CurrentPageInChapter = AlignPage(Math.Min(CurrentPageInChapter, Math.Max(0, CurrentChapterPageCount - 1)));
        PositionChanged();
    }

    /// <summary>
    /// In two-up an odd page drops to the even page before it, so 5 becomes 4. Negative pages
    /// become 0.
    /// </summary>
    public int AlignPage(int page) => Math.Max(0, TwoUp ? page - page % 2 : page);

    // ---------------- 翻页 ----------------

    public void NextPage()
    {
        // Stays in the chapter while a full step fits. Otherwise it moves to the next chapter's
        // first page. At the book's end nothing changes and no notification fires.
        if (CurrentPageInChapter + Step < CurrentChapterPageCount) CurrentPageInChapter += Step;
        else if (CurrentChapterIndex + 1 < ChapterCount) GoTo(CurrentChapterIndex + 1, 0);
        else return;
        PositionChanged();
    }

    public void PrevPage()
    {
        // Moves back one step without going below 0. From a chapter's first page it moves to the
        // previous chapter's last aligned page.
        if (CurrentPageInChapter > 0) CurrentPageInChapter = Math.Max(0, CurrentPageInChapter - Step);
        else if (CurrentChapterIndex > 0)
        {
            // The index changes first, so CurrentChapterPageCount on the next line refers to the
            // previous chapter.
            CurrentChapterIndex--;
            CurrentPageInChapter = AlignPage(Math.Max(0, CurrentChapterPageCount - 1));
        }
        else return;
        PositionChanged();
    }

    /// <summary>Turns through the curl host when one plays the motion; otherwise turns at once.</summary>
    public void TurnPage(bool forward)
    {
        // Checked before the curl host is asked, so no curl plays at either end of the book.
        if (forward ? !CanNextPage : !CanPrevPage) return;
        // When the host accepts the curl, the method returns and the turn is left to the host. If
        // the host declines, the page turns at once.
        if (CurlHost is { } host && Settings.PageMode == EbookPageMode.Flip && host.PlayCurl(forward)) return;
        if (forward) NextPage(); else PrevPage();
    }

    /// <summary>The chapter and left page a turn would land on, or null at either end.</summary>
    public (int Chapter, int Page)? PeekSpread(bool forward)
    {
        if (forward)
        {
            if (CurrentPageInChapter + Step < CurrentChapterPageCount) return (CurrentChapterIndex, CurrentPageInChapter + Step);
            return CurrentChapterIndex + 1 < ChapterCount ? (CurrentChapterIndex + 1, 0) : null;
        }
        if (CurrentPageInChapter > 0) return (CurrentChapterIndex, Math.Max(0, CurrentPageInChapter - Step));
        if (CurrentChapterIndex == 0) return null;
        // Builds the previous chapter's layout if needed. If there is no layout, one page is
        // assumed and the turn lands on page 0.
        return (CurrentChapterIndex - 1, AlignPage(Math.Max(0, (Layout(CurrentChapterIndex - 1)?.PageCount ?? 1) - 1)));
    }

    public void NextChapter()
    {
        if (CurrentChapterIndex + 1 >= ChapterCount) return;
        GoTo(CurrentChapterIndex + 1, 0);
        PositionChanged();
    }

    public void PrevChapter()
    {
        if (CurrentChapterIndex == 0) return;
        GoTo(CurrentChapterIndex - 1, 0);
        PositionChanged();
    }

    /// <summary>Wheel input in paged modes: a settled gesture turns one page in its direction.</summary>
    public void HandleScroll(double deltaX, double deltaY, EbookScrollPhase phase)
    {
        // The axis with the larger magnitude decides, and a tie goes to vertical. A negative delta
        // turns forward and a positive one turns back.
        var delta = Math.Abs(deltaY) >= Math.Abs(deltaX) ? deltaY : deltaX;
        if (delta == 0) return;
        TurnPage(delta < 0);
    }

    /// <summary>
    /// Sets the position without any notification; each caller follows it with PositionChanged.
    /// </summary>
    private void GoTo(int chapter, int page)
    {
        CurrentChapterIndex = chapter;
        CurrentPageInChapter = AlignPage(page);
    }

    /// <summary>Everything that follows a move: progress save, annotation refresh, listeners.</summary>
    private void PositionChanged()
    {
        // These computed properties depend on the position, so their change notifications are
        // raised by hand.
        OnPropertyChanged(nameof(CanNextPage));
        OnPropertyChanged(nameof(CanPrevPage));
        OnPropertyChanged(nameof(CurrentChapterPageCount));
        AutoTurn.PositionDidChange();
        // Without a document, only navigation state and auto-turn are updated.
        if (Document == null) return;
        Selection.Clear();
        // FlushProgressAsync forces any pending write of this move.
        _progress.NoteMoved();
        Annotations.RefreshCurrentPosition();
    }

    /// <summary>Writes pending progress now (window closing, tests).</summary>
    public Task FlushProgressAsync() => _progress.FlushAsync();

    // ---------------- 目录 ----------------

    public IReadOnlyList<TocNode> FlattenedToc()
    {
        var list = new List<TocNode>();
        // Walks depth-first, so each node comes before its children.
        void Walk(IEnumerable<TocNode> nodes) { foreach (var n in nodes) { list.Add(n); Walk(n.Children); } }
        Walk(Document?.Toc ?? []);
        // A book without a table of contents lists its chapters.
        if (list.Count == 0 && Document is { } doc && !IsImageBook)
            list.AddRange(doc.Chapters.Select((c, i) => new TocNode { Title = c.Title, ChapterIndex = i, Level = 0 }));
        return list;
    }

    public IReadOnlyList<TocNode> OrderedToc()
    {
        var toc = FlattenedToc();
        // The descending order is the flattened list reversed, so children come before their
        // parents.
        return TocAscending ? toc : toc.Reverse().ToList();
    }

    public void ToggleTocOrder() => TocAscending = !TocAscending;

    public void SelectTocEntry(TocNode entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Entries that point outside the book are ignored.
        if (entry.ChapterIndex < 0 || entry.ChapterIndex >= ChapterCount) return;
        GoTo(entry.ChapterIndex, 0);
        // Choosing an entry closes the panel.
        ActivePanel = null;
        PositionChanged();
    }

    /// <summary>The active entry is the last one at or before the current chapter.</summary>
    public bool IsTocEntryActive(TocNode node)
        => FlattenedToc().LastOrDefault(n => n.ChapterIndex <= CurrentChapterIndex) is { } active && active.Id == node.Id;

    /// <summary>
    /// The title is sanitized, then converted to the reader's Chinese variant.
    /// </summary>
    public string ChapterTitleText(string title)
        => ChineseVariantConverter.Convert(EbookTitleText.Sanitize(title), Settings.ChineseVariant);

    // ---------------- 面板 ----------------

    public void TogglePanel(EbookReaderPanel panel) => ActivePanel = ActivePanel == panel ? null : panel;
    public void SelectPanel(EbookReaderPanel panel) => ActivePanel = panel;
    public void ClosePanel() => ActivePanel = null;
    public void ToggleSettingsPanel() => ShowSettings = !ShowSettings;
    public void ShowBookInfoSheet() => ShowBookInfo = true;
    public void CloseBookInfoSheet() => ShowBookInfo = false;
    public void ToggleSpeech() => Speech?.Toggle();

    // ---------------- 搜索 ----------------

    public bool ShowSearchHistory => ActiveSearchQuery.Length == 0;

    public void SubmitToolbarSearch(string query)
    {
        SearchQuery = query;
        // Opens the search panel and runs the search at once.
        ActivePanel = EbookReaderPanel.Search;
        RunSearch();
    }

    public void UseSearchHistory(string keyword) => SubmitToolbarSearch(keyword);

    /// <summary>Finds the query in every chapter's laid-out text, or every PDF page's text (case-insensitive), and records it in the search history.</summary>
    public void RunSearch()
    {
        // The trimmed query is what gets saved to history; the converted needle is what gets
        // matched.
        var query = SearchQuery.Trim();
        // The laid-out text is converted to the reader's Chinese variant; PDF page text is not.
        var needle = _pdf == null ? ChineseVariantConverter.Convert(query, Settings.ChineseVariant) : query;
        ActiveSearchQuery = needle;
        // ShowSearchHistory depends on ActiveSearchQuery, so its notification is raised by hand.
        OnPropertyChanged(nameof(ShowSearchHistory));
        // An empty query, an image book that is not a PDF, or an unloaded book clears the results.
        if (query.Length == 0 || (IsImageBook && _pdf == null) || Document is not { } doc) { SearchResults = Array.Empty<EbookSearchHit>(); return; }
        var hits = new List<EbookSearchHit>();
        // Walks PDF pages or chapters. Both loops stop at 500 hits in total.
        for (var i = 0; i < (_pdf?.PageCount ?? doc.Chapters.Count) && hits.Count < 500; i++)
        {
            // Chapters are laid out on demand to get their text.
            var text = (_pdf != null ? _pdf.LoadPageText(i)?.Text : RenderedTextFor(i)) ?? "";
            // Each next search starts past the previous match, so matches do not overlap.
            for (var at = text.IndexOf(needle, StringComparison.OrdinalIgnoreCase); at >= 0 && hits.Count < 500;
                 at = text.IndexOf(needle, at + needle.Length, StringComparison.OrdinalIgnoreCase))
            {
                var start = Math.Max(0, at - 20);
                // The snippet runs from 20 characters before the match to 40 after it, clipped to
                // the text, with newlines flattened. Example: a 5-letter hit at 10 gives
                // characters 0 to 55.
                var snippet = text.Substring(start, Math.Min(text.Length, at + needle.Length + 40) - start).Replace('\n', ' ');
                // PDF hits use chapter 0 and carry the page index. Chapter hits carry the chapter
                // index and title.
                hits.Add(_pdf != null ? new EbookSearchHit(0, L.F("第 {0} 页", i + 1), at, snippet, i) : new EbookSearchHit(i, ChapterTitleText(doc.Chapters[i].Title), at, snippet));
            }
        }
        SearchResults = hits;
        // Saved only when assets are loaded, without awaiting; failures are logged.
        if (AssetsAvailable) _ = SaveSearchHistoryAsync(query);
    }

    private async Task SaveSearchHistoryAsync(string query)
    {
        try
        {
            var list = await ReaderService.SaveSearchHistoryAsync(PickCode, null, query).ConfigureAwait(false);
            // The server's list replaces the local history and keeps the entry ids used for
            // deletion.
            _post(() => { _historyEntries = list; SearchHistory = list.Select(h => h.Keyword).ToList(); });
        }
        catch (Exception ex)
        {
            _post(() => LogAssetWarning(ex.Message));
        }
    }

    private IReadOnlyList<SearchHistoryEntry> _historyEntries = Array.Empty<SearchHistoryEntry>();

    public void ClearSearch()
    {
        SearchQuery = "";
        RunSearch();
    }

    public void ClearSearchHistory()
    {
        // History is cleared locally first, then on the server; a server failure is only logged.
        SearchHistory = Array.Empty<string>();
        _historyEntries = Array.Empty<SearchHistoryEntry>();
        _ = HistoryCallAsync(() => ReaderService.ClearSearchHistoryAsync(PickCode));
    }

    public void RemoveSearchHistory(string keyword)
    {
        // The keyword is always removed locally, but a server delete is sent only when an entry
        // with an id matches it.
        var id = _historyEntries.FirstOrDefault(h => h.Keyword == keyword)?.Id;
        SearchHistory = SearchHistory.Where(k => k != keyword).ToList();
        if (id != null) _ = HistoryCallAsync(() => ReaderService.DeleteSearchHistoryAsync(PickCode, null, id));
    }

    private async Task HistoryCallAsync(Func<Task> call)
    {
        try { await call().ConfigureAwait(false); }
        catch (Exception ex) { _post(() => LogAssetWarning(ex.Message)); }
    }

    public void SelectSearchHit(EbookSearchHit hit)
    {
        ArgumentNullException.ThrowIfNull(hit);
        CurrentChapterIndex = hit.ChapterIndex;
        // PDF hits carry their own page. Text hits map the character offset to a page, falling
        // back to page 0.
        CurrentPageInChapter = AlignPage(hit.PdfPageIndex ?? CurrentLayout?.PageContaining(hit.CharOffset) ?? 0);
        PositionChanged();
    }

    // ---------------- 提示 ----------------

    public void Toast(string message, EbookToastKind kind = EbookToastKind.Success)
    {
        ToastKind = kind;
        ToastMessage = message;
    }

    public void LogAssetWarning(string message) => System.Diagnostics.Debug.WriteLine("[ebook] " + message);

    // ---------------- 位置（IEbookAnnotationHost / IEbookProgressHost） ----------------

    LocatorFormat Format => _pdf != null ? LocatorFormat.Pdf : Document?.Metadata.Format switch
    {
        EbookFormat.Txt => LocatorFormat.Txt,
        EbookFormat.Mobi => LocatorFormat.Mobi,
        EbookFormat.Azw3 => LocatorFormat.Azw3,
        EbookFormat.Fb2 => LocatorFormat.Fb2,
        EbookFormat.Cbz => LocatorFormat.Cbz,
        _ => LocatorFormat.Epub,
    };

    /// <summary>EPUB names the chapter's spine item; MOBI its stream; CBZ the image page; PDF the page; TXT and FB2 the whole book.</summary>
    LocatorScope ScopeFor(int page) => Format switch
    {
        LocatorFormat.Cbz => LocatorScope.ImagePage(page),
        LocatorFormat.Pdf => LocatorScope.Page(page),
        LocatorFormat.Mobi => LocatorScope.Stream("mobi6"),
        LocatorFormat.Azw3 => LocatorScope.Stream("kf8"),
        LocatorFormat.Epub when Document is { } d && CurrentChapterIndex < d.Chapters.Count => LocatorScope.Spine(d.Chapters[CurrentChapterIndex].Id),
        _ => LocatorScope.Whole,
    };

    /// <summary>A text page is named by the source offset of the block it starts in.</summary>
    BookLocator? PageLocator(int page)
    {
        // Image-book pages are located by scope alone, and a page past the end gives null.
        if (IsImageBook) return page < CurrentChapterPageCount ? BookLocator.Page(Format, ScopeFor(page)) : null;
        if (CurrentLayout is not { } layout || layout.CharacterRange(page) is not { } r) return null;
        var map = layout.SourceMap;
        // A text page is located by the source start of the block that holds its first rendered
        // character.
        return BookLocator.Page(Format, ScopeFor(page), map.Runs.Count > 0 ? map.BlockStartForRendered(r.Location) : r.Location);
    }

    SourceByteRange? SourceRangeOfPage(int page)
    {
        if (CurrentLayout is not { } layout || layout.CharacterRange(page) is not { } r) return null;
        var map = layout.SourceMap;
        // Without map runs, rendered positions are used directly as source positions.
        return map.Runs.Count > 0
            ? map.SourceRangeForRendered(new RenderedTextRange(r.Location, r.Length))
            : new SourceByteRange(r.Location, r.Location + r.Length);
    }

    public BookLocator CurrentPointLocator()
        => BookLocator.Point(Format, ScopeFor(CurrentPageInChapter), IsImageBook ? 0 : SourceRangeOfPage(CurrentPageInChapter)?.Start ?? 0);

    public BookLocator CurrentPageLocator() => PageLocator(CurrentPageInChapter)!;

    public BookLocator CurrentRangeLocator()
        => SourceRangeOfPage(CurrentPageInChapter) is { } r ? RangeLocator(r) : null!;

    public BookLocator RightPageLocator()
        => TwoUp ? PageLocator(CurrentPageInChapter + 1)! : null!;

    public BookLocator RightPageRangeLocator()
        => TwoUp && SourceRangeOfPage(CurrentPageInChapter + 1) is { } r ? RangeLocator(r) : null!;

    /// <summary>
    /// The scope comes from the given page, or from the current page when none is given.
    /// </summary>
    public BookLocator RangeLocator(SourceByteRange source, int? page = null) => BookLocator.Range(Format, ScopeFor(page ?? CurrentPageInChapter), source.Start, source.End);

    public string CurrentPageExcerpt()
        => CurrentLayout is { } l && VisibleCharacterRange() is { } r ? Clip(l.FullText, r.Location, r.Length) : CurrentChapterTitle;

    public string Excerpt(SourceByteRange source)
    {
        if (CurrentLayout is not { } l) return "";
        var map = l.SourceMap;
        // Without runs, source and rendered offsets coincide.
        if (map.Runs.Count == 0) return Clip(l.FullText, source.Start, source.Length);
        var r = map.RenderedRangeForSource(source);
        return Clip(l.FullText, r.Location, r.Length);
    }

    static string Clip(string text, int start, int length)
    {
        // Clamps start into the text, caps the length at 200 and at the text's end, then trims.
        // Example: start 950 and length 300 on 1000 characters give 50 characters.
        start = Math.Clamp(start, 0, text.Length);
        return text.Substring(start, Math.Clamp(Math.Min(length, 200), 0, text.Length - start)).Trim();
    }

    public void RefreshLayoutDecorations()
    {
        // Only the Avalonia layout takes decorations; other layouts are left unchanged.
        if (CurrentLayout is AvaloniaEbookChapterLayout layout) layout.SetDecorations(Annotations.DecorationsFor(layout));
    }

    // ---------------- 关闭 ----------------

    public void Stop()
    {
        AutoTurn.Stop();
        Speech?.Stop();
    }

    public void Dispose()
    {
        // Later calls return at once, so disposing twice does nothing more.
        if (_disposed) return;
        _disposed = true;
        Stop();
        // The final flush is started before the reporter stops, and it is not awaited.
        _ = _progress.FlushAsync();
        _progress.Stop();
        foreach (var layout in _layouts.Values) (layout as IDisposable)?.Dispose();
        _layouts.Clear();
        (_pdf as IDisposable)?.Dispose();
    }
}
