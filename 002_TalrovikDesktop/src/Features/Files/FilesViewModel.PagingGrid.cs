/*
 * Pages the file grid and loads or saves remarks. The paged reload fetches one page, and if the
 * total has shrunk below the requested page it refetches the last page. It then publishes the
 * items, sort, path and trimmed selection in one dispatched block, guarded by the reload epoch.
 * PagingContext fingerprints the current view so that a change of folder, search, filter or sort
 * sends the next reload back to page 1. Search results are paged locally through ApplySearchPage
 * instead of being refetched. Remark edits patch the item and the cached listing in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

public sealed partial class FilesViewModel
{
    public bool IsPaged => FilesPagingSettings.IsPaged(_env.Settings);

    /// <summary>
    /// With paging off, the fetch size falls back to PageSize and the offset stays 0.
    /// </summary>
    internal int FetchLimit => IsPaged
        ? FilesPagingSettings.PageSize(_env.Settings)
        : PageSize;

    internal int FetchOffset => IsPaged ? (Page - 1) * FetchLimit : 0;
    public int TotalCount => Volatile.Read(ref _totalCount);
    /// <summary>
    /// Ceiling division, never below 1: a total of 101 with a limit of 50 gives (101+49)/50 = 3
    /// pages, and an empty list still has 1 page.
    /// </summary>
    public int PageCount => Math.Max(1, (TotalCount + FetchLimit - 1) / FetchLimit);

    /// <summary>
    /// Any difference in this string between reloads means the view changed, and ReloadPagedAsync
    /// then starts again at page 1 instead of keeping Page.
    /// </summary>
    internal string PagingContext => string.Join('|',
        IsSearchResult ? SearchDirectoryId : CurrentDirectoryId,
        IsSearchResult ? ActiveSearchKeyword : "",
        ActiveLabelFilter?.Id ?? "",
        IsHistoryList ? "h" : "",
        Sort.SortField, Sort.Ascending ? "asc" : "desc",
        FolderPin ? "pin" : "",
        TypeFilter, ExtFilter);

    public void ChangePage(int newPage)
    {
        if (!IsPaged) return;
        // Out-of-range requests clamp to the first or last page; landing on the page already shown
        // does nothing.
        int next = Math.Clamp(newPage, 1, PageCount);
        if (next == Page) return;
        // Clear the selection before switching pages.
        Selection = new HashSet<string>(StringComparer.Ordinal);
        // Search results are sliced locally from the loaded hits, while every other mode refetches
        // from the server.
        Page = next;
        if (IsSearchResult)
            ApplySearchPage();
        else
            PendingWorkForTests = ReloadAsync();
    }

    /// <summary>
    /// A paging setting change restarts at page 1 and records the current context, so the triggered
    /// reload keeps page 1 instead of treating the view as changed.
    /// </summary>
    private void OnPagingSettingChanged() => Dispatch(() =>
    {
        Page = 1;
        _lastPagingContext = PagingContext;
        OnPropertyChanged(nameof(IsPaged));
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(HasMore));
        // Nothing is reloaded while the list is empty.
        if (Items.Count > 0)
        {
            if (IsSearchResult)
                ApplySearchPage(resetPage: true);
            else
                PendingWorkForTests = ReloadAsync();
        }
    });

    private async Task<ReloadResult> ReloadPagedAsync(
        int epoch, string requestDirectoryId, bool useSortMemory, CancellationToken ct)
    {
        string context = PagingContext;
        // Keeps the current page only while the view fingerprint is unchanged since the last paged
        // reload.
        int page = context == _lastPagingContext ? Page : 1;
        _lastPagingContext = context;
        int limit = FetchLimit;
        ModePage fetched = await FetchCurrentModePageAsync((page - 1) * limit, ct, limit, useSortMemory).ConfigureAwait(false);
        // A newer reload bumped the epoch while this fetch was in flight, so the result is
        // dropped.
        if (!StillCurrent(epoch)) return new ReloadResult(false, epoch);
        int pageCount = Math.Max(1, (fetched.Total + limit - 1) / limit);
        // The requested page can lie past the end if rows vanished: page 5 with a total of 180 and
        // a limit of 50 gives 4 pages, so page 4 at offset 150 is fetched instead.
        if (page > pageCount)
        {
            page = pageCount;
            fetched = await FetchCurrentModePageAsync((page - 1) * limit, ct, limit, useSortMemory).ConfigureAwait(false);
            if (!StillCurrent(epoch)) return new ReloadResult(false, epoch);
        }
        // Folders are removed only from a plain directory listing while filtering; search, history
        // and label pages are shown as fetched.
        IEnumerable<FileItem> visible = !IsFiltering || IsSearchResult || IsHistoryList || ActiveLabelFilter is not null
            ? fetched.Items
            : fetched.Items.Where(item => !item.IsFolder);
        var items = MergeDistinctById([], visible);
        var ids = items.Select(item => item.Id).ToHashSet();
        int rangeStart = (page - 1) * limit;
        int nextOffset = PageEndOffset(rangeStart, fetched.Offset, fetched.RawCount, fetched.Total);
        var raw = fetched.Raw;
        // Server sort resolution only applies to directory listings, which are the only pages
        // carrying a raw page.
        ResolvedSort? resolvedSort = raw is null ? null : ResolveServerSort(useSortMemory, raw);
        int landedPage = page;
        Dispatch(() =>
        {
            // The epoch is checked again on the UI thread because another reload can start between
            // the fetch and this callback.
            if (!StillCurrent(epoch)) return;
            if (resolvedSort is { } confirmedSort)
            {
                ApplyResolvedSort(confirmedSort);
                RememberServerSortLocally(requestDirectoryId, confirmedSort);
            }
            Page = landedPage;
            SetPageState(items, fetched.Total, nextOffset);
            if (fetched.Path is not null)
                SetPathState(fetched.Path);
            else if (IsHistoryList || ActiveLabelFilter is not null)
                SetPathState(Array.Empty<PathNode>());
            // Selected ids that are not on the new page are dropped.
            Selection = Selection.Intersect(ids).ToHashSet();
            OnPropertyChanged(nameof(PageCount));
            if (!IsHistoryList)
                RefreshFolderDurationsAsync(ct);
        });
        MarkLoaded();
        _restoringLastDirectory = false;
        return new ReloadResult(true, epoch);
    }

    /// <summary>
    /// Every exception from the file-info call falls through to the remark endpoint, and if that
    /// also throws the result is an empty string.
    /// </summary>
    public async Task<string> LoadRemarkAsync(FileItem item, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Read the remark from the file info; fall back to the remark endpoint.
        try
        {
            return (await _env.FileService.FileInfoAsync(item.Id, item.IsFolder, ct).ConfigureAwait(false)).Desc;
        }
        catch
        {
            try
            {
                return await _env.FileService.GetRemarkAsync(item.Id, ct).ConfigureAwait(false);
            }
            catch
            {
                return "";
            }
        }
    }

    public async Task SetRemarkAsync(FileItem item, string remark, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(remark);
        try
        {
            await _env.FileService.SetRemarkAsync(item.Id, remark, ct).ConfigureAwait(false);
            // A whitespace-only remark counts as no remark for the badge.
            bool has = remark.Trim().Length > 0;
            Dispatch(() =>
            {
                item.HasRemark = has;
            });
            // Patch the cached listing of the item's parent (or of the folder
            // shown now when the parent is unknown) so the remark badge stays
            // right without a refetch.
            string parentCid = string.IsNullOrEmpty(item.ParentId) ? CurrentDirectoryId : item.ParentId;
            // The cache is patched only after the server call succeeds; a failure goes to Handle
            // and leaves both the item and the cache unchanged.
            _env.FileListCache.UpdateItem(parentCid, item.Id, target => target.HasRemark = has);
        }
        catch (Exception ex)
        {
            Handle(ex);
        }
    }
}
