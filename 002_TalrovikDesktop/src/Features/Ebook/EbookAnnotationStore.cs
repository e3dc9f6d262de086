/*
 * Keeps the bookmark, highlight and note lists of the open book, together with what the
 * annotations on the pages currently shown look like on screen. It fetches all of this through the
 * reader service that the host supplies. Each annotation type has its own paging cursor, search
 * keyword, server-reported count and load generation, so that responses arriving late or out of
 * order are dropped. The position query is debounced, and a newer refresh cancels an older one;
 * its results set the current bookmark and the visible annotations that DecorationsFor turns into
 * text decorations. Writes either update local state first and roll back if they fail, or save and
 * then reload. Every failure goes through ReportAsync, which either sets LastError or reloads
 * everything.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Ebook.Reader;

using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>标注与书签状态。列表按类型分页拉取，
/// 位置查询在节流窗口后、按当前两页的精确字节范围发起一次。</summary>
public sealed partial class EbookAnnotationStore : ObservableObject
{
    /// <summary>
    /// Serves as the page size for list loads and as the per-query limit for position lookups.
    /// </summary>
    private const int PageLimit = 100;
    /// <summary>
    /// ReportAsync compares this number with the errno of an API error; when they match, it reloads
    /// every list instead of showing the error.
    /// </summary>
    private const int AnnotationMissingErrno = 710108;
    /// <summary>
    /// Id for the optimistic bookmark that ToggleBookmarkAsync inserts before the server answers;
    /// it finds the entry again by this id and replaces it with the saved one.
    /// </summary>
    internal const string PendingBookmarkId = "__pending_bookmark__";
    /// <summary>
    /// Every new refresh cancels the one still waiting, so several page turns within 250 ms end in
    /// a single position query for the last page.
    /// </summary>
    private static readonly TimeSpan PositionDebounce = TimeSpan.FromMilliseconds(250);

    private readonly IEbookAnnotationHost _host;
    /// <summary>
    /// Defaults to Task.Delay; passing another function lets a caller control the debounce wait.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Belongs to the most recent position refresh; each call cancels and replaces it, and a
    /// refresh whose token has been cancelled discards its results.
    /// </summary>
    private CancellationTokenSource? _positionCts;
    /// <summary>
    /// While a toggle is awaiting the service, any further toggle calls return at once, so two
    /// pending bookmarks cannot pile up.
    /// </summary>
    private bool _bookmarkToggleInFlight;

    /// <summary>
    /// CurrentPageBookmarked is derived from this field, so the attribute raises its change
    /// notification too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentPageBookmarked))]
    private BookAnnotation? _currentBookmark;

    [ObservableProperty]
    private string? _lastError;

    /// <summary>
    /// A null cursor, or no entry at all, means the type has no further pages; HasMore relies on
    /// this.
    /// </summary>
    private readonly Dictionary<AnnotationType, string?> _cursors = new();
    private readonly Dictionary<AnnotationType, string> _keywords = new();
    /// <summary>
    /// Totals reported by the server, which can be larger than the number of items loaded so far.
    /// </summary>
    private readonly Dictionary<AnnotationType, int> _counts = new();
    /// <summary>
    /// Each LoadPageAsync raises the number for its type, and a response is applied only if the
    /// number is still unchanged. Example: a search starts as generation 1 and a second search as
    /// generation 2; if the first response arrives last, 1 != 2 and it is discarded.
    /// </summary>
    private readonly Dictionary<AnnotationType, int> _loadGenerations = new();

    [ObservableProperty]
    private IReadOnlyList<BookAnnotation> _bookmarks = Array.Empty<BookAnnotation>();

    [ObservableProperty]
    private IReadOnlyList<BookAnnotation> _highlights = Array.Empty<BookAnnotation>();

    [ObservableProperty]
    private IReadOnlyList<BookAnnotation> _notes = Array.Empty<BookAnnotation>();

    [ObservableProperty]
    private IReadOnlyList<BookAnnotation> _visibleAnnotations = Array.Empty<BookAnnotation>();

    /// <summary>
    /// Each change assigns a new array rather than editing in place, so the property setter raises
    /// its change notification.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<AnnotationType> _loading = Array.Empty<AnnotationType>();

    public EbookAnnotationStore(IEbookAnnotationHost host, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        _delay = delay ?? Task.Delay;
    }

    /// <summary>当前页是否有指向它的书签。</summary>
    public bool CurrentPageBookmarked => CurrentBookmark is not null;

    /// <summary>
    /// Fills the lists from the initial reader data. A cursor is stored only when HasMore is set,
    /// because HasMore(type) looks only at whether a cursor exists. It ends with a fire-and-forget
    /// position refresh, so the bookmark state for the opening page gets filled in.
    /// </summary>
    public void Bootstrap(ReaderInitData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        Bookmarks = data.Bookmarks.List;
        Highlights = data.Highlights.List;
        Notes = data.Notes.List;
        _counts[AnnotationType.Bookmark] = data.Bookmarks.Count;
        _counts[AnnotationType.Highlight] = data.Highlights.Count;
        _counts[AnnotationType.Note] = data.Notes.Count;
        _cursors[AnnotationType.Bookmark] = data.Bookmarks.HasMore ? data.Bookmarks.NextCursor : null;
        _cursors[AnnotationType.Highlight] = data.Highlights.HasMore ? data.Highlights.NextCursor : null;
        _cursors[AnnotationType.Note] = data.Notes.HasMore ? data.Notes.NextCursor : null;
        OnPropertyChanged(nameof(Bookmarks));
        RefreshCurrentPosition();
    }

    /// <summary>
    /// An unrecognised type gets an empty list.
    /// </summary>
    public IReadOnlyList<BookAnnotation> List(AnnotationType type) => type switch
    {
        AnnotationType.Bookmark => Bookmarks,
        AnnotationType.Highlight => Highlights,
        AnnotationType.Note => Notes,
        _ => Array.Empty<BookAnnotation>(),
    };

    /// <summary>
    /// Before any count has been recorded for a type, the length of its loaded list stands in for
    /// it.
    /// </summary>
    public int Count(AnnotationType type) => _counts.TryGetValue(type, out var count) ? count : List(type).Count;

    public bool HasMore(AnnotationType type) => _cursors.TryGetValue(type, out var cursor) && cursor is not null;

    public string Keyword(AnnotationType type) => _keywords.TryGetValue(type, out var keyword) ? keyword : "";

    public bool IsLoading(AnnotationType type) => Loading.Contains(type);

    /// <summary>
    /// A null keyword is stored as empty. The list is cleared before the load, so results from the
    /// old keyword are not shown while the new page is loading.
    /// </summary>
    public Task SearchAsync(AnnotationType type, string keyword)
    {
        _keywords[type] = keyword ?? "";
        _cursors[type] = null;
        SetList(Array.Empty<BookAnnotation>(), type);
        return LoadPageAsync(type, reset: true);
    }

    /// <summary>
    /// Does nothing when there is no cursor or a load is already running, so the same page is not
    /// appended twice.
    /// </summary>
    public Task LoadMoreAsync(AnnotationType type)
        => !HasMore(type) || IsLoading(type) ? Task.CompletedTask : LoadPageAsync(type, reset: false);

    /// <summary>
    /// Keeps the current keyword and leaves the current list on screen until the first page
    /// replaces it; SearchAsync clears the list instead.
    /// </summary>
    public Task ReloadAsync(AnnotationType type)
    {
        _cursors[type] = null;
        return LoadPageAsync(type, reset: true);
    }

    /// <summary>
    /// Loads one page, either replacing the list or appending to it. Generations ensure that only
    /// the newest request for a type changes its list, count, cursor or loading flag.
    /// </summary>
    private async Task LoadPageAsync(AnnotationType type, bool reset)
    {
        var service = _host.ReaderService;
        var pickCode = _host.PickCode;
        // Returns without marking the type as loading, so no loading indicator stays on.
        if (service is null || !_host.AssetsAvailable || string.IsNullOrEmpty(pickCode))
        {
            return;
        }
        // Distinct keeps a type in the list only once while loads for it overlap.
        Loading = [.. Loading.Append(type).Distinct()];
        // Example: with no earlier entry the generation is 0 + 1 = 1; the next load for the same
        // type gets 2.
        var generation = _loadGenerations[type] = (_loadGenerations.TryGetValue(type, out var last) ? last : 0) + 1;
        try
        {
            // An empty keyword is sent as null. A reset load sends no cursor, so it starts from
            // the first page.
            var page = await service.AnnotationsAsync(
                pickCode,
                _host.ShareId,
                type,
                Keyword(type) is { Length: > 0 } keyword ? keyword : null,
                reset ? null : _cursors.TryGetValue(type, out var cursor) ? cursor : null,
                PageLimit).ConfigureAwait(true);
            // A newer load for this type has started in the meantime, so this response is stale
            // and is ignored.
            if (generation != _loadGenerations[type])
            {
                return;
            }
            // A reset replaces the list; otherwise the new page is appended after the items
            // already loaded.
            IReadOnlyList<BookAnnotation> items = reset ? page.List : [.. List(type), .. page.List];
            SetList(items, type);
            _counts[type] = page.Count;
            _cursors[type] = page.HasMore ? page.NextCursor : null;
        }
        catch (Exception error)
        {
            await ReportAsync(error).ConfigureAwait(true);
        }
        finally
        {
            // Only the newest load clears the flag; if an older load finishes first, it does not
            // hide the indicator of a load that is still running.
            if (generation == _loadGenerations[type])
            {
                Loading = [.. Loading.Where(item => item != type)];
            }
        }
    }

    /// <summary>
    /// Types not listed in the switch are ignored.
    /// </summary>
    private void SetList(IReadOnlyList<BookAnnotation> items, AnnotationType type)
    {
        switch (type)
        {
            case AnnotationType.Bookmark:
                Bookmarks = items;
                break;
            case AnnotationType.Highlight:
                Highlights = items;
                break;
            case AnnotationType.Note:
                Notes = items;
                break;
        }
    }

    /// <summary>节流后按当前版面的页范围查询位置注释，更新书签状态与覆盖层装饰。</summary>
    public void RefreshCurrentPosition() => Forget(RefreshCurrentPositionAsync());

    /// <summary>
    /// Builds one query per page shown, waits for the debounce, then asks the service for
    /// annotations at those positions. A refresh whose token was cancelled during either await
    /// leaves the state unchanged.
    /// </summary>
    public async Task RefreshCurrentPositionAsync()
    {
        // Cancelling comes before the early returns below, so even a refresh that stops early
        // prevents an older one from applying its results.
        _positionCts?.Cancel();
        _positionCts?.Dispose();
        _positionCts = null;
        if (!_host.AssetsAvailable)
        {
            return;
        }
        var pickCode = _host.PickCode;
        if (string.IsNullOrEmpty(pickCode))
        {
            return;
        }
        var queries = new List<BookReaderService.PositionQuery>();
        var leftPage = _host.CurrentPageLocator();
        var leftRange = _host.CurrentRangeLocator();
        // The left page is queried if either its page locator or its range locator exists.
        if (leftPage is not null || leftRange is not null)
        {
            queries.Add(new BookReaderService.PositionQuery(leftPage, leftRange, null));
        }
        // The right page is queried only when it has a range, so a layout without a right range
        // sends one query at most.
        var rightRange = _host.RightPageRangeLocator();
        if (rightRange is not null)
        {
            queries.Add(new BookReaderService.PositionQuery(_host.RightPageLocator(), rightRange, null));
        }
        // With nothing to query, the bookmark and the visible annotations are cleared and the
        // decorations are redrawn, so none linger from the previous page.
        if (queries.Count == 0)
        {
            CurrentBookmark = null;
            VisibleAnnotations = Array.Empty<BookAnnotation>();
            _host.RefreshLayoutDecorations();
            return;
        }
        // The new token is saved before the first await, so a later call can cancel this refresh.
        var cts = new CancellationTokenSource();
        _positionCts = cts;
        try
        {
            // A cancelled delay usually throws OperationCanceledException, which the empty catch
            // below swallows; the check afterwards covers a delay that returns normally despite
            // the cancellation.
            await _delay(PositionDebounce, cts.Token).ConfigureAwait(true);
            if (cts.IsCancellationRequested)
            {
                return;
            }
            var service = _host.ReaderService;
            if (service is null)
            {
                return;
            }
            var results = await service.PositionAnnotationsAsync(
                pickCode,
                _host.ShareId,
                queries,
                PageLimit).ConfigureAwait(true);
            // Checked again because a newer refresh may have begun while the service call was
            // running.
            if (cts.IsCancellationRequested)
            {
                return;
            }
            // Results keep the query order, so a bookmark on the left page wins over one on the
            // right.
            CurrentBookmark = results.Select(result => result.Bookmark).FirstOrDefault(result => result is not null);
            // An annotation that spans both pages comes back in both results; deduplicating by Id
            // keeps its first occurrence only.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            VisibleAnnotations =
            [
                .. results.SelectMany(result => result.Annotations.List).Where(annotation => seen.Add(annotation.Id)),
            ];
            _host.RefreshLayoutDecorations();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception error)
        {
            // Errors from a refresh that has already been superseded are dropped. The rest are
            // logged as an asset warning and do not set LastError.
            if (!cts.IsCancellationRequested)
            {
                _host.LogAssetWarning(L.F("查询当前位置标注失败：{0}", error.Message));
            }
        }
    }

    /// <summary>把可见标注映射成渲染文本装饰。</summary>
    public IReadOnlyList<EbookTextDecoration> DecorationsFor(AvaloniaEbookChapterLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        return DecorationsFor(layout.SourceMap);
    }

    /// <summary>
    /// Only range locators with integer bounds and end &gt; start are drawn. Each one is mapped
    /// from source bytes to rendered text, and any range that maps to zero length or less is
    /// skipped.
    /// </summary>
    public IReadOnlyList<EbookTextDecoration> DecorationsFor(SourceOffsetMap map)
    {
        ArgumentNullException.ThrowIfNull(map);
        var decorations = new List<EbookTextDecoration>();
        foreach (var annotation in VisibleAnnotations)
        {
            if (annotation.Locator.Kind != LocatorKind.Range
                || annotation.Locator.Start is not int start
                || annotation.Locator.End is not int end
                || end <= start)
            {
                continue;
            }
            var rendered = map.RenderedRangeForSource(new SourceByteRange(start, end));
            var range = new EbookTextRange(rendered.Location, rendered.Length);
            if (range.Length <= 0)
            {
                continue;
            }
            // Notes always get the note color at full opacity, whatever style or color they carry.
            if (annotation.Type == AnnotationType.Note)
            {
                decorations.Add(new EbookTextDecoration(range, EbookDecorationStyle.Note, EbookHighlightPalette.NoteColor, 1.0));
            }
            else
            {
                // A missing style or color falls back to the default value of its enum.
                var style = EbookHighlightPalette.ToDecorationStyle(annotation.Style.GetValueOrDefault());
                var fill = EbookHighlightPalette.Resolve(annotation.Color.GetValueOrDefault());
                // The Highlight style is drawn with opacity 0.35; every other style is drawn at
                // 1.0.
                decorations.Add(new EbookTextDecoration(range, style, fill, style == EbookDecorationStyle.Highlight ? 0.35 : 1.0));
            }
        }
        return decorations;
    }

    /// <summary>当前页有书签则删除，否则添加一条临时书签；本地状态先行更新，写入失败则回退。</summary>
    public async Task ToggleBookmarkAsync()
    {
        var service = _host.ReaderService;
        var pickCode = _host.PickCode;
        if (service is null || !_host.AssetsAvailable || string.IsNullOrEmpty(pickCode))
        {
            return;
        }
        // Checked after the availability test, so a call that returns early there does not set the
        // flag.
        if (_bookmarkToggleInFlight)
        {
            return;
        }
        _bookmarkToggleInFlight = true;
        try
        {
            // Snapshots taken before the optimistic change; both failure branches restore them.
            var previousBookmark = CurrentBookmark;
            var previousList = Bookmarks;
            if (CurrentBookmark is { } existing)
            {
                CurrentBookmark = null;
                Bookmarks = previousList.Where(bookmark => bookmark.Id != existing.Id).ToList();
                // Math.Max keeps the count from going below zero when it was already 0.
                _counts[AnnotationType.Bookmark] = Math.Max(0, Count(AnnotationType.Bookmark) - 1);
                try
                {
                    await service.DeleteAnnotationAsync(pickCode, _host.ShareId, existing.Id).ConfigureAwait(true);
                    _host.Toast(L.T("已移除书签"), EbookToastKind.Success);
                    // The reload replaces the optimistic list with what the server holds.
                    await ReloadAsync(AnnotationType.Bookmark).ConfigureAwait(true);
                }
                catch (Exception error)
                {
                    // Rollback: the bookmark and list return to their snapshots, and the count is
                    // set to the length of the old list.
                    CurrentBookmark = previousBookmark;
                    Bookmarks = previousList;
                    _counts[AnnotationType.Bookmark] = previousList.Count;
                    await ReportAsync(error).ConfigureAwait(true);
                }
                return;
            }
            // Adding a bookmark needs a page locator; a range-only position cannot be bookmarked.
            var locator = _host.CurrentPageLocator();
            if (locator is null)
            {
                LastError = L.T("当前位置无法添加书签");
                return;
            }
            var pageExcerpt = _host.CurrentPageExcerpt();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The placeholder carries the locator, chapter, page and excerpt that are about to be
            // saved, with the current Unix time in seconds for both timestamps.
            var pending = new BookAnnotation(
                PendingBookmarkId,
                AnnotationType.Bookmark,
                "",
                locator,
                _host.CurrentChapterIndex,
                _host.CurrentChapterTitle,
                _host.PageNoForServer,
                pageExcerpt,
                null,
                null,
                "",
                false,
                now,
                now);
            CurrentBookmark = pending;
            // The new bookmark is placed at the front of the list.
            Bookmarks = [pending, .. previousList];
            _counts[AnnotationType.Bookmark] = Count(AnnotationType.Bookmark) + 1;
            try
            {
                var saved = await service.SaveAnnotationAsync(
                    pickCode,
                    _host.ShareId,
                    null,
                    AnnotationType.Bookmark,
                    locator,
                    _host.CurrentChapterIndex,
                    _host.CurrentChapterTitle,
                    _host.PageNoForServer,
                    pageExcerpt).ConfigureAwait(true);
                CurrentBookmark = saved;
                // Maps over the current Bookmarks rather than the snapshot, swapping the
                // placeholder for the saved annotation wherever it appears.
                Bookmarks = [.. Bookmarks.Select(bookmark => bookmark.Id == PendingBookmarkId ? saved : bookmark)];
                _host.Toast(L.T("已添加书签"), EbookToastKind.Success);
                await ReloadAsync(AnnotationType.Bookmark).ConfigureAwait(true);
            }
            catch (Exception error)
            {
                CurrentBookmark = previousBookmark;
                Bookmarks = previousList;
                _counts[AnnotationType.Bookmark] = previousList.Count;
                await ReportAsync(error).ConfigureAwait(true);
            }
        }
        finally
        {
            _bookmarkToggleInFlight = false;
        }
    }

    /// <summary>新划线与已加载的相交划线合并：删除重叠项后按并集保存。</summary>
    public async Task AddHighlightAsync(SourceByteRange sourceRange, string excerpt, HighlightStyle style, HighlightColor color, int? page = null)
    {
        var service = _host.ReaderService;
        if (service is null || !_host.AssetsAvailable || string.IsNullOrEmpty(_host.PickCode))
        {
            LastError = L.T("阅读资产不可用，无法保存");
            return;
        }
        var pickCode = _host.PickCode!;
        // Example: a new selection 10–20 with existing highlights 15–30 and 5–12 gives a union of
        // 5–30.
        var overlapping = OverlappingHighlights(sourceRange, page);
        var union = sourceRange;
        foreach (var existing in overlapping)
        {
            if (existing.Locator is { Start: int s, End: int e })
            {
                union = new SourceByteRange(Math.Min(union.Start, s), Math.Max(union.End, e));
            }
        }
        // If the only overlapping highlight already covers the whole union, it is restyled in
        // place and nothing is merged. Example: existing 0–50 with a new 10–20 gives a union of
        // 0–50, which equals the existing highlight.
        if (overlapping.Count == 1
            && overlapping[0].Locator is { Start: int locatorStart, End: int locatorEnd }
            && locatorStart == union.Start
            && locatorEnd == union.End)
        {
            await SaveAsync(AnnotationType.Highlight, overlapping[0].Id, overlapping[0].Locator,
                overlapping[0].Excerpt, style, color, null).ConfigureAwait(true);
            return;
        }
        // The locator is built for the union, not for the raw selection.
        var locator = _host.RangeLocator(union, page);
        if (locator is null)
        {
            LastError = L.T("当前选区无法划线");
            return;
        }
        // The caller's excerpt is reused only when no merge widened the range; otherwise the host
        // makes an excerpt from the union, and if that comes back empty the caller's excerpt is
        // saved instead.
        var mergedExcerpt = union == sourceRange ? excerpt : _host.Excerpt(union);
        try
        {
            // The merged highlight is saved first; overlapping highlights are then deleted one by
            // one, so a failed save leaves them all in place.
            await service.SaveAnnotationAsync(
                pickCode,
                _host.ShareId,
                null,
                AnnotationType.Highlight,
                locator,
                _host.CurrentChapterIndex,
                _host.CurrentChapterTitle,
                locator.Scope.Kind == LocatorScopeKind.Page ? locator.Scope.PageIndex + 1 : _host.PageNoForServer,
                string.IsNullOrEmpty(mergedExcerpt) ? excerpt : mergedExcerpt,
                style,
                color,
                null).ConfigureAwait(true);
            foreach (var item in overlapping)
            {
                await service.DeleteAnnotationAsync(pickCode, _host.ShareId, item.Id).ConfigureAwait(true);
                // Each deleted highlight disappears from the visible set right after its own
                // delete succeeds.
                VisibleAnnotations = [.. VisibleAnnotations.Where(annotation => annotation.Id != item.Id)];
            }
        }
        catch (Exception error)
        {
            await ReportAsync(error).ConfigureAwait(true);
        }
        // The reload and the position refresh run whether the save failed or not, so the screen
        // matches whatever reached the server.
        await ReloadAsync(AnnotationType.Highlight).ConfigureAwait(true);
        await RefreshCurrentPositionAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The probe locator supplies only the scope to compare against. Overlap is strict, so ranges
    /// that merely touch do not count. Example: an existing 0–10 against a new 10–20 fails end &gt;
    /// source.Start, because 10 &gt; 10 is false.
    /// </summary>
    private List<BookAnnotation> OverlappingHighlights(SourceByteRange source, int? page)
    {
        var probe = _host.RangeLocator(source, page);
        if (probe is null)
        {
            return [];
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // 可见标注与划线列表可能含同一条划线，按 Id 去重，避免被判成多条重叠划线。
        return [.. Enumerable
            .Concat(VisibleAnnotations, Highlights)
            .Where(annotation => annotation.Type == AnnotationType.Highlight)
            .Where(annotation => seen.Add(annotation.Id))
            .Where(annotation => annotation.Locator.Scope == probe.Scope
                && annotation.Locator.Start is int start
                && annotation.Locator.End is int end
                && start < source.End
                && end > source.Start)];
    }

    /// <summary>
    /// Keeps the locator and excerpt of the annotation and changes only its style and color.
    /// </summary>
    public Task UpdateHighlightAsync(BookAnnotation annotation, HighlightStyle style, HighlightColor color)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        return SaveAsync(AnnotationType.Highlight, annotation.Id, annotation.Locator, annotation.Excerpt, style, color, null);
    }

    /// <summary>保存记事：沿用选区定位（含原锚点字节区间）；<paramref name="contentHtml"/> 为富文本。</summary>
    public Task SaveNoteAsync(string? id, SourceByteRange? sourceRange, BookLocator? existingLocator, string excerpt, string contentHtml, int? page = null)
    {
        // An existing locator takes priority; only when there is none is a locator built from the
        // source range.
        var locator = existingLocator ?? (sourceRange is { } range ? _host.RangeLocator(range, page) : null);
        if (locator is null)
        {
            LastError = L.T("当前选区无法添加记事");
            return Task.CompletedTask;
        }
        return SaveAsync(AnnotationType.Note, id, locator, excerpt, null, null, contentHtml);
    }

    /// <summary>
    /// Returns null both when the assets are unavailable and when the call fails; in the failure
    /// case ReportAsync has already handled the error.
    /// </summary>
    public async Task<NoteDetail?> NoteDetailAsync(string annotationId)
    {
        var service = _host.ReaderService;
        if (service is null || !_host.AssetsAvailable || string.IsNullOrEmpty(_host.PickCode))
        {
            return null;
        }
        try
        {
            return await service.NoteDetailAsync(_host.PickCode!, _host.ShareId, annotationId).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            await ReportAsync(error).ConfigureAwait(true);
            return null;
        }
    }

    /// <summary>
    /// Clears the current bookmark and the visible entry right after the delete succeeds, so the
    /// decorations redraw before the reload and the position refresh finish.
    /// </summary>
    public async Task DeleteAsync(BookAnnotation annotation)
    {
        ArgumentNullException.ThrowIfNull(annotation);
        var service = _host.ReaderService;
        if (service is null || !_host.AssetsAvailable || string.IsNullOrEmpty(_host.PickCode))
        {
            return;
        }
        try
        {
            await service.DeleteAnnotationAsync(_host.PickCode!, _host.ShareId, annotation.Id).ConfigureAwait(true);
            if (CurrentBookmark?.Id == annotation.Id)
            {
                CurrentBookmark = null;
            }
            VisibleAnnotations = [.. VisibleAnnotations.Where(a => a.Id != annotation.Id)];
            _host.RefreshLayoutDecorations();
            await ReloadAsync(annotation.Type).ConfigureAwait(true);
            await RefreshCurrentPositionAsync().ConfigureAwait(true);
        }
        catch (Exception error)
        {
            await ReportAsync(error).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Passes id through to the service unchanged. For a page-scoped locator the page number sent
    /// is PageIndex + 1 (PageIndex 4 sends 5); otherwise the host's PageNoForServer is sent.
    /// </summary>
    private async Task SaveAsync(
        AnnotationType type,
        string? id,
        BookLocator locator,
        string excerpt,
        HighlightStyle? style,
        HighlightColor? color,
        string? content)
    {
        var service = _host.ReaderService;
        if (service is null || !_host.AssetsAvailable || string.IsNullOrEmpty(_host.PickCode))
        {
            LastError = L.T("阅读资产不可用，无法保存");
            return;
        }
        try
        {
            await service.SaveAnnotationAsync(
                _host.PickCode!,
                _host.ShareId,
                id,
                type,
                locator,
                _host.CurrentChapterIndex,
                _host.CurrentChapterTitle,
                locator.Scope.Kind == LocatorScopeKind.Page ? locator.Scope.PageIndex + 1 : _host.PageNoForServer,
                excerpt,
                style,
                color,
                content).ConfigureAwait(true);
            await ReloadAsync(type).ConfigureAwait(true);
            await RefreshCurrentPositionAsync().ConfigureAwait(true);
        }
        catch (Exception error)
        {
            await ReportAsync(error).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Cancellations are ignored. An API error whose errno matches AnnotationMissingErrno reloads
    /// all three lists and the position instead of setting LastError. Any other error puts its
    /// message in LastError.
    /// </summary>
    private async Task ReportAsync(Exception error)
    {
        if (error is OperationCanceledException)
        {
            return;
        }
        if (error is BookReaderException readerError)
        {
            if (readerError.Kind == BookReaderErrorKind.Api && readerError.Errno == AnnotationMissingErrno)
            {
                await ReloadAsync(AnnotationType.Bookmark).ConfigureAwait(true);
                await ReloadAsync(AnnotationType.Highlight).ConfigureAwait(true);
                await ReloadAsync(AnnotationType.Note).ConfigureAwait(true);
                await RefreshCurrentPositionAsync().ConfigureAwait(true);
                return;
            }
            LastError = readerError.Message;
        }
        else
        {
            LastError = error.Message;
        }
    }

    /// <summary>
    /// Runs a task without awaiting it. The continuation fires only when the task faults, and it
    /// sets LastError from the base exception unless that exception is a cancellation.
    /// </summary>
    internal void Forget(Task task)
    {
        ArgumentNullException.ThrowIfNull(task);
        task.ContinueWith(
            t =>
            {
                var error = t.Exception?.GetBaseException();
                if (error is not null && error is not OperationCanceledException)
                {
                    LastError = error.Message;
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }
}
