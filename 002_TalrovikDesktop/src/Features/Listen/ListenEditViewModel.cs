/*
 * Keeps an editable copy of one listen item, copying each field of the given detail into
 * observable properties when constructed. Collections are never changed in place: each edit builds
 * a new set, list or dictionary and assigns it, so every change raises a property notification.
 * Service calls run off the UI thread, and their results and errors go back through `_dispatch`.
 * `LoadMetadataAsync` fills in the type and category lists, and `SaveAsync` checks the required
 * fields, then sends the whole edit in one request and reports failures in `ErrorMessage`.
 */
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Talrovik.Desktop.Localization;
using Zalbelor.Net.Files;
using Zalbelor.Net.Listen;
using Zalbelor.Net.Networking;

namespace Talrovik.Desktop.Features.Listen;

public sealed partial class ListenEditViewModel(
    ListenService service,
    ListenDetail detail,
    Action<Action>? dispatch = null)
    : ObservableObject
{
    /// <summary>
    /// This is the first initializer, so a null `detail` throws here before any later initializer
    /// reads its members.
    /// </summary>
    public int MultimediaId { get; } =
        (detail ?? throw new ArgumentNullException(nameof(detail))).Id;

    [ObservableProperty] private string _title = detail.Title;
    [ObservableProperty] private string _description = detail.Description ?? "";
    [ObservableProperty] private string _country = detail.Country ?? "";
    [ObservableProperty] private string _language = detail.Language ?? "";
    [ObservableProperty] private string _releaseDate = detail.ReleaseDate ?? "";
    /// <summary>
    /// Callers never mutate this set. `RemoveType` and `AddTypeAsync` copy it and assign the copy.
    /// </summary>
    [ObservableProperty] private IReadOnlySet<int> _selectedTypeIds =
        detail.Types.Select(t => t.Id).ToHashSet();
    [ObservableProperty] private IReadOnlyList<PersonEntry> _people =
        [.. detail.RelatedPeople.Select(p => new PersonEntry(p.RelatedId, p.Value))];
    /// <summary>
    /// Ratings are held as editable text. `SaveAsync` parses them back to numbers.
    /// </summary>
    [ObservableProperty] private IReadOnlyDictionary<int, string> _ratings =
        detail.Ratings.ToDictionary(r => r.PlatformId, r => FormatSwiftDouble(r.Rating));
    [ObservableProperty] private string _version = detail.Extra.Version ?? "";
    [ObservableProperty] private string _timbre = detail.Extra.Timbre ?? "";
    [ObservableProperty] private string _track = detail.Extra.Track ?? "";
    [ObservableProperty] private string _scene = detail.Extra.Scene ?? "";
    [ObservableProperty] private string? _coverPickCode = detail.Cover;
    [ObservableProperty] private Uri? _coverThumbUrl = detail.CoverUrl;
    /// <summary>
    /// This starts with only the item's own types, so `TypeName` can resolve them before
    /// `LoadMetadataAsync` finishes.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ListenType> _allTypes = detail.Types;
    [ObservableProperty] private IReadOnlyList<ListenRelatedCategory> _categories = [];
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private string? _errorMessage;

    public const int DescMax = 5000;

    private readonly ListenService _service = service
        ?? throw new ArgumentNullException(nameof(service));
    /// <summary>
    /// By default, updates are posted to the Avalonia UI thread. Because posting is asynchronous,
    /// the property changes happen after the calling method has returned.
    /// </summary>
    private readonly Action<Action> _dispatch = dispatch
        ?? (action => Dispatcher.UIThread.Post(action));

    public async Task LoadMetadataAsync(CancellationToken ct = default)
    {
        var typesTask = TryTypeListAsync(ct);
        var catsTask = TryCategoriesAsync(ct);

        // Neither wrapper throws, not even on cancellation, so `WhenAll` completes normally and
        // `.Result` below does not block.
        await Task.WhenAll(typesTask, catsTask).ConfigureAwait(false);

        var types = typesTask.Result;
        var cats = catsTask.Result;

        _dispatch(() =>
        {
            // A null result means that fetch failed, and the current list is kept.
            if (types is not null)
                AllTypes = MergeTypes(types);
            if (cats is not null)
                Categories = cats;
        });
    }

    private async Task<IReadOnlyList<ListenType>?> TryTypeListAsync(CancellationToken ct)
    {
        try
        {
            return await _service.TypeListAsync(null, ct)
                .ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    private async Task<IReadOnlyList<ListenRelatedCategory>?> TryCategoriesAsync(
        CancellationToken ct)
    {
        try
        {
            return await _service.RelatedCategoriesAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Later entries overwrite earlier ones, so a fetched type replaces a known one with the same
    /// id. For example, existing [3, 1] and fetched [1', 2] give [1', 2, 3].
    /// </summary>
    private IReadOnlyList<ListenType> MergeTypes(IReadOnlyList<ListenType> fetched)
    {
        var byId = new Dictionary<int, ListenType>();
        foreach (var t in AllTypes.Concat(fetched))
            byId[t.Id] = t;

        return [.. byId.Values.OrderBy(t => t.Id)];
    }

    /// <summary>
    /// An unknown id gets a localized placeholder that contains the id.
    /// </summary>
    public string CategoryName(int id) =>
        Categories.FirstOrDefault(c => c.Id == id)?.Name ?? L.F("分类{0}", id);

    /// <summary>
    /// For example, type 7 "Rain" with parent 2 "Nature" gives "Nature/Rain". A top-level type
    /// gives its name alone, a child whose parent is missing gives its own name, and an unknown id
    /// gives "#7".
    /// </summary>
    public string TypeName(int id)
    {
        var t = AllTypes.FirstOrDefault(x => x.Id == id);
        if (t is null) return FormattableString.Invariant($"#{id}");
        if (t.ParentId == 0) return t.Name;
        var parentName = AllTypes.FirstOrDefault(x => x.Id == t.ParentId)?.Name ?? "";
        return parentName.Length > 0 ? $"{parentName}/{t.Name}" : t.Name;
    }

    public void SetCover(FileItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        CoverPickCode = item.PickCode;
        CoverThumbUrl = item.ThumbUrl;
    }

    public void ClearCover()
    {
        CoverPickCode = null;
        CoverThumbUrl = null;
    }

    public void RemoveType(int id)
    {
        // When the id is absent, nothing is assigned and no notification fires.
        if (SelectedTypeIds.Contains(id))
        {
            var next = new HashSet<int>(SelectedTypeIds);
            next.Remove(id);
            SelectedTypeIds = next;
        }
    }

    /// <summary>
    /// Matches on the entry's generated Guid, not its category. An unknown id still assigns a new,
    /// equal list.
    /// </summary>
    public void RemovePerson(Guid id)
    {
        var list = new List<PersonEntry>();
        list.AddRange(People.Where(p => p.Id != id));
        People = list;
    }

    /// <summary>
    /// A null value removes the platform. Any other text is stored unchecked and is only parsed at
    /// save.
    /// </summary>
    public void SetRating(int platformId, string? value)
    {
        var next = new Dictionary<int, string>(Ratings);
        if (value is null)
            next.Remove(platformId);
        else
            next[platformId] = value;
        Ratings = next;
    }

    public async Task AddTypeAsync(string name, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        // A blank name is ignored without calling the service.
        if (trimmed.Length == 0) return;
        try
        {
            var id = await _service.SaveTypeAsync(trimmed, null, 0, 0, ct)
                .ConfigureAwait(false);
            _dispatch(() =>
            {
                // The new type is added as top-level (parent 0) and selected at once.
                AllTypes = [.. AllTypes, new ListenType(id, trimmed, 0)];
                SelectedTypeIds = new HashSet<int>(SelectedTypeIds) { id };
            });
        }
        catch (Exception ex)
        {
            // Failures are reported in `ErrorMessage` and are not rethrown.
            _dispatch(() => ErrorMessage = Localized(ex));
        }
    }

    /// <summary>
    /// Returns the new id, or null when the name is blank or the call fails.
    /// </summary>
    public async Task<int?> AddCategoryAsync(string name, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        if (trimmed.Length == 0) return null;
        try
        {
            var id = await _service.SaveRelatedCategoryAsync(trimmed, null, ct)
                .ConfigureAwait(false);
            _dispatch(() =>
                Categories = [.. Categories, new ListenRelatedCategory(id, trimmed)]);
            return id;
        }
        catch (Exception ex)
        {
            _dispatch(() => ErrorMessage = Localized(ex));
            return null;
        }
    }

    /// <summary>
    /// Changes only local state. Nothing is sent until `SaveAsync`.
    /// </summary>
    public void AddPerson(int categoryId, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        if (trimmed.Length == 0) return;
        People = [.. People, new PersonEntry(categoryId, trimmed)];
    }

    public async Task SaveAsync(Action onSaved, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(onSaved);

        // Checks run in order, and the first failure sets its message and stops before any request
        // is made.
        var title = Title.Trim();
        if (title.Length == 0)
        {
            _dispatch(() => ErrorMessage = L.T("名称不能为空"));
            return;
        }
        if (SelectedTypeIds.Count == 0)
        {
            _dispatch(() => ErrorMessage = L.T("请至少选择一个类型"));
            return;
        }
        if (Description.Trim().Length == 0)
        {
            _dispatch(() => ErrorMessage = L.T("简介不能为空"));
            return;
        }

        _dispatch(() => IsSaving = true);

        // Ratings that fail invariant parsing are dropped. For example, "8.5" becomes 8.5, while
        // "8,5" and "abc" are omitted.
        var ratingsList = new List<(int Id, double Value)>();
        foreach (var (platformId, value) in Ratings)
        {
            if (double.TryParse(
                    value.Trim(),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var parsed))
            {
                ratingsList.Add((platformId, parsed));
            }
        }

        var extra = new ListenExtraInfo(
            Nil(Version), Nil(Timbre), Nil(Track), Nil(Scene));

        // Description was checked as non-blank above, so `Nil` returns a value here.
        var edit = new ListenDetailEdit(
            title,
            MultimediaId,
            0,
            Nil(Description)!,
            Nil(Country),
            Nil(Language),
            Nil(ReleaseDate),
            CoverPickCode,
            [.. SelectedTypeIds],
            [.. People.Select(p => (p.CategoryId, p.Name))],
            ratingsList,
            null,
            null,
            extra);

        try
        {
            await _service.EditDetailAsync(edit, ct).ConfigureAwait(false);
            // `onSaved` runs only after the request succeeds.
            _dispatch(onSaved);
        }
        catch (Exception ex)
        {
            _dispatch(() => ErrorMessage = Localized(ex));
        }

        // This runs after both success and failure, because the catch handles every exception.
        _dispatch(() => IsSaving = false);
    }

    /// <summary>
    /// Trims the text and turns an empty result into null. For example, "  a " gives "a", and "   "
    /// gives null.
    /// </summary>
    private static string? Nil(string s)
    {
        var t = s.Trim();
        return t.Length == 0 ? null : t;
    }

    private static string FormatSwiftDouble(double value)
    {
        // Match Swift's textual form for Double (e.g. 8 → "8.0")
        var invariant = value.ToString(CultureInfo.InvariantCulture);
        // For example, 8 gives "8", which becomes "8.0". Values like 8.5, 1E+20 and NaN are
        // returned as they are.
        if (!invariant.Contains('.', StringComparison.Ordinal)
            && !invariant.Contains('e', StringComparison.OrdinalIgnoreCase)
            && !invariant.Contains("NaN", StringComparison.Ordinal)
            && !invariant.Contains("Infinity", StringComparison.Ordinal))
        {
            return invariant + ".0";
        }
        return invariant;
    }

    /// <summary>
    /// Uses the API's localized text when available, and otherwise the plain exception message.
    /// </summary>
    private static string Localized(Exception ex) =>
        ex is ApiException api ? api.LocalizedMessage : ex.Message;

    /// <summary>
    /// A mutable row for one related person. `Id` is unique per instance and exists only for
    /// `RemovePerson`.
    /// </summary>
    public sealed class PersonEntry(int categoryId, string name)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int CategoryId { get; set; } = categoryId;
        public string Name { get; set; } = name;
    }
}
