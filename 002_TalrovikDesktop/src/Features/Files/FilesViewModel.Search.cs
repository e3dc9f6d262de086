/*
 * Runs file search and keeps its results client-side. A search fetches up to 10000 hits once,
 * fills in missing star times, then de-duplicates and sorts the hits into _searchItems.
 * ApplySearchPage then slices that list into pages without further requests. Each search cancels
 * the previous one and bumps the shared reload epoch, and results or errors from a superseded
 * request are discarded. A snapshot of the whole search view can be captured and later restored
 * wholesale. The file also keeps a per-user, most-recent-first keyword history in settings and
 * handles keyboard selection moves over the visible rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

public sealed partial class FilesViewModel
{
    /// <summary>
    /// An all-files search is scoped to directory id "0", the same id PerformSearchAsync treats as
    /// the root; otherwise it is scoped to the folder currently shown.
    /// </summary>
    public string SearchDirectoryId => SearchScope == FileSearchScope.AllFiles ? "0" : CurrentDirectoryId;
    /// <summary>
    /// True when the server reported more hits than were loaded into the local result list.
    /// </summary>
    public bool SearchResultsLimited => IsSearchResult && SearchReportedCount > SearchAvailableCount;

    /// <summary>
    /// Copies every collection into new arrays or sets, so later changes to the live view do not
    /// alter the snapshot; returns null unless search results are loaded.
    /// </summary>
    private SearchReturnState? CaptureSearchState()
        => IsSearchResult && _searchItems is not null
            ? new SearchReturnState(
                ActiveSearchKeyword,
                SearchText,
                CurrentDirectoryId,
                SearchScope,
                Path.ToArray(),
                _searchItems.ToArray(),
                Items.ToArray(),
                SearchReportedCount,
                CurrentResolvedSort,
                TypeFilter,
                ExtFilter,
                Page,
                _nextPageOffset,
                new HashSet<string>(Selection, StringComparer.Ordinal),
                SelectionAnchorId,
                IsHistoryList,
                HistoryReturnPending,
                SearchScrollId)
            : null;

    /// <summary>
    /// Writes backing fields directly and raises one change notification for all properties at the
    /// end, so no setter starts side effects halfway through the restore.
    /// </summary>
    private void RestoreSearchState(SearchReturnState state)
    {
        WillNavigateDirectory?.Invoke(CurrentDirectoryId);
        CancelSearchRequest();
        // Bumping the epoch makes any reload or search still in flight fail its StillCurrent
        // check.
        Interlocked.Increment(ref _reloadEpoch);
        _currentDirectoryId = state.DirectoryId;
        _path = state.Path;
        _isSearchResult = true;
        _searchScope = state.Scope;
        _searchText = state.InputText;
        _activeSearchKeyword = state.Keyword;
        _isHistoryList = state.IsHistoryList;
        _historyReturnPending = state.HistoryReturnPending;
        _typeFilter = state.TypeFilter;
        _extFilter = state.ExtFilter;
        _sort = state.Sort.Sort;
        _folderPin = state.Sort.FolderPin;
        _timeColumn = state.Sort.TimeColumn;
        _page = state.Page;
        SearchScrollId = state.ScrollId;
        _searchItems = state.AllItems.ToList();
        _searchReportedCount = state.ReportedCount;
        _searchAvailableCount = state.AllItems.Count;
        // The total is the loaded hit count, not the server-reported count, so PageCount matches
        // what can be shown.
        Volatile.Write(ref _totalCount, state.AllItems.Count);
        Volatile.Write(ref _nextPageOffset, state.NextPageOffset);
        _items = state.VisibleItems;
        _selection = state.Selection;
        SelectionAnchorId = state.SelectionAnchorId;
        // Recording the restored context keeps the next paged reload on the restored page instead
        // of resetting it to 1.
        _lastPagingContext = PagingContext;
        _errorMessage = null;
        _isLoading = false;
        _searchReturnKeyword = "";
        // The saved return state is cleared, so ReturnToSearchAsync restores it only once.
        _searchReturnState = null;
        PersistCurrentDirectory();
        MarkLoaded();
        OnPropertyChanged((string?)null);
    }

    public Task SetSearchScopeAsync(FileSearchScope scope, CancellationToken ct = default)
    {
        if (SearchScope == scope)
            return Task.CompletedTask;
        SearchScope = scope;
        // A scope change reruns the active search; if no results are shown, it only stores the
        // scope for the next search.
        return IsSearchResult
            ? SearchCoreAsync(ActiveSearchKeyword, ct, preserveLoadedOffset: 0)
            : Task.CompletedTask;
    }

    private void CancelSearchRequest()
    {
        _searchCancellation?.Cancel();
        // Clearing the key lets PerformSearchAsync start the same search again, because its
        // duplicate guard needs both a live source and a matching key.
        _searchRequestKey = null;
    }

    private void ApplySearchPage(bool resetPage = false, int? visibleCount = null)
    {
        if (!IsSearchResult || _searchItems is null) return;
        if (resetPage)
        {
            SearchScrollId = Guid.NewGuid();
            Page = 1;
        }
        // Clamps the page to the local hit count, for example Page 7 with 120 hits and a limit of
        // 50 becomes page 3.
        Page = Math.Clamp(Page, 1, Math.Max(1, (_searchItems.Count + FetchLimit - 1) / FetchLimit));
        // Paged mode takes one slice, so with 120 hits and a limit of 50, page 3 shows items 100
        // to 119 with next offset 120. Unpaged mode shows the first visibleCount or FetchLimit
        // hits as one growing list.
        int start = IsPaged ? (Page - 1) * FetchLimit : 0;
        int count = IsPaged ? FetchLimit : visibleCount ?? FetchLimit;
        // Build the page off to the side, then publish it together with PageCount.
        var page = _searchItems.Skip(start).Take(count).ToList();
        SetPageState(page, _searchItems.Count, start + page.Count);
        _lastPagingContext = PagingContext;
        OnPropertyChanged(nameof(PageCount));
    }

    private void ApplySearchSort()
    {
        // Search hits cannot be sorted by open time or show the opened column, so an open-time
        // sort becomes an update-time sort with the same direction, and the column switches to
        // modified.
        if (Sort.SortField == FileSort.Field.OpenTime || TimeColumn == FileTimeColumn.Opened)
            ApplyResolvedSort(new ResolvedSort(
                Sort.SortField == FileSort.Field.OpenTime ? new FileSort(FileSort.Field.UpdateTime, Sort.Ascending) : Sort,
                FolderPin,
                FileTimeColumn.Modified));
        // During a fresh search this runs before results exist, so only the sort adjustment above
        // applies.
        if (_searchItems is null) return;
        _searchItems = FileSearchResults.SortItems(_searchItems, Sort, FolderPin);
        Selection = new HashSet<string>();
        ApplySearchPage(resetPage: true);
    }

    private string SearchHistoryKey => $"searchHistory_{EffectiveUserId}";

    private void LoadHistory()
    {
        // History is stored per user as a JSON array of strings; malformed JSON or a JSON null
        // both yield an empty list.
        string json = _env.Settings.GetString(SearchHistoryKey, "[]");
        try
        {
            SearchHistory = JsonSerializer.Deserialize<List<string>>(json) ?? [];
        }
        catch (JsonException)
        {
            SearchHistory = [];
        }
    }

    private void AddHistory(string keyword)
    {
        // Moves the keyword to the front without duplicating it: ["a","b","c"] plus "b" gives
        // ["b","a","c"], then the list is cut to SearchHistoryMax.
        var next = SearchHistory.Where(existing => existing != keyword).ToList();
        next.Insert(0, keyword);
        if (next.Count > SearchHistoryMax)
            next = next.Take(SearchHistoryMax).ToList();
        SearchHistory = next;
        _env.Settings.SetString(SearchHistoryKey, JsonSerializer.Serialize(next));
    }

    public void RemoveHistory(string keyword)
    {
        SearchHistory = SearchHistory.Where(existing => existing != keyword).ToList();
        _env.Settings.SetString(SearchHistoryKey, JsonSerializer.Serialize(SearchHistory));
    }

    public void ClearSearchHistory()
    {
        SearchHistory = [];
        _env.Settings.SetString(SearchHistoryKey, "[]");
    }

    /// <summary>
    /// Re-runs a picked history chip. Sets the box text first so
    /// PerformSearchAsync's trimmed non-empty guard still holds for a chip that
    /// arrived only as a keyword string.
    /// </summary>
    public Task SearchHistoryKeywordAsync(string keyword, CancellationToken ct = default)
    {
        SearchText = keyword;
        return PerformSearchAsync(ct);
    }

    /// <summary>
    /// Fills in star times for starred search hits: first from the rows already
    /// listed, then with one batched lookup for the rest. A failed lookup leaves
    /// the times blank and never fails the search.
    /// </summary>
    private async Task<List<FileItem>> EnrichingStarTimesAsync(
        IReadOnlyList<FileItem> searchItems, CancellationToken ct)
    {
        // Outside starred-only mode the hits are returned as a new list, without any lookup.
        if (!StarredOnly)
            return [.. searchItems];
        // 1. cached star times from the folder we just left.
        var cached = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        foreach (FileItem row in Items)
        {
            if (row.StarTime is { } st)
                cached[row.Id] = st;
        }
        var enriched = searchItems.ToList();
        var missing = new HashSet<string>(StringComparer.Ordinal);
        // The list is new, but the FileItem objects are shared with the search results, so star
        // times are written onto the result items themselves.
        foreach (FileItem row in enriched)
        {
            // Only starred rows that still lack a star time are filled or queued for lookup.
            if (!row.IsStarred || row.StarTime is not null)
                continue;
            if (cached.TryGetValue(row.Id, out DateTime st))
                row.StarTime = st;
            else
                missing.Add(row.Id);
        }
        if (missing.Count == 0)
            return enriched;
        // 2. one batched lookup for the remaining ids.
        Dictionary<string, DateTime> fetched;
        try
        {
            fetched = await _env.FileService.StarTimesAsync(missing, ct).ConfigureAwait(false);
        }
        catch
        {
            return enriched; // offline / error: leave them blank, never fail the search
        }
        // Rows are matched only by id, so the lookup result is applied to any row whose id it
        // contains.
        foreach (FileItem row in enriched)
        {
            if (fetched.TryGetValue(row.Id, out DateTime st))
                row.StarTime = st;
        }
        return enriched;
    }

    public async Task PerformSearchAsync(CancellationToken ct = default)
    {
        // Only the trimmed keyword is searched and stored in history, and a blank box does
        // nothing.
        string keyword = SearchText.Trim();
        if (keyword.Length == 0)
            return;
        // When entering search from a folder view, the scope defaults to all files at the root and
        // to the current folder anywhere else.
        if (!IsSearchResult)
        {
            WillNavigateDirectory?.Invoke(CurrentDirectoryId);
            SearchScope = CurrentDirectoryId == "0" ? FileSearchScope.AllFiles : FileSearchScope.CurrentDirectory;
        }
        // The key format matches the one SearchCoreAsync stores, so repeating a search that is
        // still running returns early without re-adding it to history.
        string key = $"{keyword}|{SearchDirectoryId}|{TypeFilter}|{ExtFilter}";
        if (_searchCancellation is not null && _searchRequestKey == key)
            return;
        AddHistory(keyword);
        await SearchCoreAsync(keyword, ct).ConfigureAwait(false);
    }

    private async Task<ReloadResult> SearchCoreAsync(string keyword, CancellationToken ct,
        bool resetPage = true, int preserveLoadedOffset = 0)
    {
        CancelSearchRequest();
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _searchCancellation = cancellation;
        var token = cancellation.Token;
        // Scope and filters are captured once so the request, its duplicate key and later
        // comparisons all refer to the same values even if the properties change during the await.
        string scopedDirectoryId = SearchDirectoryId, scopedExt = ExtFilter;
        var scopedTypeFilter = TypeFilter;
        _searchRequestKey = $"{keyword}|{scopedDirectoryId}|{scopedTypeFilter}|{scopedExt}";
        int epoch = Interlocked.Increment(ref _reloadEpoch);
        // Keeps at least as many rows visible as were already loaded when the caller passes a
        // preserved offset, but never fewer than one fetch limit.
        int visibleCount = Math.Max(preserveLoadedOffset, FetchLimit);
        IsLoading = true;
        IsSearchResult = true;
        ActiveSearchKeyword = keyword;
        SearchReturnKeyword = "";
        ErrorMessage = null;
        // A fresh search empties the results and the page before the round-trip, so stale hits are
        // not shown while the request runs.
        if (resetPage)
        {
            SearchScrollId = Guid.NewGuid();
            _searchItems = null;
            SearchReportedCount = 0;
            SearchAvailableCount = 0;
            // Empty the page before the network round-trip rather than after it.
            Page = 1;
            Selection = new HashSet<string>();
            SetPageState([], 0, 0);
        }
        if (resetPage) ApplySearchSort();
        try
        {
            FileSearchResults results;
            try
            {
                results = await _env.FileService.SearchAllAsync(keyword, scopedDirectoryId, scopedTypeFilter, scopedExt, 10000, token).ConfigureAwait(false);
                // A result is discarded if another reload or search has started, or if the search
                // was cleared while the request was running.
                if (!StillCurrent(epoch) || !IsSearchResult)
                    return new ReloadResult(false, epoch);
                // Fill in star times for starred hits (see the helper). Any
                // lookup failure leaves the times null rather than failing the
                // search.
                var enriched = await EnrichingStarTimesAsync(results.Items, token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                Dispatch(() =>
                {
                    if (!StillCurrent(epoch) || !IsSearchResult) return;
                    // Hits are de-duplicated by id and then sorted locally with the current sort
                    // and folder pin.
                    _searchItems = FileSearchResults.SortItems(MergeDistinctById([], enriched), Sort, FolderPin);
                    SearchReportedCount = results.TotalCount;
                    SearchAvailableCount = _searchItems.Count;
                    ApplySearchPage(resetPage, visibleCount);
                    Selection = Selection.Intersect(_searchItems.Select(item => item.Id)).ToHashSet();
                    ScheduleHistoryParentsResolve();
                    MarkLoaded();
                });
                return new ReloadResult(true, epoch);
            }
            catch (Exception ex)
            {
                // Errors are reported only for the current, uncancelled request; every failure
                // returns an unsuccessful result.
                if (StillCurrent(epoch) && !token.IsCancellationRequested)
                    Handle(ex);
                return new ReloadResult(false, epoch);
            }
        }
        finally
        {
            // Another search may already have replaced the source, so the shared fields are
            // cleared only if they still belong to this request.
            if (ReferenceEquals(_searchCancellation, cancellation))
            {
                _searchCancellation = null;
                _searchRequestKey = null;
            }
            cancellation.Dispose();
            Dispatch(() =>
            {
                // Only the current request turns the loading flag off, so a superseded search
                // cannot hide the spinner of a newer one.
                if (StillCurrent(epoch))
                    IsLoading = false;
            });
        }
    }

    public async Task ClearSearchAsync(CancellationToken ct = default)
    {
        if (!IsSearchResult)
            return;
        CancelSearchRequest();
        _searchItems = null;
        SearchText = "";
        ActiveSearchKeyword = "";
        IsSearchResult = false;
        // Sort memory returns to the folder scope and the folder's locally remembered sort before
        // the directory listing is reloaded.
        ResetSortMemoryScope();
        ApplyLocalSortMemory(CurrentDirectoryId);
        await ReloadAsync(ct).ConfigureAwait(false);
    }

    public Task ClearSearchInputAsync(CancellationToken ct = default)
    {
        if (IsSearchResult)
            return ClearSearchAsync(ct);
        SearchText = "";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing when no search view has been saved to return to.
    /// </summary>
    public Task ReturnToSearchAsync(CancellationToken ct = default)
    {
        if (_searchReturnState is { } state)
            RestoreSearchState(state);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only rows of the visible page count; selected ids that are not shown are left out.
    /// </summary>
    public IReadOnlyList<FileItem> SelectedItems =>
        Items.Where(item => Selection.Contains(item.Id)).ToList();

    /// <summary>
    /// Returns the id of the row that should take focus, or null when there are no rows or no
    /// movement.
    /// </summary>
    public string? KeyboardMove(int delta, bool extend)
    {
        var rows = Items;
        if (rows.Count == 0 || delta == 0)
            return null;
        var ids = rows.Select(item => item.Id).ToList();
        if (Selection.Count == 0)
        {
            // With nothing selected, a downward move selects the first row and an upward move
            // selects the last.
            int startIndex = delta > 0 ? 0 : ids.Count - 1;
            Selection = new HashSet<string>([ids[startIndex]], StringComparer.Ordinal);
            SelectionAnchorId = ids[startIndex];
            return ids[startIndex];
        }
        var selected = new List<int>();
        for (int i = 0; i < ids.Count; i++)
            if (Selection.Contains(ids[i]))
                selected.Add(i);
        string? anchor = SelectionAnchorId;
        int anchorIndex = anchor is null ? -1 : ids.IndexOf(anchor);
        // Plain Up/Down continues from the anchor instead of restarting from
        // the selected range's edge.
        int origin = !extend && anchorIndex >= 0
            ? anchorIndex
            : (selected.Count == 0 ? 0 : delta > 0 ? selected.Max() : selected.Min());
        // The new position is clamped to the first and last row, so moving past either end stays
        // on that end.
        int current = Math.Min(Math.Max(origin + delta, 0), ids.Count - 1);
        string? currentId = ids[current];
        if (extend)
        {
            // If the anchor is not among the visible rows, the range grows from the origin, and an
            // anchor is stored only if none was set.
            int anchorForRange = anchorIndex >= 0 ? anchorIndex : origin;
            if (SelectionAnchorId is null)
                SelectionAnchorId = ids[anchorForRange];
            int low = Math.Min(anchorForRange, current), high = Math.Max(anchorForRange, current);
            var range = new HashSet<string>(StringComparer.Ordinal);
            for (int i = low; i <= high; i++)
                range.Add(ids[i]);
            Selection = range;
        }
        else
        {
            Selection = new HashSet<string>([currentId], StringComparer.Ordinal);
            SelectionAnchorId = currentId;
        }
        return currentId;
    }
}
