/*
 * Pages keyword search results from a WatchService into observable properties, sixty items at a
 * time. LoadAsync fetches from offset zero on reset, or else from the current result count, and
 * routes its property updates through a dispatch action that by default posts to the Avalonia UI
 * thread. LoadMore blocks overlapping loads with the IsLoading and LoadingMore flags, and
 * LoadMoreIfNeeded calls it when the last item is reached. Cancellations are ignored, and other
 * failures set ErrorMessage.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Watch;

namespace Talrovik.Desktop.Features.Watch;

public sealed partial class WatchSearchViewModel : ObservableObject
{
    private const int PageSize = 60;
    private readonly WatchService _service;
    private readonly Action<Action> _dispatch;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMore))] private IReadOnlyList<WatchItem> _results = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMore))] private int _total;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _loadingMore;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMore))] private bool _reachedEnd;
    /// <summary>
    /// Holds the latest LoadMore task so tests can await it.
    /// </summary>
    internal Task LastLoadMoreForTests { get; private set; } = Task.CompletedTask;
    public string Keyword { get; }
    public WatchSearchViewModel(WatchService service, string keyword, Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(keyword);
        _service = service;
        Keyword = keyword;
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
    }
    /// <summary>
    /// Once ReachedEnd is set, this stays false even if the server's total is larger.
    /// </summary>
    public bool HasMore => Results.Count < Total && !ReachedEnd;
    public async Task LoadAsync(bool reset, CancellationToken ct = default)
    {
        if (reset)
        {
            _dispatch(() =>
            {
                IsLoading = true;
                ReachedEnd = false;
            });
        }
        // Captured before the fetch so a non-reset page that adds nothing can be detected.
        var previousCount = Results.Count;
        var offset = reset ? 0 : Results.Count;
        try
        {
            var page = await _service.SearchAsync(Keyword, null, null, null, null, null, null, 0, false, offset, PageSize, ct).ConfigureAwait(false);
            _dispatch(() =>
            {
                // A new list is built rather than mutated, so the change notification fires.
                Results = reset ? page.Items : [.. Results, .. page.Items];
                Total = page.TotalCount;
                // A short page ends paging, and Total is clamped to the loaded count: with 60
                // shown, a 20-item page gives 80 results and Total 80.
                if (page.Items.Count < PageSize || (!reset && Results.Count == previousCount))
                {
                    ReachedEnd = true;
                    Total = Results.Count;
                }
                ErrorMessage = null;
            });
        }
        catch (Exception ex) when (IsCancellation(ex)) { }
        catch (Exception ex) { _dispatch(() => ErrorMessage = Localized(ex)); }
        finally { _dispatch(() => IsLoading = false); }
    }
    public void LoadMore()
    {
        // LoadingMore is set synchronously, so a second call returns before the first load
        // finishes.
        if (!HasMore || LoadingMore || IsLoading) return;
        LoadingMore = true;
        LastLoadMoreForTests = LoadMoreCoreAsync();
    }
    private async Task LoadMoreCoreAsync()
    {
        await LoadAsync(reset: false).ConfigureAwait(false);
        // LoadAsync catches its own exceptions, so this reset is reached after failures too.
        _dispatch(() => LoadingMore = false);
    }
    public void LoadMoreIfNeeded(int index) { if (Results.Count > 0 && index == Results.Count - 1) LoadMore(); }
    private static bool IsCancellation(Exception ex) => ex is OperationCanceledException || ex is ApiException { IsCancelled: true };
    private static string Localized(Exception ex) => (ex as ApiException)?.LocalizedMessage ?? ex.Message;
}
