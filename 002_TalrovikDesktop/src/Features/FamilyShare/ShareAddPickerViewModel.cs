using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;

namespace Talrovik.Desktop.Features.FamilyShare;

/// <summary>
/// ViewModel behind the family-share "add content" picker. It browses the user's own
/// cloud folder by folder, or searches it as you type. Both the listing and the search
/// load in pages. The user picks one or several items to add to the share.
/// UI state changes are handed to the dispatcher, so the network calls may finish on
/// any thread.
/// </summary>
public sealed partial class ShareAddPickerViewModel : ObservableObject
{
    /// <summary>Page size for the listing and the search.</summary>
    private const int PageSize = 100;

    /// <summary>Debounce before searching as you type.</summary>
    private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(250);

    /// <summary>The sort keys the picker offers.</summary>
    public enum SortKey { NameAsc, DateNew, SizeBig, NameDesc, DateOld, SizeSmall }

    private readonly FileService _service;
    private readonly Action<Action> _dispatch;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    private int _fetched;          // how many items of the current listing have been fetched
    private int _total;
    private int _searchOffset;
    private int _searchTotal;
    private CancellationTokenSource? _searchCts;

    /// <param name="service">Lists and searches the user's own cloud.</param>
    /// <param name="foldersOnly">Whether to show/pick folders only.</param>
    /// <param name="singleSelect">Whether a tap replaces the selection instead of adding to it.</param>
    /// <param name="dispatch">Runs UI updates; defaults to posting to the UI thread.</param>
    /// <param name="delay">Waits out the search debounce; defaults to Task.Delay.</param>
    public ShareAddPickerViewModel(
        FileService service,
        bool foldersOnly,
        bool singleSelect,
        Action<Action>? dispatch = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        FoldersOnly = foldersOnly;
        SingleSelect = singleSelect;
        _dispatch = dispatch
            ?? (action => Dispatcher.UIThread.Post(action));
        // Task.Delay fits this delegate shape directly. Cancelling its token faults it with an
        // OperationCanceledException, which the debounce catches.
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Whether to show/pick folders only.</summary>
    public bool FoldersOnly { get; }

    /// <summary>Whether a tap replaces the selection instead of adding to it.</summary>
    public bool SingleSelect { get; }

    /// <summary>The current listing, empty while a load is running.</summary>
    /// <remarks>
    /// Changing it also notifies <see cref="Displayed"/>.
    /// </remarks>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Displayed))]
    private IReadOnlyList<FileItem> _items = [];

    /// <summary>The current breadcrumb, root first and the current folder last.</summary>
    [ObservableProperty]
    private IReadOnlyList<PathNode> _path = [];

    /// <summary>The cid of the folder being listed.</summary>
    public string CurrentId { get; private set; } = "0";

    /// <summary>The ids picked so far.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SelectedIds)), NotifyPropertyChangedFor(nameof(CanConfirm))]
    private IReadOnlyCollection<string> _selected = new HashSet<string>();

    /// <summary>Whether a listing request is still running.</summary>
    [ObservableProperty] private bool _isLoading;

    /// <summary>The message of the last failure, or null once a listing has succeeded.</summary>
    [ObservableProperty] private string? _errorMessage;

    /// <summary>Whether a search is pending or running.</summary>
    [ObservableProperty] private bool _searching;

    /// <summary>Whether the current search has more pages to load.</summary>
    [ObservableProperty] private bool _searchHasMore;

    /// <summary>Whether a further page of the current search is being loaded.</summary>
    [ObservableProperty] private bool _loadingMoreSearch;

    /// <summary>
    /// The search box. Assigning it schedules a debounced search.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSearching)), NotifyPropertyChangedFor(nameof(Displayed))]
    private string _search = "";

    /// <summary>
    /// The flattened results of the current search (later pages appended). Kept apart
    /// from <see cref="Items"/> and surfaced through <see cref="Displayed"/>, so going
    /// back to the current folder shows its listing again with no reload.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Displayed))]
    private IReadOnlyList<FileItem> _searchResults = [];

    /// <summary>The sort, applied to a navigation and a search alike.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCustomSortFilter))]
    private SortKey _sort;

    /// <summary>The media filter, applied to a navigation and a search alike.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCustomSortFilter))]
    private FileTypeFilter _typeFilter;

    /// <summary>Whether a sort or type filter other than the default is set.</summary>
    public bool HasCustomSortFilter => Sort != SortKey.NameAsc || TypeFilter != FileTypeFilter.All;

    /// <summary>
    /// Whether the search box holds a keyword.
    /// </summary>
    public bool IsSearching => Search.Trim().Length > 0;

    /// <summary>
    /// What to bind a results grid to — the search results while a search is on, the
    /// current folder's listing while it is not — so a grid needs no control flow of its own.
    /// </summary>
    public IReadOnlyList<FileItem> Displayed => IsSearching ? SearchResults : Items;

    /// <summary>Whether the current listing has more items to load.</summary>
    public bool HasMore => _fetched < _total;

    /// <summary>The ids picked so far, as the wire wants them.</summary>
    public IReadOnlyList<string> SelectedIds => [.. Selected];

    /// <summary>Whether the picker can hand anything back right now.</summary>
    public bool CanConfirm => Selected.Count > 0;

    /// <summary>
    /// This maps each sort key to a field and direction. For example, DateNew sorts Updated
    /// descending and SizeSmall sorts Size ascending. A value outside the enum, such as a cast
    /// integer, throws here.
    /// </summary>
    private FileSort CurrentFileSort => Sort switch
    {
        SortKey.NameAsc => new FileSort(FileSort.Field.Name, true),
        SortKey.NameDesc => new FileSort(FileSort.Field.Name, false),
        SortKey.DateNew => new FileSort(FileSort.Field.UpdateTime, false),
        SortKey.DateOld => new FileSort(FileSort.Field.UpdateTime, true),
        SortKey.SizeBig => new FileSort(FileSort.Field.Size, false),
        SortKey.SizeSmall => new FileSort(FileSort.Field.Size, true),
        _ => throw new InvalidOperationException($"未知的排序键 {Sort}"),
    };

    /// <summary>A folder-only picker ignores the type filter.</summary>
    private FileTypeFilter EffectiveType => FoldersOnly ? FileTypeFilter.All : TypeFilter;

    /// <summary>Lists the root folder.</summary>
    public void Start() => Load("0", reset: true);

    /// <summary>
    /// Loads the next page of the current folder. No-op while searching, when nothing is
    /// left, or while a load is running.
    /// </summary>
    public void LoadMore()
    {
        if (IsSearching || !HasMore || IsLoading) return;

        // This is not awaited. Its own catch absorbs failures, so nothing escapes to the caller.
        LoadMoreCoreAsync();
    }

    /// <summary>
    /// Lists a folder by id and replaces the listing — the folder path row's target, which
    /// works without any breadcrumb built up along the way.
    /// </summary>
    /// <param name="id">The cid to list.</param>
    /// <param name="reset">True to drop the breadcrumb before loading.</param>
    public void Load(string id, bool reset = false)
    {
        ArgumentNullException.ThrowIfNull(id);
        CurrentId = id;
        if (reset) _dispatch(() => Path = []);
        // Zeroing the counters makes HasMore false until the first page lands, so LoadMore does
        // nothing in between. It also makes an in-flight page from a nonzero offset fail its
        // staleness check and get dropped.
        _fetched = 0;
        _total = 0;
        // Clearing Items first keeps Displayed empty while the new folder loads, instead of
        // showing the old folder under the new id.
        _dispatch(() => Items = []);
        LoadTask = LoadCoreAsync(id, true);
    }

    /// <summary>
    /// The Task the last listing/navigation is running on, so callers can await it.
    /// </summary>
    internal Task LoadTask { get; private set; } = Task.CompletedTask;

    /// <summary>Descends into a folder. A path row ends with Goto instead.</summary>
    /// <remarks>Extends the breadcrumb by the folder tapped.</remarks>
    public void EnterFolder(FileItem folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        _dispatch(() => Search = "");
        CurrentId = folder.Id;
        var node = new PathNode(folder.Id, folder.Name);
        _dispatch(() => Path = [.. Path, node]);
        _fetched = 0;
        _total = 0;
        _dispatch(() => Items = []);
        LoadTask = LoadCoreAsync(folder.Id, clearErrorOnSuccess: false);
    }

    /// <summary>Fetches the first page of a folder and shows it, unless navigation moved on meanwhile.</summary>
    private async Task LoadCoreAsync(string id, bool clearErrorOnSuccess)
    {
        _dispatch(() => IsLoading = true);
        try
        {
            var page = await _service.ListAsync(
                    id,
                    0,
                    PageSize,
                    CurrentFileSort,
                    EffectiveType).ConfigureAwait(false);
            // The user moved to another folder while this page was in flight: drop it rather than
            // show this folder's items and path under the new id. The finally still clears IsLoading.
            if (id != CurrentId) return;
            // _fetched counts the page as the server sent it, not the folder-filtered list, so the
            // next offset stays in step with the server's paging. For example, a page of 100 with
            // 30 folders shows 30 items but sets _fetched to 100, and with a total of 250 HasMore
            // stays true.
            var shown = FoldersOnly ? page.Items.Where(f => f.IsFolder).ToList() : page.Items;
            _fetched = page.Items.Count;
            _total = page.TotalCount;
            _dispatch(() =>
            {
                Items = shown;
                // The breadcrumb from the server replaces any path built locally, so Goto and Load
                // end up with a full path even from an empty one.
                Path = page.Path;
                if (clearErrorOnSuccess) ErrorMessage = null; // a stale failure must not outlive the data it blocked
            });
        }
        catch (Exception ex)
        {
            // On failure, Items stays as cleared above and the counters stay at zero, so HasMore
            // is false until a new load succeeds.
            _dispatch(() => ErrorMessage = Localized(ex));
        }
        finally
        {
            // This runs on success and failure alike, so the loading flag never sticks.
            _dispatch(() => IsLoading = false);
        }
    }

    /// <summary>Jumps to a breadcrumb node; resets Search so the listing isn't hidden.</summary>
    public void Goto(PathNode node)
    {
        _dispatch(() => Search = "");
        // A null node falls back to the root, "0".
        Load(node?.Id ?? "0", reset: false);
    }

    /// <summary>Picks or unpicks an item; in single-select a tap replaces the selection.</summary>
    public void Toggle(FileItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        _dispatch(() =>
        {
            if (SingleSelect)
            {
                // In single-select mode, tapping the already picked item empties the selection.
                // Any other tap leaves exactly that one id.
                Selected = Selected.Contains(item.Id) ? [] : [item.Id];
                return;
            }
            // Each change builds a new set because the generated setter only raises change
            // notifications when the reference differs. Mutating the current set in place would
            // leave SelectedIds and CanConfirm stale.
            if (Selected.Contains(item.Id))
                Selected = new HashSet<string>(Selected.Where(x => x != item.Id));
            else
                Selected = new HashSet<string>(Selected) { item.Id };
        });
    }

    /// <summary>
    /// Fetches the next page of the current folder and appends it, unless the listing
    /// moved on while the page was in flight.
    /// </summary>
    private async Task LoadMoreCoreAsync()
    {
        // The folder and offset are captured before the await so the check after it can tell
        // whether a reload or navigation happened meanwhile.
        var id = CurrentId;
        var offset = _fetched;
        try
        {
            var page = await _service.ListAsync(
                    id,
                    offset,
                    PageSize,
                    CurrentFileSort,
                    EffectiveType).ConfigureAwait(false);

            // The listing moved on while this page was in flight: drop it rather than
            // append a stale page into the wrong folder or after a reload.
            if (CurrentId != id || _fetched != offset) return;

            var shown = FoldersOnly ? page.Items.Where(f => f.IsFolder).ToList() : page.Items;
            // This adds the unfiltered count for the same reason as the first page: offsets must
            // follow the server's paging, not what is shown.
            _fetched += page.Items.Count;
            _total = page.TotalCount;
            _dispatch(() => Items = [.. Items, .. shown]);
        }
        catch
        {
            // The grid stays as it was and HasMore is unchanged, so a later load-more retries.
        }
    }

    /// <summary>Re-runs the current listing or search after a sort or type-filter change.</summary>
    private void ReloadCurrent()
    {
        if (IsSearching)
        {
            RunSearch();
        }
        else
        {
            // The breadcrumb is kept, since reset defaults to false, but the listing restarts from
            // its first page under the new sort or filter.
            Load(CurrentId);
        }
    }

    /// <summary>
    /// This is the generated hook that runs after Search changes, so every keystroke reschedules
    /// the debounce.
    /// </summary>
    partial void OnSearchChanged(string value) => ScheduleSearch();

    partial void OnSortChanged(SortKey value) => ReloadCurrent();

    partial void OnTypeFilterChanged(FileTypeFilter value) => ReloadCurrent();

    /// <summary>
    /// Cancels any pending debounce and, while the box holds a keyword, starts a new one.
    /// </summary>
    private void ScheduleSearch()
    {
        // Cancelling first means only the most recent keystroke's debounce can reach RunSearch.
        _searchCts?.Cancel();
        if (!IsSearching)
        {
            _dispatch(() =>
            {
                Searching = false;
                SearchResults = [];
                SearchHasMore = false;
            });
            return;
        }

        // Searching turns true for the whole debounce, not only the request, so LoadMoreSearch
        // stays idle until the new first page has landed.
        _dispatch(() => Searching = true);
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        ScheduleSearchCoreAsync(cts.Token);
    }

    /// <summary>Delay + RunSearch; a canceled debounce never searches.</summary>
    private async Task ScheduleSearchCoreAsync(CancellationToken ct)
    {
        try
        {
            await _delay(SearchDebounce, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // This second check covers an injected delay that returns normally after the token was
        // cancelled. Without it, a superseded keystroke could still search.
        if (ct.IsCancellationRequested) return;

        RunSearch();
    }

    private void RunSearch()
    {
        var keyword = Search.Trim();
        if (keyword.Length == 0)
        {
            // A cleared box restores the browse flow rather than re-running a search.
            _dispatch(() =>
            {
                Searching = false;
                SearchResults = [];
                SearchHasMore = false;
            });
            return;
        }
        // A fresh search always starts at the first page; showing the previous search's
        // results under a different keyword would look like those results answered the
        // new query.
        _searchOffset = 0;
        // The search total is zeroed with the offset so a leftover count cannot make a new search
        // report more pages.
        _searchTotal = 0;
        _dispatch(() => SearchResults = []);
        RunSearchCoreAsync(keyword);
    }

    private async Task RunSearchCoreAsync(string keyword)
    {
        try
        {
            await FetchSearchPageAsync(keyword).ConfigureAwait(false);
        }
        finally
        {
            // Searching clears once the first page is settled, whether it succeeded or failed,
            // which re-enables LoadMoreSearch.
            _dispatch(() => Searching = false);
        }
    }

    /// <summary>
    /// Loads the next page of the current search.
    /// </summary>
    /// <remarks>
    /// No-op when not searching, nothing is left, or a page is already in flight.
    /// </remarks>
    public void LoadMoreSearch()
    {
        // The Searching guard keeps a next-page request from running alongside a fresh first page
        // that is resetting _searchOffset.
        if (!IsSearching || !SearchHasMore || LoadingMoreSearch || Searching) return;

        var keyword = Search.Trim();
        if (keyword.Length == 0) return;

        _dispatch(() => LoadingMoreSearch = true);
        LoadMoreSearchCoreAsync(keyword);
    }

    /// <summary>Fetches the next search page and clears the loading flag afterwards.</summary>
    private async Task LoadMoreSearchCoreAsync(string keyword)
    {
        try
        {
            await FetchSearchPageAsync(keyword).ConfigureAwait(false);
        }
        finally
        {
            _dispatch(() => LoadingMoreSearch = false);
        }
    }

    /// <summary>
    /// Fetches one page of a search and appends it. Bails out if the box moved on while the
    /// page was in flight — that keyword's results would otherwise land under a new query —
    /// but only on a successful response, so a failure still surfaces.
    /// </summary>
    private async Task FetchSearchPageAsync(string keyword)
    {
        try
        {
            var page = await _service.SearchAsync(
                keyword,
                "0",
                _searchOffset,
                PageSize,
                typeFilter: EffectiveType).ConfigureAwait(false);
            // Comparing against the box after the await drops results for a keyword the user has
            // already replaced. The catch below is not affected, so failures still show.
            if (keyword != Search.Trim()) return;

            _searchTotal = page.TotalCount;
            // The search offset likewise advances by the unfiltered count, so folder-only
            // filtering never skips or repeats server results.
            _searchOffset += page.Items.Count;
            var shown = FoldersOnly ? page.Items.Where(f => f.IsFolder).ToList() : page.Items;
            // The empty-page check ends paging even if the total still promises more. For example,
            // with a total of 250 and an offset of 200, an empty page sets hasMore to false
            // instead of asking for offset 200 forever.
            var hasMore = _searchOffset < _searchTotal && page.Items.Count > 0;
            _dispatch(() =>
            {
                SearchResults = [.. SearchResults, .. shown];
                SearchHasMore = hasMore;
            });
        }
        catch (Exception ex)
        {
            _dispatch(() =>
            {
                ErrorMessage = Localized(ex);
                // A failed page stops further paging, so the grid does not keep asking for a page
                // that just failed.
                SearchHasMore = false;
            });
        }
    }

    // 优先使用后端给的错误文案，而不是一句笼统的"没能读取"。
    private static string Localized(Exception ex) =>
        (ex as ApiException)?.LocalizedMessage ?? ex.Message;
}
