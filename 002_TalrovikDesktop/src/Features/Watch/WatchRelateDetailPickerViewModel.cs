/*
 * Runs a paged keyword search for watch items while leaving out the item given as ExcludeId, and
 * keeps the user's selection in a set apart from the loaded results. A reset search or LoadMore
 * fetches a page, then posts its result to the dispatcher. A generation counter makes late
 * responses drop their updates once a newer reset has started.
 */
using Avalonia.Threading;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Watch;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Concurrent;

namespace Talrovik.Desktop.Features.Watch;

/// <summary>观看关联详情选择器；浏览状态与确认选择独立管理。</summary>
public sealed partial class WatchRelateDetailPickerViewModel : ObservableObject
{
    private const int PageSize = 40;
    private readonly WatchService _service;
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Each reset search increments this counter. Appends only read it, so a later reset makes a
    /// pending append stale.
    /// </summary>
    private int _searchGeneration;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _loadingMore;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMore))]
    private IReadOnlyList<WatchItem> _results = Array.Empty<WatchItem>();
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMore))]
    private int _total;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMore))]
    private bool _reachedEnd;
    [ObservableProperty] private string _keyword = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedCount), nameof(HasSelection))]
    private IReadOnlySet<int> _selected = new HashSet<int>();

    internal Task LastSearchForTests { get; private set; } = Task.CompletedTask;

    public WatchRelateDetailPickerViewModel(WatchService service, int excludeId, Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        ExcludeId = excludeId;
        // By default, updates are posted to the Avalonia UI thread. Callers can pass another
        // dispatcher, such as a synchronous one.
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
    }

    public int ExcludeId { get; }
    /// <summary>
    /// For example, with 80 results loaded out of 120 and no end reached, more can be loaded.
    /// </summary>
    public bool HasMore => Results.Count < Total && !ReachedEnd;
    public int SelectedCount => Selected.Count;
    public bool HasSelection => Selected.Count > 0;

    public Task StartAsync(CancellationToken ct = default) => SearchAsync(true, ct);
    public void SubmitKeyword() => LastSearchForTests = SearchAsync(true);

    public async Task SearchAsync(bool reset, CancellationToken ct = default)
    {
        if (reset)
            _dispatch(() =>
            {
                IsLoading = true;
                ReachedEnd = false;
            });
        var generation = reset
            ? Interlocked.Increment(ref _searchGeneration)
            : Volatile.Read(ref _searchGeneration);
        // This count is captured before the await so the dispatched update can tell whether an
        // append added anything.
        var previousCount = Results.Count;
        var offset = reset ? 0 : Results.Count;
        try
        {
            var page = await _service.SearchAsync(
                Keyword,
                excludeDetailId: ExcludeId,
                offset: offset,
                limit: PageSize,
                ct: ct).ConfigureAwait(false);
            _dispatch(
                () =>
                {
                    // A response from an older generation is dropped so it cannot overwrite a
                    // newer search.
                    if (generation != Volatile.Read(ref _searchGeneration)) return;
                    Results = reset ? page.Items : [.. Results, .. page.Items];
                    Total = page.TotalCount;
                    // With 40 as the page size, a page of 25 items marks the end. An append that
                    // leaves the count unchanged also marks the end.
                    if (page.Items.Count < PageSize ||
                        (!reset && Results.Count == previousCount))
                        ReachedEnd = true;
                    ErrorMessage = null;
                });
        }
        catch (Exception exception) when (IsCancellation(exception)) { }
        catch (Exception exception)
        {
            // Cancellation skips this handler, so no message is shown. The finally block still
            // clears IsLoading.
            _dispatch(() =>
            {
                if (generation == Volatile.Read(ref _searchGeneration))
                    ErrorMessage = Localized(exception);
            });
        }
        finally
        {
            _dispatch(() =>
            {
                if (generation == Volatile.Read(ref _searchGeneration))
                    IsLoading = false;
            });
        }
    }

    public void LoadMore()
    {
        // LoadingMore is set synchronously, before the async work starts, so a repeated call
        // returns here.
        if (!HasMore || LoadingMore || IsLoading) return;
        LoadingMore = true;
        LastSearchForTests = LoadMoreCoreAsync();
    }

    private async Task LoadMoreCoreAsync()
    {
        await SearchAsync(false).ConfigureAwait(false);
        // SearchAsync catches its own exceptions, so this line still runs after a failed page.
        _dispatch(() => LoadingMore = false);
    }

    public bool IsSelected(int id) => Selected.Contains(id);

    public void ToggleSelection(int id)
    {
        // A new set is assigned instead of mutating the old one, so the property setter sees a new
        // reference and raises change notifications.
        var next = new HashSet<int>(Selected);
        if (!next.Remove(id)) next.Add(id);
        Selected = next;
    }

    public IReadOnlyList<int> ConfirmedMultimediaIds()
    {
        var ids = new List<int>();
        // Only selected ids that appear in the loaded Results contribute, and each is mapped to
        // its MultimediaId.
        ids.AddRange(Results.Where(item => Selected.Contains(item.Id))
            .Select(item => item.MultimediaId));
        return ids;
    }

    private static bool IsCancellation(Exception ex) =>
        ex is OperationCanceledException || (ex as ApiException)?.IsCancelled is true;
    private static string Localized(Exception ex) =>
        (ex as ApiException)?.LocalizedMessage ?? ex.Message;
}
