/*
 * Loads the filter options for one of three filter kinds, runs paged searches against the listen
 * service, and exposes derived lists for a picker UI. StartAsync runs once: it loads the options,
 * runs the first search, and for Artist starts a background load of all related names. Each
 * selection method sets a property and schedules a fresh search, cancelling the previous one
 * through the shared _searchCts, and PendingWork holds the latest task. Property updates go
 * through _dispatch, which by default posts to the Avalonia UI thread, so state changes can land
 * after the awaiting code has moved on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Listen;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// <para>Drives the entry-picker filter paths. <c>Style</c> uses the type tree from
/// <c>TypeListAsync</c>. <c>Artist</c> uses the related categories and names
/// (<c>RelatedCategoriesAsync</c> → <c>RelatedNamesAsync</c> → <c>SearchAsync(name)</c>).
/// <c>Date</c> uses <c>YearListAsync</c> → <c>SearchAsync(year)</c>.</para>
/// <para>The current results are a plain list. Each further page is appended to it.</para>
/// </summary>
public sealed partial class ListenFilterViewModel : ObservableObject
{
    /// <summary>
    /// Fixed at construction; it decides which options are loaded and which filter values
    /// SearchAsync sends.
    /// </summary>
    public enum FilterKind { Style, Artist, Date }

    /// <summary>
    /// Items requested per search; a page shorter than this marks the end of the results.
    /// </summary>
    private const int PageSize = 60;
    /// <summary>
    /// Both the starting value of RelatedPeopleLimit and the amount ShowMorePeople adds; changing
    /// the letter or category resets the limit to it.
    /// </summary>
    private const int RelatedPeopleStep = 240;
    private readonly ListenService _service;
    private readonly IPinyinInitialProvider _pinyin;
    private readonly Func<DateTime> _now;
    private readonly Action<Action> _dispatch;
    private bool _didStart;
    /// <summary>
    /// Token source of the current search; starting a new search cancels the old one so its late
    /// response is dropped.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Full deduplicated name list from LoadAllRelatedNamesAsync; SelectCategoryAsync puts it back
    /// into Names when the category is cleared.
    /// </summary>
    private IReadOnlyList<string> _allNames = [];

    public FilterKind Kind { get; }

    /// <summary>
    /// Replaced by a new list on every page rather than changed in place, so bindings see a new
    /// reference.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMore))] private IReadOnlyList<ListenItem> _results = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMore))] private int _total;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _loadingMore;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string _keyword = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMore))] private bool _reachedEnd;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StyleRoots)), NotifyPropertyChangedFor(nameof(StyleChildren))]
    private IReadOnlyList<ListenType> _types = [];
    [ObservableProperty] private IReadOnlyList<ListenRelatedCategory> _categories = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FilteredNames)), NotifyPropertyChangedFor(nameof(VisibleNames))]
    private IReadOnlyList<string> _names = [];
    /// <summary>
    /// Each name maps to its distinct roles joined with "/", for example "singer/writer".
    /// </summary>
    [ObservableProperty] private IReadOnlyDictionary<string, string> _roleByName = new Dictionary<string, string>();
    [ObservableProperty] private IReadOnlyList<string> _years = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FilteredNames)), NotifyPropertyChangedFor(nameof(VisibleNames))]
    private IReadOnlyDictionary<string, string> _initialByName = new Dictionary<string, string>();

    [ObservableProperty] private int? _selectedTypeId;
    [ObservableProperty] private int? _selectedCategoryId;
    [ObservableProperty] private string? _selectedName;
    [ObservableProperty] private string? _selectedYear;
    [ObservableProperty] private string? _selectedCountry;
    [ObservableProperty] private int? _selectedCollection;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StyleChildren))] private int? _selectedStyle;
    [ObservableProperty] private int? _selectedSubType;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FilteredNames)), NotifyPropertyChangedFor(nameof(VisibleNames))]
    private string? _selectedLetter;
    [ObservableProperty] private string? _selectedGender;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(VisibleNames))] private int _relatedPeopleLimit = RelatedPeopleStep;

    // Regions are a fixed static list.
    public IReadOnlyList<string> Regions { get; } = ["大陆", "香港", "台湾", "欧美", "日本", "韩国", "其他"];

    /// <summary>The most recent fire-and-forget work, so that callers can await it.</summary>
    internal Task PendingWork { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Without a pinyin provider, clock or dispatcher, it uses DefaultPinyinInitialProvider,
    /// DateTime.Now and a post to Avalonia's UI thread; a synchronous dispatch makes every property
    /// update happen inline.
    /// </summary>
    public ListenFilterViewModel(
        ListenService service,
        FilterKind kind,
        IPinyinInitialProvider? pinyin = null,
        Func<DateTime>? now = null,
        Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        Kind = kind;
        _pinyin = pinyin ?? new DefaultPinyinInitialProvider();
        _now = now ?? (() => DateTime.Now);
        _dispatch = dispatch ?? (action => Avalonia.Threading.Dispatcher.UIThread.Post(action));
    }

    /// <summary>Current calendar year as text (the Date title line uses it).</summary>
    public string CurrentYearString => _now().Year.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Types whose ParentId is 0 are roots; every other type counts as a child.
    /// </summary>
    public IReadOnlyList<ListenType> StyleRoots => [.. Types.Where(t => t.ParentId == 0)];

    /// <summary>The children of the selected root style, or every child style if nothing
    /// is selected yet.</summary>
    public IReadOnlyList<ListenType> StyleChildren => SelectedStyle is { } id
        ? [.. Types.Where(t => t.ParentId == id)]
        : [.. Types.Where(t => t.ParentId != 0)];

    /// <summary>
    /// For example, 60 results of Total 150 gives true unless ReachedEnd was set, which overrides
    /// the counts.
    /// </summary>
    public bool HasMore => Results.Count < Total && !ReachedEnd;

    /// <summary>No selected letter means "show every name"; otherwise only the names whose
    /// initial matches the letter ("#" for names without a known initial).</summary>
    public IReadOnlyList<string> FilteredNames => SelectedLetter is { } letter
        ? [.. Names.Where(n => (InitialByName.TryGetValue(n, out var init) ? init : "#") == letter)]
        : Names;

    /// <summary>Only the first <see cref="RelatedPeopleLimit"/> names are shown; the limit
    /// grows by a fixed step when the user asks for more.</summary>
    public IReadOnlyList<string> VisibleNames => [.. FilteredNames.Take(RelatedPeopleLimit)];

    /// <summary>
    /// The guard is set before the first await, so a second call returns at once without waiting
    /// for the first. For Artist, the name preload is not awaited and is kept in PendingWork.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        if (_didStart) return;
        _didStart = true;
        await LoadOptionsAsync(ct).ConfigureAwait(false);
        _searchCts?.Cancel();
        // Linked to the caller's token, so cancelling ct also stops this first search.
        var searchCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _searchCts = searchCts;
        await SearchAsync(reset: true, ct: searchCts.Token).ConfigureAwait(false);
        if (Kind == FilterKind.Artist)
            PendingWork = LoadAllRelatedNamesAsync(ct); // preload full name list for the picker
    }

    /// <summary>
    /// Every load failure ends in an empty list rather than an ErrorMessage.
    /// </summary>
    private async Task LoadOptionsAsync(CancellationToken ct)
    {
        switch (Kind)
        {
            case FilterKind.Style:
                var types = await TryTypeListAsync(ct).ConfigureAwait(false);
                _dispatch(() => Types = types ?? []);
                break;
            case FilterKind.Artist:
                // Both requests start at once; the Try helpers turn any exception into null, so
                // WhenAll does not throw and .Result reads completed tasks.
                var catsTask = TryCategoriesAsync(ct);
                var typsTask = TryTypeListAsync(ct);
                await Task.WhenAll(catsTask, typsTask).ConfigureAwait(false);
                var cats = catsTask.Result;
                var typs = typsTask.Result;
                _dispatch(() => { Categories = cats ?? []; Types = typs ?? []; });
                break;
            case FilterKind.Date:
                IReadOnlyList<string> years;
                try
                {
                    // Any failure, cancellation included, leaves the year list empty.
                    years = await _service.YearListAsync(1000, 0, ct).ConfigureAwait(false);
                }
                catch
                {
                    years = [];
                }
                _dispatch(() => Years = years);
                break;
        }
    }

    /// <summary>
    /// Deduplicates names in first-seen order and collects each name's distinct roles. For example,
    /// (A,singer),(B,writer),(A,writer),(A,singer) gives names [A,B] with A as "singer/writer" and
    /// B as "writer".
    /// </summary>
    private async Task LoadAllRelatedNamesAsync(CancellationToken ct)
    {
        try
        {
            var payload = await _service.AllRelatedNamesWithRoleAsync(ct).ConfigureAwait(false);
            var seen = new HashSet<string>();
            var ordered = new List<string>();
            var roles = new Dictionary<string, List<string>>();
            foreach (var (name, role) in payload)
            {
                if (seen.Add(name)) ordered.Add(name);
                if (!roles.TryGetValue(name, out var rs)) { rs = []; roles[name] = rs; }
                if (!rs.Contains(role)) rs.Add(role);
            }
            _dispatch(() =>
            {
                _allNames = ordered;
                // If a category is already selected, its own name list is kept, and only _allNames
                // is updated for later.
                if (SelectedCategoryId is null) Names = ordered;
                RoleByName = roles.ToDictionary(kv => kv.Key, kv => string.Join("/", kv.Value));
                // ordered holds no duplicates, so ToDictionary cannot hit a repeated key.
                InitialByName = ordered.ToDictionary(n => n, n => _pinyin.Initial(n));
            });
        }
        catch
        {
            // On failure, every name-related list and map is cleared, including a category's
            // Names.
            _dispatch(() =>
            {
                _allNames = [];
                Names = [];
                RoleByName = new Dictionary<string, string>();
                InitialByName = new Dictionary<string, string>();
            });
        }
    }

    /// <summary>
    /// The new token source is not linked to StartAsync's token, so only the next ScheduleSearch or
    /// category fetch cancels it.
    /// </summary>
    private void ScheduleSearch(bool reset)
    {
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        PendingWork = SearchAsync(reset, cts.Token);
    }

    public void SelectType(int? id) { SelectedTypeId = id; ScheduleSearch(reset: true); }

    /// <summary>
    /// The sub-type is cleared because it belonged to the old root style.
    /// </summary>
    public void SelectStyle(int? id) { SelectedStyle = id; SelectedSubType = null; ScheduleSearch(reset: true); }

    /// <summary>Extends the "person" section by one step.</summary>
    public void ShowMorePeople() => RelatedPeopleLimit += RelatedPeopleStep;

    public void SelectSubType(int? id) { SelectedSubType = id; ScheduleSearch(reset: true); }

    /// <summary>Fire-and-forget wrapper over <see cref="SelectCategoryAsync"/> — the
    /// picker's Clicked handler can't be async, so the awaited version is the real one.</summary>
    public void SelectCategory(int? id) => PendingWork = SelectCategoryAsync(id);

    /// <summary>
    /// Clears the chosen name and the people limit. With a category, it fetches that category's
    /// names and then searches. Without one, it restores the full list, and the returned
    /// PendingWork is the search ScheduleSearch just started.
    /// </summary>
    internal Task SelectCategoryAsync(int? id)
    {
        SelectedCategoryId = id;
        SelectedName = null;
        RelatedPeopleLimit = RelatedPeopleStep;
        if (id is { } cid)
        {
            // Picking a category fetches that category's member names before searching.
            return FetchCategoryNamesThenSearchAsync(cid);
        }
        Names = _allNames;
        ScheduleSearch(reset: true);
        return PendingWork;
    }

    private async Task FetchCategoryNamesThenSearchAsync(int categoryId)
    {
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        var ct = cts.Token;
        IReadOnlyList<string> fetched;
        try
        {
            // The names stay wanted while this category is selected. Only the search after them
            // is tied to _searchCts, so a later filter change cancels it.
            fetched = await _service.RelatedNamesAsync(categoryId, CancellationToken.None)
                .ConfigureAwait(false);
        }
        catch
        {
            fetched = [];
        }
        _dispatch(() =>
        {
            // If another category was picked while the fetch ran, these stale names are dropped.
            if (SelectedCategoryId != categoryId) return;
            Names = fetched;
            // Copies the map and adds initials only for names not yet present; assigning a new
            // dictionary fires the change notifications.
            var map = new Dictionary<string, string>(InitialByName);
            foreach (var n in fetched) if (!map.ContainsKey(n)) map[n] = _pinyin.Initial(n);
            InitialByName = map;
        });
        // A filter change during the fetch cancelled this token, so the outdated search is
        // skipped.
        if (ct.IsCancellationRequested) return;
        await SearchAsync(reset: true, ct: ct).ConfigureAwait(false);
    }

    public void SelectName(string? name) { SelectedName = name; ScheduleSearch(reset: true); }

    public void SelectCountry(string? country) { SelectedCountry = country; ScheduleSearch(reset: true); }

    public void SelectYear(string? year) { SelectedYear = year; ScheduleSearch(reset: true); }

    public void SelectCollection(int? collection) { SelectedCollection = collection; ScheduleSearch(reset: true); }

    public void SubmitKeyword() => ScheduleSearch(reset: true);

    /// <summary>
    /// Reads the filter properties at call time and sends only those that belong to Kind. A reset
    /// starts at offset 0; otherwise it continues from Results.Count.
    /// </summary>
    public async Task SearchAsync(bool reset, CancellationToken ct = default)
    {
        if (reset)
        {
            // Only a reset flips IsLoading on here; loading more pages uses LoadingMore.
            _dispatch(() => { IsLoading = true; ReachedEnd = false; });
        }
        // Taken before the request so a later page that adds nothing can be detected.
        var previousCount = Results.Count;
        try
        {
            var page = await _service.SearchAsync(
                keyWord: Keyword,
                styleId: Kind == FilterKind.Style ? (SelectedSubType ?? SelectedStyle) : null,
                name: Kind == FilterKind.Artist ? SelectedName : null,
                year: Kind == FilterKind.Date ? SelectedYear : null,
                country: Kind == FilterKind.Artist ? SelectedCountry : null,
                collection: Kind == FilterKind.Date ? SelectedCollection : null,
                start: reset ? 0 : Results.Count,
                count: PageSize,
                ct: ct).ConfigureAwait(false);
            // Checked after the await so a superseded response never overwrites newer results.
            ct.ThrowIfCancellationRequested();
            _dispatch(() =>
            {
                var merged = reset
                    ? [.. page.Items]
                    : (IReadOnlyList<ListenItem>)[.. Results, .. page.Items];
                Results = merged;
                Total = page.TotalCount;
                // For example, 60 results plus a full page gives 120; a 25-item page, or an empty
                // one, sets ReachedEnd.
                if (page.Items.Count < PageSize || (!reset && merged.Count == previousCount))
                    ReachedEnd = true; // final/partial page, or paging added nothing new
                ErrorMessage = null;
            });
        }
        catch (Exception ex) when (IsCancellation(ex))
        {
            // Superseded by a newer filter change: discard the results.
        }
        catch (Exception ex)
        {
            // Existing Results are kept; the message comes from ApiException.LocalizedMessage when
            // there is one, else ex.Message.
            _dispatch(() => ErrorMessage = Localized(ex));
        }
        finally
        {
            // Cleared on every exit path — success, error, or superseded cancellation.
            _dispatch(() => IsLoading = false);
        }
    }

    /// <summary>Loads the next page once the last loaded item is reached.</summary>
    public void LoadMoreIfNeeded(int currentIndex)
    {
        // Skips when there is nothing more, a load is already running, or the list is empty.
        if (!HasMore || LoadingMore || IsLoading || Results.Count == 0) return;
        // Only the last index triggers a load; with 60 results that is index 59.
        if (currentIndex != Results.Count - 1) return;
        // Set synchronously so a repeated call before the async load finishes is rejected.
        LoadingMore = true;
        PendingWork = LoadMoreAsync();
    }

    private async Task LoadMoreAsync()
    {
        // Uses the current search token, so a filter change cancels the paging; SearchAsync
        // catches its own exceptions, so LoadingMore is then cleared on every outcome.
        await SearchAsync(reset: false, ct: _searchCts?.Token ?? CancellationToken.None).ConfigureAwait(false);
        _dispatch(() => LoadingMore = false);
    }

    private async Task<IReadOnlyList<ListenType>?> TryTypeListAsync(CancellationToken ct)
    {
        // A failure returns null, which callers turn into an empty list.
        try { return await _service.TypeListAsync(null, ct).ConfigureAwait(false); }
        catch { return null; }
    }

    private async Task<IReadOnlyList<ListenRelatedCategory>?> TryCategoriesAsync(CancellationToken ct)
    {
        try { return await _service.RelatedCategoriesAsync(ct).ConfigureAwait(false); }
        catch { return null; }
    }

    /// <summary>
    /// A new letter shows a different subset, so the visible count starts again from one step.
    /// </summary>
    partial void OnSelectedLetterChanged(string? value) => RelatedPeopleLimit = RelatedPeopleStep;

    /// <summary>
    /// Treats both OperationCanceledException and an ApiException flagged IsCancelled as
    /// cancellation, which SearchAsync ignores silently.
    /// </summary>
    private static bool IsCancellation(Exception ex) =>
        ex is OperationCanceledException ||
        (ex as Zalbelor.Net.Networking.ApiException)?.IsCancelled == true;

    private static string Localized(Exception ex) =>
        (ex as Zalbelor.Net.Networking.ApiException)?.LocalizedMessage ?? ex.Message;
}
