/*
 * Runs a paged search for ListenItem entries that leaves out one id, and keeps the results, the
 * total and the loading flags as observable state for a view. StartAsync and SubmitKeyword start a
 * fresh search, and LoadMore appends the next page. Each fresh search bumps a shared generation
 * number, and every posted update checks it, so replies from superseded searches are dropped.
 */
using Avalonia.Threading;
using Zalbelor.Net.Listen;
using Zalbelor.Net.Networking;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Listen;

public sealed partial class ListenRelateDetailPickerViewModel : ObservableObject
{
    private const int PageSize = 40;
    private readonly ListenService _service;
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Each reset search increments this, and a callback whose captured value no longer matches
    /// changes nothing.
    /// </summary>
    private int _generation;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private bool _loadingMore;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMore))]
    private IReadOnlyList<ListenItem> _results = Array.Empty<ListenItem>();

    [ObservableProperty]
    private string _keyword = "";

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMore))]
    private int _total;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMore))]
    private bool _reachedEnd;

    /// <summary>
    /// Holds the last task started by SubmitKeyword or LoadMore, so callers can await the work
    /// those void methods begin.
    /// </summary>
    internal Task PendingWork { get; private set; } = Task.CompletedTask;

    public ListenRelateDetailPickerViewModel(
        ListenService service,
        int excludeId,
        Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        ExcludeId = excludeId;
        // Without a delegate, updates are posted to the Avalonia UI thread; a supplied one can run
        // them another way.
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
    }

    public int ExcludeId { get; }

    /// <summary>
    /// With Total 100 and 40 results this is true, but ReachedEnd stops paging even if the total is
    /// never reached.
    /// </summary>
    public bool HasMore => Results.Count < Total && !ReachedEnd;

    public Task StartAsync(CancellationToken ct = default) =>
        SearchAsync(true, ct);

    public void SubmitKeyword()
    {
        PendingWork = SearchAsync(true, CancellationToken.None);
    }

    public async Task SearchAsync(bool reset, CancellationToken ct = default)
    {
        // A load-more reads the generation without bumping it, so a reset started meanwhile makes
        // its page stale.
        var generation = reset
            ? Interlocked.Increment(ref _generation)
            : Volatile.Read(ref _generation);
        if (reset)
        {
            _dispatch(() =>
            {
                IsLoading = true;
                ReachedEnd = false;
            });
        }
        var previousCount = Results.Count;

        try
        {
            var page = await _service.SearchAsync(
                Keyword,
                excludeId: ExcludeId,
                offset: reset ? 0 : Results.Count,
                limit: PageSize,
                cancellationToken: ct).ConfigureAwait(false);

            _dispatch(() =>
            {
                if (generation != Volatile.Read(ref _generation))
                {
                    return;
                }
                var combined = reset
                    ? page.Items.ToList()
                    : Results.Concat(page.Items).ToList();
                Results = combined;
                Total = page.TotalCount;
                // A short page, such as 20 items against PageSize 40, or an append that added
                // nothing marks the end.
                if (page.Items.Count < PageSize ||
                    (!reset && combined.Count == previousCount))
                {
                    ReachedEnd = true;
                }
                ErrorMessage = null;
            });
        }
        catch (Exception exception) when (IsCancellation(exception))
        {
        }
        catch (Exception exception)
        {
            // Only the current search shows an error; cancellations were caught above and leave
            // ErrorMessage as it was.
            _dispatch(() =>
            {
                if (generation == Volatile.Read(ref _generation))
                {
                    ErrorMessage = Localized(exception);
                }
            });
        }
        finally
        {
            _dispatch(() =>
            {
                if (generation == Volatile.Read(ref _generation))
                {
                    IsLoading = false;
                }
            });
        }
    }

    public void LoadMore()
    {
        // Skipped while a reset or another append is running, so one offset isn't requested twice.
        if (!HasMore || LoadingMore || IsLoading)
        {
            return;
        }
        LoadingMore = true;
        PendingWork = LoadMoreAsync();
    }

    private async Task LoadMoreAsync()
    {
        await SearchAsync(false).ConfigureAwait(false);
        // Cleared after SearchAsync returns, even when that search was superseded, so LoadMore can
        // run again.
        _dispatch(() => LoadingMore = false);
    }

    private static bool IsCancellation(Exception exception) =>
        exception is OperationCanceledException ||
        exception is ApiException { IsCancelled: true };

    private static string Localized(Exception exception) =>
        (exception as ApiException)?.LocalizedMessage ?? exception.Message;
}
