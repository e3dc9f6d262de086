/*
 * Fetches one page of rows for whichever list the view is showing, picking the source in a fixed
 * order: the history list first, then an active label filter, then the current directory listing.
 * Every branch returns the same ModePage shape so the paging code can treat them alike. Only the
 * directory branch fills in the path, the server time and the raw page; the other two pass null or
 * zero for those.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

public sealed partial class FilesViewModel
{
    private async Task<ModePage> FetchCurrentModePageAsync(
        int offset,
        CancellationToken ct,
        int? limit = null,
        bool? useServerSortMemory = null)
    {
        // An explicit limit wins over PageSize, but the history branch is handed the raw limit
        // argument, not this resolved value.
        int pageSizeValue = limit ?? PageSize;
        if (IsHistoryList)
        {
            var history = await FetchHistoryAsync(offset, ct, limit).ConfigureAwait(false);
            return new ModePage(
                history.Items,
                history.Total, history.Offset, history.RawCount, null, 0, null);
        }
        // For label pages the raw count is simply the number of returned items, and no path or raw
        // page is carried.
        if (ActiveLabelFilter is { } label)
        {
            var labelPage = await _env.FileService.ListByLabelAsync(label.Id, offset, pageSizeValue, ct).ConfigureAwait(false);
            return new ModePage(
                labelPage.Items,
                labelPage.TotalCount,
                labelPage.Offset,
                labelPage.Items.Count,
                null,
                0,
                null);
        }
        // Capture the directory *before* the round-trip so a late response
        // can be checked against the directory it was requested for.
        string requestDir = CurrentDirectoryId;
        // A null useServerSortMemory falls back to the view-model's own UseServerSortMemory
        // setting.
        var raw = await _env.FileService.ListAsync(
            requestDir,
            offset: offset,
            limit: pageSizeValue,
            sort: EffectiveSort,
            typeFilter: TypeFilter,
            extFilter: ExtFilter,
            starredOnly: EffectiveStarredOnly,
            folderPin: FolderPin,
            lastOpenedSinceTicks: 0,
            useServerSortMemory: useServerSortMemory ?? UseServerSortMemory,
            ct).ConfigureAwait(false);
        // The raw listing passes through EnsureDirectoryAlive together with the directory captured
        // above, before any of its fields are used.
        var page = EnsureDirectoryAlive(requestDir, raw);
        // Carry the server clock and the raw page out with the listing.
        return new ModePage(
            page.Items,
            page.TotalCount,
            page.Offset,
            page.Items.Count,
            page.Path,
            page.ServerUtime,
            page);
    }
}
