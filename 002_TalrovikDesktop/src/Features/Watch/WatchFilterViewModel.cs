/*
 * Runs a filtered, paged search against a watch service along one of three filter dimensions fixed
 * at construction. StartAsync loads the option lists for that dimension, runs the first search
 * and, for Artist, loads every related name in the background. Each Select method stores a choice
 * and calls ScheduleSearch, which cancels the previous search's token and starts a fresh reset
 * search. LoadMoreIfNeeded appends further pages as the view reaches the last item. Service calls
 * run off the UI thread, and every observable property is written through the injected dispatch
 * action, which defaults to posting on the Avalonia UI thread.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Watch;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Watch;

public sealed partial class WatchFilterViewModel : ObservableObject
{
    /// <summary>
    /// Decides which option lists LoadOptionsAsync fetches and which filter arguments SearchAsync
    /// sends; arguments belonging to other kinds are passed as null.
    /// </summary>
    public enum Kind
    {
        Style,
        Artist,
        Date,
    }

    public IReadOnlyList<string> Regions { get; } =
        new[] { "大陆", "香港", "台湾", "欧美", "日本", "韩国", "其他" };

    private readonly WatchService _service;
    private readonly System.Action<System.Action> _dispatch;
    private readonly System.Func<System.DateTime> _now;
    private readonly System.Func<string, string> _pinyinInitial;

    public Kind FilterKind { get; }

    /// <summary>
    /// Holds the task started by the most recent ScheduleSearch, so tests can await a search that
    /// the Select methods launch without awaiting.
    /// </summary>
    internal Task LastScheduledSearchForTests { get; private set; } = Task.CompletedTask;

    public WatchFilterViewModel(
        WatchService service,
        Kind kind,
        System.Action<System.Action>? dispatch = null,
        System.Func<System.DateTime>? now = null,
        System.Func<string, string>? pinyinInitial = null)
    {
        System.ArgumentNullException.ThrowIfNull(service);
        _service = service;
        FilterKind = kind;
        // The default posts the action, so property updates happen later on the UI thread rather
        // than inline; tests can pass a synchronous action instead.
        _dispatch = dispatch ?? (a => Dispatcher.UIThread.Post(a));
        _now = now ?? (() => System.DateTime.Now);
        _pinyinInitial = pinyinInitial ?? DefaultPinyinInitial;
    }

    /// <summary>
    /// Formats with the invariant culture, so the year always uses plain ASCII digits whatever the
    /// user's locale.
    /// </summary>
    public string CurrentYearString =>
        _now().Year.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A root style has ParentId 0; a new list is built on every read, and it is re-announced
    /// whenever Types changes.
    /// </summary>
    public IReadOnlyList<WatchType> StyleRoots =>
        new List<WatchType>(Types.Where(t => t.ParentId == 0));

    public IReadOnlyList<WatchType> StyleChildren
    {
        get
        {
            // With style 5 selected, only types whose ParentId is 5 are listed; with no style
            // selected, every non-root type is listed.
            if (SelectedStyle.HasValue)
            {
                var parent = SelectedStyle;
                return new List<WatchType>(Types.Where(t => t.ParentId == parent));
            }
            return new List<WatchType>(Types.Where(t => t.ParentId != 0));
        }
    }

    /// <summary>
    /// For example, 60 results of a Total of 130 gives true, unless a short or empty page already
    /// set ReachedEnd.
    /// </summary>
    public bool HasMore => Results.Count < Total && !ReachedEnd;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasMore))]
    private int _total;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _loadingMore;
    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMore))]
    private IReadOnlyList<WatchItem> _results = System.Array.Empty<WatchItem>();

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasMore))]
    private bool _reachedEnd;

    [ObservableProperty] private string _keyword = "";
    [ObservableProperty] private int?    _selectedTypeId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StyleRoots))]
    [NotifyPropertyChangedFor(nameof(StyleChildren))]
    private IReadOnlyList<WatchType> _types = System.Array.Empty<WatchType>();

    [ObservableProperty] private int?    _selectedCategoryId;
    [ObservableProperty]
    private IReadOnlyList<WatchRelatedCategory> _categories = System.Array.Empty<WatchRelatedCategory>();

    /// <summary>
    /// The full, unfiltered name list, kept so that clearing the category can restore Names without
    /// refetching.
    /// </summary>
    private System.Collections.Generic.List<string> _allNames =
        new System.Collections.Generic.List<string>();

    [ObservableProperty] private IReadOnlyList<string> _names = System.Array.Empty<string>();
    [ObservableProperty] private IReadOnlyDictionary<string,string> _roleByName =
        new Dictionary<string,string>();
    [ObservableProperty] private string? _selectedName;

    [ObservableProperty] private IReadOnlyList<string> _years = System.Array.Empty<string>();
    [ObservableProperty] private string? _selectedYear;

    [ObservableProperty] private string? _selectedCountry;
    [ObservableProperty] private IReadOnlyDictionary<string,string> _initialByName =
        new Dictionary<string,string>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StyleChildren))]
    private int? _selectedStyle;

    [ObservableProperty] private int? _selectedSubType;
    [ObservableProperty] private int? _selectedCollection;

    public async Task StartAsync(CancellationToken ct = default)
    {
        // Later calls return immediately, so options and the first search are loaded once per
        // instance.
        if (_didStart) return;
        _didStart = true;
        await LoadOptionsAsync(ct).ConfigureAwait(false);
        _searchCts?.Cancel();
        // Linked to the caller's token, so cancelling StartAsync also cancels the first search; a
        // later ScheduleSearch replaces this source.
        var searchCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _searchCts = searchCts;
        await SearchAsync(reset: true, ct: searchCts.Token).ConfigureAwait(false);
        // Not awaited: the Artist results can show before the full name list arrives, and failures
        // are handled inside the method.
        if (FilterKind == Kind.Artist) _ = LoadAllRelatedNamesAsync(ct);
    }

    /// <summary>
    /// TryAsync turns any failed request into null, which becomes an empty list, so a failed option
    /// load leaves an empty picker instead of throwing.
    /// </summary>
    private async Task LoadOptionsAsync(CancellationToken ct)
    {
        switch (FilterKind)
        {
            case Kind.Style:
            {
                var types = await TryAsync(() => _service.TypeListAsync(null, ct)).ConfigureAwait(false);
                _dispatch(() => Types = types ?? System.Array.Empty<WatchType>());
                break;
            }
            case Kind.Artist:
            {
                var catsTask = TryAsync(() => _service.RelatedCategoriesAsync(ct));
                var typsTask = TryAsync(() => _service.TypeListAsync(null, ct));
                // Both requests run concurrently; reading Result afterwards does not block because
                // WhenAll has completed both.
                await Task.WhenAll(catsTask, typsTask).ConfigureAwait(false);
                var cats = catsTask.Result;
                var typs = typsTask.Result;
                _dispatch(() =>
                {
                    Categories = cats ?? System.Array.Empty<WatchRelatedCategory>();
                    Types      = typs ?? System.Array.Empty<WatchType>();
                });
                break;
            }
            case Kind.Date:
            {
                var yrs = await TryAsync(() => _service.YearListAsync(1000, 0, ct)).ConfigureAwait(false);
                _dispatch(() => Years = yrs ?? System.Array.Empty<string>());
                break;
            }
            default:
                // Only reachable if a value outside the three defined kinds is cast into Kind.
                throw new System.InvalidOperationException($"未知的筛选维度 {FilterKind}");
        }
    }

    /// <summary>
    /// Keeps names in first-seen order without duplicates and joins each name's distinct roles with
    /// "/"; pairs (A, singer), (B, x), (A, composer), (A, singer) give names [A, B] and A mapped to
    /// "singer/composer".
    /// </summary>
    private async Task LoadAllRelatedNamesAsync(CancellationToken ct)
    {
        try
        {
            var pairs = await _service.AllRelatedNamesWithRoleAsync(ct).ConfigureAwait(false);

            var seen  = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            var ordered = new System.Collections.Generic.List<string>();
            var roles   = new System.Collections.Generic.Dictionary<
                string, System.Collections.Generic.List<string>>(System.StringComparer.Ordinal);
            foreach (var (name, role) in pairs)
            {
                if (seen.Add(name)) ordered.Add(name);
                if (!roles.TryGetValue(name, out var l)) { l = new(); roles[name] = l; }
                if (!l.Contains(role)) l.Add(role);
            }
            var roleByName = roles.ToDictionary(
                kv => kv.Key,
                kv => string.Join("/", kv.Value),
                System.StringComparer.Ordinal);

            var initialByName = ordered.ToDictionary(
                n => n, n => _pinyinInitial(n), System.StringComparer.Ordinal);

            _dispatch(() =>
            {
                _allNames     = ordered;
                // If a category was chosen before this load finished, its fetched names stay
                // shown; only the backing full list is updated.
                if (SelectedCategoryId is null) Names = ordered;
                RoleByName    = roleByName;
                InitialByName = initialByName;
            });
        }
        catch (System.Exception)
        {
            // Any failure, cancellation included, leaves all name lists empty rather than partly
            // filled.
            _dispatch(() =>
            {
                _allNames     = new System.Collections.Generic.List<string>();
                Names         = System.Array.Empty<string>();
                RoleByName    = new Dictionary<string,string>();
                InitialByName = new Dictionary<string,string>();
            });
        }
    }

    /// <summary>
    /// The new token is not linked to StartAsync's token; cancelling the old one makes a superseded
    /// search drop its response at the ThrowIfCancellationRequested check.
    /// </summary>
    private void ScheduleSearch(bool reset)
    {
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        LastScheduledSearchForTests = SearchAsync(reset, cts.Token);
    }

    public void SelectType(int? id)  { SelectedTypeId = id;         ScheduleSearch(true); }

    public void SelectStyle(int? id)
    {
        // The sub type is cleared because it belongs to the previously selected style.
        SelectedStyle     = id;
        SelectedSubType   = null;
        ScheduleSearch(true);
    }

    public void SelectSubType(int? id) { SelectedSubType = id; ScheduleSearch(true); }

    public void SelectCategory(int? id)
    {
        SelectedCategoryId = id;
        // The previous name is cleared because it may not appear in the new category's list.
        SelectedName       = null;
        if (id.HasValue)
            _ = SelectCategoryFetchAsync(id.Value);
        else
        {
            Names = _allNames;
            ScheduleSearch(true);
        }
    }

    /// <summary>
    /// Runs off the UI thread with no cancellation token, so a slow fetch finishes even after the
    /// user picks another category.
    /// </summary>
    private async Task SelectCategoryFetchAsync(int categoryId)
    {
        System.Collections.Generic.IReadOnlyList<string> fetched;
        try
        {
            fetched = await _service.RelatedNamesAsync(categoryId, default).ConfigureAwait(false);
        }
        catch (System.Exception)
        {
            fetched = System.Array.Empty<string>();
        }
        _dispatch(() =>
        {
            // Discards the names if the user switched category while they were loading; the search
            // below is scheduled either way.
            if (SelectedCategoryId != categoryId) return;
            Names = fetched;
            // Copies existing initials and only computes missing ones, so names already known keep
            // their entries.
            var map = new Dictionary<string, string>(InitialByName, System.StringComparer.Ordinal);
            foreach (var n in fetched)
                if (!map.ContainsKey(n))
                    map[n] = _pinyinInitial(n);
            InitialByName = map;
        });
        _dispatch(() => ScheduleSearch(true));
    }

    public void SelectName(string name)          { SelectedName = name;       ScheduleSearch(true); }
    public void SelectCountry(string country)    { SelectedCountry = country; ScheduleSearch(true); }
    public void SelectYear(string year)          { SelectedYear = year;       ScheduleSearch(true); }
    public void SelectCollection(int? collection){ SelectedCollection = collection; ScheduleSearch(true); }

    public void SubmitKeyword() => ScheduleSearch(true);

    public async Task SearchAsync(bool reset, CancellationToken ct = default)
    {
        // Filters are read once here, so a selection changed during the request does not mix into
        // this page.
        var keyword  = Keyword;
        var typeId   = FilterKind == Kind.Style
                         ? (SelectedSubType ?? SelectedStyle)
                         : null;
        var person   = FilterKind == Kind.Artist ? SelectedName    : null;
        var date_    = FilterKind == Kind.Date   ? SelectedYear    : null;
        var country  = FilterKind == Kind.Artist ? SelectedCountry : null;
        var collection = FilterKind == Kind.Date ? SelectedCollection : null;

        var previousCount = Results.Count;
        // Appending continues from the current count; for example, with 120 results loaded the
        // next request starts at offset 120.
        var offset = reset ? 0 : Results.Count;

        // Only a reset shows the main loading state and clears ReachedEnd; appends rely on
        // LoadingMore instead.
        if (reset) _dispatch(() => { IsLoading = true; ReachedEnd = false; });
        try
        {
            try {
                var page = await _service.SearchAsync(
                           keyword, typeId, person, date_, country, collection, null,
                           0, false, offset, PageSize, ct).ConfigureAwait(false);

                // Catches cancellation that arrives after the service has already returned, so a
                // superseded page never overwrites newer results.
                ct.ThrowIfCancellationRequested();

                _dispatch(() =>
                {
                    Results = reset ? page.Items
                                    : Results.Concat(page.Items).ToArray();
                    Total = page.TotalCount;
                    // With a page size of 60, a page of 45 items marks the end; an append that
                    // adds nothing also marks it, even if Total says more exist.
                    if (page.Items.Count < PageSize || (!reset && Results.Count == previousCount))
                        ReachedEnd = true;
                    ErrorMessage = null;
                });
            }
            catch (System.Exception ex) when (IsCancellation(ex))
            {
                // Cancellation leaves results and the error message as they were, because a newer
                // search owns them.
                return;
            }
            catch (System.Exception ex)
            {
                // ErrorMessage is set but the existing results are kept.
                _dispatch(() => ErrorMessage = Localized(ex));
                return;
            }
        }
        finally
        {
            // Runs after every outcome, including appends and cancellation.
            _dispatch(() => IsLoading = false);
        }
    }

    public void LoadMoreIfNeeded(int index)
    {
        // The view reports each realized item index; loading only starts once the last loaded item
        // is reached and no other load is running.
        if (!HasMore || LoadingMore || IsLoading || Results.Count == 0) return;
        if (index != Results.Count - 1) return;
        // Set synchronously before the async work starts, so repeated calls for the same index
        // cannot start a second append.
        LoadingMore = true;
#pragma warning disable CS4014
        LoadMoreCoreAsync();
#pragma warning restore CS4014
    }

    private async Task LoadMoreCoreAsync()
    {
        // Reuses the current search token, so a new selection also cancels a pending append; a
        // source is only created if no search has run yet.
        _searchCts ??= new CancellationTokenSource();
        await SearchAsync(reset: false, _searchCts.Token).ConfigureAwait(false);
        _dispatch(() => LoadingMore = false);
    }

    /// <summary>
    /// Serves both as the request limit and as the threshold for detecting a short, final page.
    /// </summary>
    private const int PageSize = 60;

    private System.Threading.CancellationTokenSource? _searchCts;
    private bool _didStart;

    /// <summary>
    /// Any exception, cancellation included, becomes null, which callers replace with an empty
    /// list.
    /// </summary>
    private static async Task<T?> TryAsync<T>(System.Func<Task<T>> op) where T : class
    {
        try        { return await op().ConfigureAwait(false); }
        catch (System.Exception) { return null; }
    }

    private static string DefaultPinyinInitial(string s)
        => UI.PinyinInitial.Of(s);

    /// <summary>
    /// Treats both .NET cancellation and a service exception that reports cancellation as a silent
    /// stop rather than an error.
    /// </summary>
    private static bool IsCancellation(System.Exception ex)
        => ex is System.OperationCanceledException
        || ex is Zalbelor.Net.Networking.ApiException { IsCancelled: true };

    /// <summary>
    /// Uses the service's localized text when the exception carries one, and otherwise the
    /// exception's own message.
    /// </summary>
    private static string Localized(System.Exception ex)
        => (ex as Zalbelor.Net.Networking.ApiException)?.LocalizedMessage ?? ex.Message;
}
