/*
 * Backs a cover-image picker with two modes: it browses one folder's listing filtered to folders
 * and image files, or, while the search text is not blank, runs a paged image search from the
 * root. Browsing goes through LoadAsync. Typing goes through a debounce wait into RunSearchAsync,
 * and both it and LoadMoreSearch fetch pages with FetchSearchPageAsync, which appends to
 * SearchResults. Separate generation counters tag loads, search runs and debounce waits, so
 * replies from superseded work are dropped. Every property write goes through the injected
 * dispatch action, and the delay is injectable too, so SearchTask and LoadTask can be awaited
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

public sealed partial class CoverPickerViewModel : ObservableObject
{
    /// <summary>
    /// Each search request asks for this many items, and the offset then advances by however many
    /// raw items actually came back.
    /// </summary>
    private const int SearchPageSize = 100;
    private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Entries have no leading dot and are compared to FileItem.Ext ignoring case, so "PNG" matches
    /// but ".png" would not.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "gif", "bmp", "webp", "heic", "heif", "tif", "tiff", "svg", "ico", "livp",
    };

    private readonly FileService _fileService;
    private readonly Action<Action> _dispatch;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Counts raw items received, including any non-images filtered out later. RunSearchAsync
    /// resets it, and so does _searchTotal.
    /// </summary>
    private int _searchOffset;
    private int _searchTotal;
    /// <summary>
    /// Three independent counters: one for folder loads, one for search runs (shared by their
    /// load-more pages) and one for debounce waits.
    /// </summary>
    private int _loadGeneration;
    private int _searchGeneration;
    private int _debounceGeneration;

    /// <summary>
    /// Set as soon as a load starts, even if that load's entries are later dropped. "0" is the root
    /// that Start opens.
    /// </summary>
    public string CurrentId { get; private set; } = "0";

    [ObservablePropertyAttribute] private IReadOnlyList<FileItem> _entries = Array.Empty<FileItem>();
    [ObservablePropertyAttribute] private IReadOnlyList<PathNode> _path = Array.Empty<PathNode>();
    [ObservablePropertyAttribute] private bool _isLoading;
    [ObservablePropertyAttribute] private string? _errorMessage;

    [ObservablePropertyAttribute] private string _search = "";
    [ObservablePropertyAttribute] private IReadOnlyList<FileItem> _searchResults = Array.Empty<FileItem>();
    [ObservablePropertyAttribute] private bool _searching;
    [ObservablePropertyAttribute] private bool _loadingMoreSearch;
    [ObservablePropertyAttribute] private bool _searchHasMore;

    /// <summary>
    /// Changing Sort also raises a change for HasCustomSort, and OnSortChanged reloads the current
    /// view.
    /// </summary>
    [ObservablePropertyAttribute] [NotifyPropertyChangedFor(nameof(HasCustomSort))]
    private SortKey _sort = SortKey.DateNew;

    public enum SortKey
    {
        NameAsc,
        DateNew,
        SizeBig,
        NameDesc,
        DateOld,
        SizeSmall,
    }

    public CoverPickerViewModel(
        FileService fileService,
        Action<Action>? dispatch = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(fileService);
        _fileService = fileService;
        // The default posts rather than invokes, so property updates land after the calling code
        // has moved on.
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _delay = delay ?? Task.Delay;
    }

    internal Task? SearchTask { get; private set; }
    internal Task? LoadTask { get; private set; }

    public bool HasCustomSort => Sort != SortKey.DateNew;

    private FileSort ToFileSort() => Sort switch
    {
        SortKey.NameAsc => new FileSort(FileSort.Field.Name, ascending: true),
        SortKey.NameDesc => new FileSort(FileSort.Field.Name, ascending: false),
        SortKey.DateNew => new FileSort(FileSort.Field.UpdateTime, ascending: false),
        SortKey.DateOld => new FileSort(FileSort.Field.UpdateTime, ascending: true),
        SortKey.SizeBig => new FileSort(FileSort.Field.Size, ascending: false),
        SortKey.SizeSmall => new FileSort(FileSort.Field.Size, ascending: true),
        _ => new FileSort(FileSort.Field.UpdateTime, ascending: false),
    };

    /// <summary>
    /// Whitespace-only text counts as not searching.
    /// </summary>
    private bool IsSearching => !string.IsNullOrEmpty(Search.Trim());

    public void Start() => LoadTask = LoadAsync("0");

    public void Load(string id) => LoadTask = LoadAsync(id);

    internal async Task LoadAsync(string id)
    {
        CurrentId = id;
        // A later Load supersedes this one, so its entries are dropped if they arrive last.
        var generation = ++_loadGeneration;
        _dispatch(() => IsLoading = true);

        try
        {
            // Only one page of up to 1000 entries is requested, and folders and images are
            // filtered afterwards, so anything past that first page is never shown.
            var page = await _fileService.ListAsync(
                id,
                offset: 0,
                limit: 1000,
                sort: ToFileSort(),
                typeFilter: FileTypeFilter.All).ConfigureAwait(false);
            // For [folder A, a.PNG, b.txt] this keeps A and a.PNG.
            var entries = page.Items.Where(item => item.IsFolder || IsImage(item)).ToList();

            _dispatch(() =>
            {
                // This compares inside the dispatched action, so it checks against whichever load
                // is newest when the UI thread runs it.
                if (generation != _loadGeneration)
                {
                    return;
                }

                Entries = entries;
                Path = page.Path;
            });
        }
        catch (Exception ex)
        {
            _dispatch(() => ErrorMessage = Localized(ex));
        }
        finally
        {
            _dispatch(() => IsLoading = false);
        }
    }

    /// <summary>
    /// With an active search, this re-runs it right away without the debounce, restarting paging
    /// from offset zero.
    /// </summary>
    private void ReloadCurrent()
    {
        if (IsSearching)
        {
            _dispatch(() => Searching = true);
            RunSearch();
            return;
        }

        Load(CurrentId);
    }

    partial void OnSearchChanged(string value) => ScheduleSearch();

    partial void OnSortChanged(SortKey value) => ReloadCurrent();

    private void ScheduleSearch()
    {
        // Blank text clears the results at once and does not bump the debounce counter, but a
        // pending wait still rechecks the text itself.
        if (!IsSearching)
        {
            _dispatch(() =>
            {
                Searching = false;
                SearchResults = Array.Empty<FileItem>();
                SearchHasMore = false;
            });
            return;
        }

        // Searching is raised before the debounce wait, so the busy state shows while the user is
        // still typing.
        _dispatch(() => Searching = true);
        SearchTask = RunSearchDebounceAsync();
    }

    private async Task RunSearchDebounceAsync()
    {
        // Typing "a" then "ab" within 250 ms tags the waits 1 and 2. When wait 1 ends the counter
        // is 2, so only wait 2 searches.
        var generation = ++_debounceGeneration;
        await _delay(SearchDebounce, CancellationToken.None).ConfigureAwait(false);
        // Only the last keystroke's wait goes on to search. It re-reads the current text, so
        // clearing the box during the delay cancels the pending run.
        if (generation != _debounceGeneration || string.IsNullOrEmpty(Search.Trim()))
        {
            return;
        }

        await RunSearchAsync().ConfigureAwait(false);
    }

    public void RunSearch() => SearchTask = RunSearchAsync();

    internal async Task RunSearchAsync()
    {
        var keyword = Search.Trim();
        if (string.IsNullOrEmpty(keyword))
        {
            _dispatch(() =>
            {
                Searching = false;
                SearchResults = Array.Empty<FileItem>();
                SearchHasMore = false;
            });
            return;
        }

        // The captured value lets the finally block below tell whether this run is still the
        // newest one.
        var generation = Interlocked.Increment(ref _searchGeneration);
        _searchOffset = 0;
        _searchTotal = 0;
        // Results are cleared before the first page arrives, so pages from an earlier run are not
        // mixed in.
        _dispatch(() => SearchResults = Array.Empty<FileItem>());

        try
        {
            await FetchSearchPageAsync(keyword).ConfigureAwait(false);
        }
        finally
        {
            _dispatch(() =>
            {
                // A newer run is still fetching, so the flag stays set for it.
                if (generation == _searchGeneration)
                {
                    Searching = false;
                }
            });
        }
    }

    public void LoadMoreSearch()
    {
        // Load-more is refused while the first page is still being fetched, while another
        // load-more is running, or when the last page said there was nothing more.
        if (!IsSearching || !SearchHasMore || LoadingMoreSearch || Searching)
        {
            return;
        }

        var keyword = Search.Trim();
        if (string.IsNullOrEmpty(keyword))
        {
            return;
        }

        _dispatch(() => LoadingMoreSearch = true);
        SearchTask = LoadMoreSearchAsync(keyword);
    }

    private async Task LoadMoreSearchAsync(string keyword)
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

    private async Task FetchSearchPageAsync(string keyword)
    {
        // This reads the counter without incrementing it, so a load-more page counts as part of
        // the run that started it.
        var generation = _searchGeneration;
        try
        {
            var page = await _fileService.SearchAsync(
                keyword,
                directoryId: "0",
                offset: _searchOffset,
                limit: SearchPageSize,
                typeFilter: FileTypeFilter.Image).ConfigureAwait(false);

            // Drops the page if the search text changed or a newer search started while the
            // request was in flight, leaving offset and total untouched so the newer search starts
            // clean.
            if (keyword != Search.Trim() || generation != _searchGeneration)
            {
                return;
            }

            _searchTotal = page.TotalCount;
            // Example: total 250, and a page returns 100 items of which 90 are images. The offset
            // becomes 100 and hasMore is true, and only after the third page, at 250, does it turn
            // false.
            _searchOffset += page.Items.Count;

            var images = page.Items.Where(IsImage).ToList();
            // The count check stops paging if the server returns an empty page while the offset is
            // still below the total.
            var hasMore = _searchOffset < _searchTotal && page.Items.Count > 0;

            _dispatch(() =>
            {
                // This builds a new list rather than mutating the old one, so the property change
                // fires and bound views refresh.
                SearchResults = [.. SearchResults, .. images];
                SearchHasMore = hasMore;
            });
        }
        catch (Exception ex)
        {
            _dispatch(() =>
            {
                ErrorMessage = Localized(ex);
                // Clearing the flag stops LoadMoreSearch from retrying after a failed page.
                SearchHasMore = false;
            });
        }
    }

    private static bool IsImage(FileItem item) => !item.IsFolder && ImageExtensions.Contains(item.Ext);

    /// <summary>
    /// An ApiException supplies its LocalizedMessage. Any other exception falls back to its plain
    /// Message.
    /// </summary>
    private static string Localized(Exception ex) =>
        ex is Zalbelor.Net.Networking.ApiException api ? api.LocalizedMessage : ex.Message;
}
