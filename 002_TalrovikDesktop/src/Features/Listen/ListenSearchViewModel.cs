/*
 * Pages search results for one fixed keyword from ListenService, PageSize items at a time, into an
 * observable list. LoadAsync fetches without capturing the UI context and sends every property
 * change through a dispatch delegate, which by default posts to the Avalonia UI thread. LoadMore
 * and LoadMoreIfNeeded use IsLoading and LoadingMore to avoid overlapping loads.
 */
namespace Talrovik.Desktop.Features.Listen;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Listen;
using Zalbelor.Net.Networking;

/// <summary>
/// 服务器返回的 total 与当前页一起确定是否还有下一页。
/// </summary>
public sealed partial class ListenSearchViewModel : ObservableObject
{
    private const int PageSize = 60;
    private readonly ListenService _service;
    private readonly Action<Action> _dispatch;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMore))]
    private IReadOnlyList<ListenItem> _results = Array.Empty<ListenItem>();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMore))]
    private int _total;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _loadingMore;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMore))]
    private bool _reachedEnd;

    public string Keyword { get; }
    internal Task PendingWork { get; private set; } = Task.CompletedTask;

    public ListenSearchViewModel(ListenService service, string keyword, Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        Keyword = keyword;
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
    }

    public bool HasMore => Results.Count < Total && !ReachedEnd;

    public async Task LoadAsync(bool reset, CancellationToken ct = default)
    {
        if (reset) _dispatch(() => { IsLoading = true; ReachedEnd = false; });
        // The count is taken before the request so that an append which adds nothing can be
        // detected.
        var previousCount = Results.Count;
        try
        {
            // A non-reset request uses the current count as its offset. For example, after 60
            // items the next request starts at offset 60.
            var page = await _service.SearchAsync(Keyword, offset: reset ? 0 : Results.Count, limit: PageSize, cancellationToken: ct)
                .ConfigureAwait(false);
            _dispatch(() =>
            {
                List<ListenItem> items = reset ? page.Items.ToList() : [.. Results, .. page.Items];
                Results = items; Total = page.TotalCount;
                // A short page, or an append that adds no items, ends paging and sets Total to the
                // number collected, so HasMore becomes false. For example, 60 items followed by a
                // page of 20 gives Total 80.
                if (page.Items.Count < PageSize || (!reset && items.Count == previousCount)) { ReachedEnd = true; Total = items.Count; }
                ErrorMessage = null;
            });
        }
        catch (Exception ex) when (IsCancellation(ex)) { }
        catch (Exception ex) { _dispatch(() => ErrorMessage = Localized(ex)); }
        finally { _dispatch(() => IsLoading = false); }
    }

    public void LoadMore()
    {
        if (!HasMore || LoadingMore || IsLoading) return;
        // LoadingMore is set before the fetch starts, so a repeated call during the request stops
        // at the guard.
        LoadingMore = true; PendingWork = LoadMoreAsync();
    }

    private async Task LoadMoreAsync()
    {
        await LoadAsync(false, CancellationToken.None).ConfigureAwait(false);
        _dispatch(() => LoadingMore = false);
    }

    public void LoadMoreIfNeeded(int currentIndex)
    {
        // Loading starts only when the last item is reached, for example index 59 of 60.
        if (Results.Count == 0 || currentIndex != Results.Count - 1) return;
        LoadMore();
    }

    /// <summary>
    /// An ApiException marked as cancelled counts as a cancellation, so no error message is shown.
    /// </summary>
    private static bool IsCancellation(Exception ex) => ex is OperationCanceledException || (ex is ApiException api && api.IsCancelled);
    private static string Localized(Exception ex) => (ex as ApiException)?.LocalizedMessage ?? ex.Message;
}
