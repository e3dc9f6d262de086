/*
 * Holds the preview rows of a watch shelf (recent, collection, added and not watched) and loads
 * them from the service. LoadAsync fetches all four rows at once and publishes them as one new
 * dictionary. RefreshIfStaleAsync repeats that load once the data is older than 45 minutes.
 * MarkRecentPlayed reports a watch to the service and, a second later, moves the item to the front
 * of the recent row. Every property change goes through the injected dispatch delegate, which by
 * default posts to the Avalonia UI thread; the clock and the delay can be injected too.
 */
using System.Collections.Concurrent;
using Avalonia.Threading;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Watch;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Watch;

public sealed partial class WatchShelfViewModel : ObservableObject
{
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(45);
    private static readonly TimeSpan MarkPlayedReorderDelay = TimeSpan.FromSeconds(1);
    private const int PreviewLimit = 20;

    private readonly WatchService _service;
    private readonly Action<Action> _dispatch;
    private readonly Func<DateTime> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Set only after a successful load, so a failed or cancelled load lets the next non-forced
    /// LoadAsync try again.
    /// </summary>
    private bool _didLoad;
    /// <summary>
    /// MinValue makes any elapsed-time check treat the shelf as very old.
    /// </summary>
    private DateTime _lastLoadedAt = DateTime.MinValue;

    public WatchShelfViewModel(
        WatchService service,
        Action<Action>? dispatch = null,
        Func<DateTime>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        _dispatch = dispatch
            ?? (action => Dispatcher.UIThread.Post(action));
        _now = now ?? (() => DateTime.UtcNow);
        _delay = delay ?? Task.Delay;
    }

    [ObservableProperty] public partial IReadOnlyDictionary<WatchSection, WatchPage> Sections { get; set; } =
        new Dictionary<WatchSection, WatchPage>();

    [ObservableProperty] public partial bool IsLoading { get; set; }
    [ObservableProperty] public partial string? ErrorMessage { get; set; }

    /// <summary>书架所用的服务（页内打开详情、列表时沿用）。</summary>
    public WatchService Service => _service;

    public IReadOnlyList<WatchItem> Items(WatchSection section) =>
        Sections.TryGetValue(section, out var page) ? page.Items : Array.Empty<WatchItem>();

    /// <summary>
    /// Null means the section has not been loaded, which is different from a loaded section with
    /// zero items.
    /// </summary>
    public int? Count(WatchSection section) =>
        Sections.TryGetValue(section, out var page) ? page.TotalCount : null;

    public async Task LoadAsync(bool force = false, CancellationToken ct = default)
    {
        if (!force && _didLoad)
        {
            return;
        }

        // Only the first load shows the loading flag; refreshes keep the current rows on screen.
        var initialLoading = Sections.Count == 0;
        _dispatch(() =>
        {
            IsLoading = initialLoading;
            ErrorMessage = null;
        });

        try
        {
            var recentTask = _service.RecentWatchAsync(PreviewLimit, 0, ct);
            var collectionTask = _service.CollectionWatchAsync(0, 0, PreviewLimit, 0, ct);
            var addedTask = _service.RecentAddedAsync(PreviewLimit, 0, false, ct);
            var unlistenedTask = _service.NotWatchedAsync(PreviewLimit, 0, ct);
            // If any request fails, WhenAll throws before a new dictionary is built, so the shelf
            // keeps its previous rows.
            await Task.WhenAll(recentTask, collectionTask, addedTask, unlistenedTask).ConfigureAwait(true);

            var next = new Dictionary<WatchSection, WatchPage>
            {
                [WatchSection.Recent] = recentTask.Result,
                [WatchSection.Collection] = collectionTask.Result,
                [WatchSection.Added] = addedTask.Result,
                [WatchSection.Unlistened] = unlistenedTask.Result,
            };
            // With the default dispatcher this is posted, so Sections may update after _didLoad
            // and _lastLoadedAt are set.
            _dispatch(() => Sections = next);
            _didLoad = true;
            _lastLoadedAt = _now();
        }
        catch (OperationCanceledException)
        {
            // Leave the shelf untouched.
        }
        catch (ApiException error) when (error.IsCancelled)
        {
            // A cancelled API call clears the loading flag but sets no error message.
            _dispatch(() => IsLoading = false);
            return;
        }
        catch (Exception error)
        {
            _dispatch(() => ErrorMessage = Localized(error));
        }

        // Reached after success, after OperationCanceledException and after a general error.
        _dispatch(() => IsLoading = false);
    }

    public void MarkRecentPlayed(WatchItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (string.IsNullOrEmpty(item.FileId))
        {
            return;
        }

        var fileId = item.FileId;
        // Both tasks are discarded and run side by side, so the reorder does not wait for the
        // server call.
        _ = MarkRecentWatchedAsync(item.MultimediaId, fileId);
        _ = ReorderRecentAfterDelayAsync(fileId);
    }

    internal async Task MarkRecentWatchedAsync(int multimediaId, string fileId)
    {
        try
        {
            // Failures are swallowed, so the local reorder still happens when marking fails.
            await _service.MarkWatchedAsync(multimediaId, [fileId]).ConfigureAwait(true);
        }
        catch
        {
        }
    }

    internal async Task ReorderRecentAfterDelayAsync(string fileId)
    {
        try
        {
            await _delay(MarkPlayedReorderDelay, CancellationToken.None).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (!Sections.TryGetValue(WatchSection.Recent, out var page))
        {
            return;
        }

        var fromIndex = -1;
        for (var index = 0; index < page.Items.Count; index++)
        {
            if (page.Items[index].FileId == fileId)
            {
                fromIndex = index;
                break;
            }
        }

        // -1 means the item is not in the row and 0 means it is already first.
        if (fromIndex <= 0)
        {
            return;
        }

        // Example: items [A, B, C] with C matching become [C, A, B]; TotalCount and Offset carry
        // over unchanged.
        var reordered = page.Items.ToList();
        var watchedItem = reordered[fromIndex];
        reordered.RemoveAt(fromIndex);
        reordered.Insert(0, watchedItem);
        var newPage = new WatchPage(reordered, page.TotalCount, page.Offset);
        _dispatch(() =>
        {
            // Copies Sections as it is when the dispatched action runs, so other rows replaced by
            // a load in the meantime are kept.
            var next = new Dictionary<WatchSection, WatchPage>(Sections)
            {
                [WatchSection.Recent] = newPage,
            };
            Sections = next;
        });
    }

    public async Task RefreshIfStaleAsync(CancellationToken ct = default)
    {
        if (!_didLoad || IsLoading)
        {
            return;
        }

        // Example: loaded at 10:00, a call at exactly 10:45 does not reload, and a call at 10:46
        // does.
        if (_now() - _lastLoadedAt <= StaleAfter)
        {
            return;
        }

        await LoadAsync(force: true, ct).ConfigureAwait(true);
    }

    private static string Localized(Exception error) =>
        error is ApiException api ? api.LocalizedMessage : error.Message;
}
