using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Zalbelor.Net.Listen;
using Zalbelor.Net.Networking;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// Data model for the Listen book shelf: the four horizontally scrolling rows. Loads all
/// four sections concurrently, keeps the shared loading / error state, and reports a played
/// item back to 115 (`POST /listen/listened_sync`). After a short delay it also moves the
/// item to the head of the recent-listen row.
///
/// <para>
/// Kept transport-free so the view model is testable without Avalonia / an audio host:
/// the dispatcher, the clock and the delay are parameters; <see cref="MarkRecentPlayedAsync"/>
/// is internal so tests can drive it on a thread-pool thread instead of the UI thread.
/// <see cref="LoadAsync"/> dispatches its observable-state writes through
/// <c>Dispatcher.UIThread</c> the way the other library screens do.
/// </para>
/// </summary>
public sealed partial class ListenShelfViewModel : ObservableObject
{
    /// <summary>The slice requested per section — 20 items for each row.</summary>
    private const int PreviewLimit = 20;

    /// <summary>A shelf older than 45 minutes is refetched.</summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(45);

    /// <summary>
    /// Wait ~1 s after reporting a played track before reordering the recent-listen row.
    /// </summary>
    private static readonly TimeSpan RecentReorderDelay = TimeSpan.FromSeconds(1);

    private readonly ListenService _service;
    private readonly Action<Action> _dispatch;
    private readonly Func<DateTime> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    private bool _didLoad;
    private DateTime _lastLoadedAt = DateTime.MinValue;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private IReadOnlyDictionary<ListenSection, ListenPage> _sections
        = new Dictionary<ListenSection, ListenPage>();

    public ListenShelfViewModel(
        ListenService service,
        Action<Action>? dispatch = null,
        Func<DateTime>? now = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _now = now ?? (() => DateTime.UtcNow);
        _delay = delay ?? Task.Delay;
    }

    /// <summary>书架所用的服务（页内打开详情、列表时沿用）。</summary>
    public ListenService Service => _service;

    /// <summary>Items the shelf shows for <paramref name="section"/> ([] until loaded).</summary>
    public IReadOnlyList<ListenItem> Items(ListenSection section) =>
        Sections.TryGetValue(section, out var page) ? page.Items : [];

    /// <summary>Server-side total for <paramref name="section"/>, or <c>null</c> until loaded.</summary>
    public int? Count(ListenSection section) =>
        Sections.TryGetValue(section, out var page) ? page.TotalCount : null;

    /// <summary>
    /// Loads (or, when <paramref name="force"/>, refreshes) all four shelf rows in parallel —
    /// four calls at size 20. Once loaded, a call without <paramref name="force"/> does
    /// nothing. The loading flag is only raised while no rows are present yet. A failure
    /// keeps whatever rows loaded before and surfaces the localized message.
    /// </summary>
    public async Task LoadAsync(bool force = false, CancellationToken ct = default)
    {
        if (!force && _didLoad)
        {
            return;
        }
        // Rows already shown stay visible during a forced refresh without the loading flag. The
        // flag is raised only while the shelf is still empty.
        _dispatch(() => IsLoading = Sections.Count == 0);
        _dispatch(() => ErrorMessage = null);
        try
        {
            var recentTask = _service.RecentListenAsync(limit: PreviewLimit, offset: 0, ct);
            var collectionTask = _service.CollectionListenAsync(fileId: 0, userId: 0, limit: PreviewLimit, offset: 0, ct);
            var addedTask = _service.RecentAddedAsync(limit: PreviewLimit, offset: 0, isNotCounter: false, ct);
            var unlistenedTask = _service.NotListenedAsync(limit: PreviewLimit, offset: 0, ct);
            // All four requests run at once. If any of them fails, WhenAll throws before a
            // dictionary is built, so no row is replaced and the earlier rows remain.
            await Task.WhenAll(recentTask, collectionTask, addedTask, unlistenedTask).ConfigureAwait(true);
            var newSections = new Dictionary<ListenSection, ListenPage>
            {
                [ListenSection.Recent] = recentTask.Result,
                [ListenSection.Collection] = collectionTask.Result,
                [ListenSection.Added] = addedTask.Result,
                [ListenSection.Unlistened] = unlistenedTask.Result,
            };
            // The new dictionary is posted to the dispatcher, so Sections may change after the
            // flags below are already set.
            _dispatch(() => Sections = newSections);
            _didLoad = true;
            // The time is recorded only after a successful load. A failed or cancelled load keeps
            // the old timestamp, so a stale shelf stays stale.
            _lastLoadedAt = _now();
        }
        catch (Exception ex) when (IsCancellation(ex))
        {
            // Cancellation isn't an error to surface.
        }
        catch (Exception ex)
        {
            _dispatch(() => ErrorMessage = Localized(ex));
        }
        finally
        {
            // This runs on success, failure and cancellation alike, so the flag can never stay
            // raised.
            _dispatch(() => IsLoading = false);
        }
    }

    /// <summary>
    /// Records a played track: reports the play to the server and, after a short beat,
    /// moves the item to the top of the recent-listen row. A reporting failure never
    /// breaks playback; it is ignored.
    /// </summary>
    internal async Task MarkRecentPlayedAsync(ListenItem item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Both the report and the reorder are keyed by file id, so an item without one is skipped
        // entirely.
        if (string.IsNullOrEmpty(item.FileId))
        {
            return;
        }
        var fileId = item.FileId;
        // Both tasks start before either is awaited. The one-second delay therefore runs alongside
        // the report, and the reorder still happens when the report fails.
        var report = ReportListenedAsync(item.MultimediaId, fileId, ct);
        var reorder = ReorderAfterDelayAsync(fileId, ct);
        await Task.WhenAll(report, reorder).ConfigureAwait(true);
    }

    /// <summary>
    /// The task is discarded and cannot be cancelled. Even a null item's ArgumentNullException ends
    /// up in that task, not with the caller.
    /// </summary>
    public void MarkRecentPlayed(ListenItem item) =>
        _ = MarkRecentPlayedAsync(item, CancellationToken.None);

    /// <summary>Best-effort report — failures are swallowed.</summary>
    private async Task ReportListenedAsync(int multimediaId, string fileId, CancellationToken ct)
    {
        try
        {
            await _service.MarkListenedAsync(multimediaId, [fileId], ct).ConfigureAwait(true);
        }
        catch
        {
            // The error is ignored; a retry happens on the next play event.
        }
    }

    /// <summary>
    /// Waits out the delay, then moves the played file to the head of the stored
    /// recent-listen page. A cancelled delay ends quietly; a track missing from the page
    /// (or already first) leaves the row as it is.
    /// </summary>
    private async Task ReorderAfterDelayAsync(string fileId, CancellationToken ct)
    {
        try
        {
            // A cancelled delay skips the reorder, but the report already started keeps running.
            await _delay(RecentReorderDelay, ct).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        if (!Sections.TryGetValue(ListenSection.Recent, out var current))
        {
            return;
        }
        var reordered = current.Items.ToList();
        var index = reordered.FindIndex(i => i.FileId == fileId);
        // FindIndex returns -1 when the file is missing and 0 when it is already first. Neither
        // case needs a move.
        if (index <= 0)
        {
            return;
        }
        var item = reordered[index];
        reordered.RemoveAt(index);
        reordered.Insert(0, item);
        // The copy keeps TotalCount and changes only the order of Items.
        var newPage = current with { Items = reordered };
        _dispatch(() =>
        {
            // The dictionary is copied on the UI thread from whatever Sections holds at that
            // moment. Assigning a new instance makes the property raise its change notification.
            var updated = new Dictionary<ListenSection, ListenPage>(Sections)
            {
                [ListenSection.Recent] = newPage,
            };
            Sections = updated;
        });
    }

    /// <summary>
    /// Refetches a shelf older than 45 minutes; the owning view calls this every time the
    /// branch is shown.
    /// </summary>
    public async Task RefreshIfStaleAsync(CancellationToken ct = default)
    {
        if (!_didLoad || IsLoading)
        {
            return; // not loaded yet (first-show path), or a load is already in flight
        }
        // The check uses <=, so a shelf loaded at t is still fresh at exactly t+45 min and is
        // refetched at any later moment.
        if (_now() - _lastLoadedAt <= StaleAfter)
        {
            return;
        }
        await LoadAsync(force: true, ct).ConfigureAwait(true);
    }

    /// <summary>
    /// An ApiException flagged as cancelled counts as a cancellation too, so it is not shown as an
    /// error.
    /// </summary>
    private static bool IsCancellation(Exception ex) =>
        ex is OperationCanceledException || ex is ApiException { IsCancelled: true };

    /// <summary>
    /// Falls back to the raw exception message when the exception is not an ApiException or has no
    /// localized text.
    /// </summary>
    private static string Localized(Exception ex) =>
        (ex as ApiException)?.LocalizedMessage ?? ex.Message;
}
