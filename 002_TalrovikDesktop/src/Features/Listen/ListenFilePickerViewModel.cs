using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// Backing state for the native listen file picker: a column browser over the
/// cloud file tree with live (debounced, global) search.
/// </summary>
public sealed partial class ListenFilePickerViewModel : ObservableObject
{
    public enum PickerMode { AudioMulti, ImageSingle, SubtitleSingle, VideoMulti }

    public enum SortKey { NameAsc, DateNew, SizeBig, NameDesc, DateOld, SizeSmall }

    /// <summary>
    /// Extensions are stored without a leading dot. The comparison ignores case, so "JPG" matches.
    /// </summary>
    private static readonly HashSet<string> ImageExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "gif", "bmp", "webp", "heic", "heif", "tif", "tiff", "svg", "ico", "livp"
    };

    private static readonly HashSet<string> AudioExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp3", "wav", "flac", "m4a", "m4b", "aac", "ogg", "oga", "opus",
        "ape", "wma", "aiff", "aif", "aifc", "caf", "dsf", "dff", "dsd",
        "ac3", "dts", "tak", "tta", "wv", "mka", "mpc", "ra", "amr",
        "w64", "mp2", "spx", "3ga",
    };

    /// <summary>看页选视频（添加到合集）用。</summary>
    private static readonly HashSet<string> VideoExts = new(StringComparer.OrdinalIgnoreCase)
    {
        "mp4", "mkv", "avi", "mov", "ts", "flv", "wmv", "rmvb", "m4v", "webm", "iso",
    };

    public static readonly IReadOnlySet<string> SubtitleExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "srt", "ass", "ssa", "vtt", "sub", "sup", "pgs"
    };

    private const int SearchPageSize = 100;
    private static readonly TimeSpan SearchDebounce = TimeSpan.FromMilliseconds(250);

    private readonly FileService _fileService;
    private readonly Action<Action> _dispatch;
    private readonly Func<TimeSpan, System.Threading.CancellationToken, Task> _delay;
    private int _searchOffset;
    private int _searchTotal;
    private int _loadGeneration;
    private int _searchGeneration;
    private int _debounceGeneration;

    public PickerMode Mode { get; }

    /// <summary>
    /// "0" is the root folder, which Start loads.
    /// </summary>
    public string CurrentId { get; private set; } = "0";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Displayed))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial IReadOnlyList<FileItem> Entries { get; set; } = Array.Empty<FileItem>();

    [ObservableProperty]
    public partial IReadOnlyList<PathNode> Path { get; set; } = Array.Empty<PathNode>();

    [ObservableProperty]
    public partial bool IsLoading { get; set; }

    [ObservableProperty]
    public partial string ErrorMessage { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Displayed))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial string Search { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Displayed))]
    [NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial IReadOnlyList<FileItem> SearchResults { get; set; } = Array.Empty<FileItem>();

    [ObservableProperty]
    public partial bool Searching { get; set; }

    [ObservableProperty]
    public partial bool LoadingMoreSearch { get; set; }

    [ObservableProperty]
    public partial bool SearchHasMore { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCustomSort))]
    public partial SortKey Sort { get; set; } = SortKey.DateNew;

    /// <summary>
    /// The most recently started load; awaitable so callers/tests can wait for
    /// a (fire-and-forget) navigation or search to settle.
    /// </summary>
    internal Task PendingWork { get; private set; } = Task.CompletedTask;

    public ListenFilePickerViewModel(
        FileService fileService,
        PickerMode mode,
        Action<Action> dispatch = null,
        Func<TimeSpan, System.Threading.CancellationToken, Task> delay = null)
    {
        ArgumentNullException.ThrowIfNull(fileService);
        _fileService = fileService;
        Mode = mode;
        // Production marshals UI mutations onto the dispatcher; tests inject an
        // inline action so the full debounce→fetch→publish path is deterministic.
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _delay = delay ?? Task.Delay;
    }

    /// <summary>Menu checked-state: anything other than the default is "custom".</summary>
    public bool HasCustomSort => Sort != SortKey.DateNew;

    /// <summary>The rows currently shown: the global search results while the search box has text, else the cwd.</summary>
    public IReadOnlyList<FileItem> Displayed => Search.Length != 0 ? SearchResults : Entries;

    public bool IsEmpty => Displayed.Count == 0;

    /// <summary>
    /// Trimmed, unlike Displayed, which checks the raw length. Whitespace-only text therefore shows
    /// the cleared SearchResults while nothing is fetched.
    /// </summary>
    private bool IsSearching => Search.Trim().Length != 0;

    /// <summary>Whether this entry is a pickable (non-folder) file of the right kind for the mode.</summary>
    public bool IsTargetFile(FileItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.IsFolder)
        {
            return false;
        }
        // Any mode not listed here, including AudioMulti, filters by audio extensions.
        return Mode switch
        {
            PickerMode.ImageSingle => ImageExts.Contains(item.Ext),
            PickerMode.SubtitleSingle => SubtitleExts.Contains(item.Ext),
            PickerMode.VideoMulti => VideoExts.Contains(item.Ext),
            _ => AudioExts.Contains(item.Ext),
        };
    }

    /// <summary>
    /// The fallback matches the DateNew default, which also keeps HasCustomSort false.
    /// </summary>
    private FileSort ToFileSort() => Sort switch
    {
        SortKey.NameAsc => new FileSort(FileSort.Field.Name, true),
        SortKey.NameDesc => new FileSort(FileSort.Field.Name, false),
        SortKey.DateNew => new FileSort(FileSort.Field.UpdateTime, false),
        SortKey.DateOld => new FileSort(FileSort.Field.UpdateTime, true),
        SortKey.SizeBig => new FileSort(FileSort.Field.Size, false),
        SortKey.SizeSmall => new FileSort(FileSort.Field.Size, true),
        _ => new FileSort(FileSort.Field.UpdateTime, false),
    };

    /// <summary>Initial cwd load — call once when the picker window opens.</summary>
    public void Start() => Load("0");

    /// <summary>Navigate the column to <paramref name="id"/> (root "0"). The cwd load uses the current sort.</summary>
    public void Load(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        CurrentId = id;
        _loadGeneration++;
        // Only the latest load is tracked. An earlier load is not cancelled; its results are discarded.
        PendingWork = LoadAsync(id);
    }

    private async Task LoadAsync(string id)
    {
        var gen = _loadGeneration;
        _dispatch(() => IsLoading = true);
        try
        {
            // Only the first 1000 entries in the current sort are fetched. Filtering comes after,
            // so fewer rows may show.
            var page = await _fileService.ListAsync(id, 0, 1000, ToFileSort()).ConfigureAwait(false);
            // Folders are kept so the user can still navigate into them.
            var entries = page.Items.Where(i => i.IsFolder || IsTargetFile(i)).ToList();
            _dispatch(() =>
            {
                if (gen != _loadGeneration)
                {
                    return;
                }
                Entries = entries;
                Path = page.Path;
                ErrorMessage = null;
            });
        }
        catch (Exception ex)
        {
            _dispatch(() =>
            {
                if (gen == _loadGeneration)
                {
                    ErrorMessage = Localized(ex);
                }
            });
        }
        finally
        {
            _dispatch(() =>
            {
                if (gen == _loadGeneration)
                {
                    IsLoading = false;
                }
            });
        }
    }

    private void ReloadCurrent()
    {
        if (IsSearching)
        {
            _dispatch(() => Searching = true);
            RunSearch();
        }
        else
        {
            Load(CurrentId);
        }
    }

    partial void OnSearchChanged(string value) => ScheduleSearch();

    /// <summary>
    /// Re-runs the search while the box has text; otherwise reloads the current folder.
    /// </summary>
    partial void OnSortChanged(SortKey value) => ReloadCurrent();

    // ---- Live search: debounced, account-global, media-type filtered ----

    private void ScheduleSearch()
    {
        _debounceGeneration++;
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
        // Set before the debounce so the busy state and the LoadMoreSearch guard apply during the
        // wait.
        _dispatch(() => Searching = true);
        PendingWork = DebouncedSearchAsync();
    }

    private async Task DebouncedSearchAsync()
    {
        var gen = _debounceGeneration;
        try
        {
            // Each keystroke starts its own wait; only the latest wait goes on to search, using
            // the text current at that moment.
            await _delay(SearchDebounce, System.Threading.CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The keyword check below still decides whether to search.
        }
        // A clear that landed during the wait has already reset the search state.
        if (gen != _debounceGeneration || Search.Trim().Length == 0)
        {
            return;
        }
        await RunSearchAsync().ConfigureAwait(false);
    }

    private void RunSearch() => PendingWork = RunSearchAsync();

    private async Task RunSearchAsync()
    {
        var keyword = Search.Trim();
        if (keyword.Length == 0)
        {
            _dispatch(() =>
            {
                Searching = false;
                SearchResults = Array.Empty<FileItem>();
                SearchHasMore = false;
            });
            return;
        }
        // Paging restarts at the first page for each new keyword or sort change.
        var gen = System.Threading.Interlocked.Increment(ref _searchGeneration);
        _searchOffset = 0;
        _searchTotal = 0;
        // FetchSearchPageAsync only appends, so old results must be cleared before the first page.
        _dispatch(() => SearchResults = Array.Empty<FileItem>());
        try
        {
            await FetchSearchPageAsync(keyword).ConfigureAwait(false);
        }
        finally
        {
            _dispatch(() =>
            {
                if (gen == _searchGeneration)
                {
                    Searching = false;
                }
            });
        }
    }

    /// <summary>Fetch the next result page (bound to the result-list scroll).</summary>
    public void LoadMoreSearch()
    {
        // Only one page fetch may run at a time, because they share _searchOffset. Searching also
        // covers the debounce wait and the first page.
        if (!IsSearching || !SearchHasMore || LoadingMoreSearch || Searching)
        {
            return;
        }
        var keyword = Search.Trim();
        if (keyword.Length == 0)
        {
            return;
        }
        LoadingMoreSearch = true;
        PendingWork = LoadMoreSearchAsync(keyword);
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
        var gen = _searchGeneration;
        try
        {
            while (true)
            {
                // Search always starts from the root "0", whatever folder is open.
                var page = await _fileService.SearchAsync(keyword, "0", _searchOffset, SearchPageSize).ConfigureAwait(false);
                // Superseded by a keyword change / new search while awaiting: drop it,
                // don't touch the offset/paging state of the search in flight.
                if (keyword != Search.Trim() || gen != _searchGeneration)
                {
                    return;
                }
                _searchTotal = page.TotalCount;
                // Advances by the raw page size, not by the matched count, because filtering
                // happens here after the fetch.
                _searchOffset += page.Items.Count;
                var matched = page.Items.Where(i => i.IsFolder || IsTargetFile(i)).ToList();
                // Requiring a non-empty page stops the loop below if the server returns no items
                // before TotalCount is reached. For example, with a total of 250 and pages of 100,
                // the offset goes 100, 200, 250, and hasMore turns false.
                var hasMore = _searchOffset < _searchTotal && page.Items.Count != 0;
                _dispatch(() =>
                {
                    // Appends to whatever SearchResults holds when the dispatched action runs.
                    // RunSearchAsync clears it first, so a fresh search starts from empty.
                    SearchResults = [.. SearchResults, .. matched];
                    SearchHasMore = hasMore;
                    ErrorMessage = null;
                });
                // A page with nothing pickable while more remains would sit on
                // "load more": publish then fetch the next page instead.
                if (matched.Count != 0 || !hasMore)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _dispatch(() =>
            {
                ErrorMessage = Localized(ex);
                SearchHasMore = false;
            });
        }
    }

    /// <summary>
    /// An ApiException's localized text is preferred. Any other exception shows its raw message.
    /// </summary>
    private static string Localized(Exception ex) =>
        (ex as ApiException)?.LocalizedMessage ?? ex.Message;
}
