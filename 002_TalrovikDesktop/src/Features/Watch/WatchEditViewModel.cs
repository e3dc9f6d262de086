/*
 * Copies a WatchDetail into editable observable fields, fetches the type and related-category
 * lists in the background, and lets the user change the cover, types, categories, related entries
 * and ratings locally. All of it is then submitted in one EditDetailAsync call. Every property
 * change made after an await goes through the _dispatch delegate, which by default posts to the
 * Avalonia UI thread. LoadMetadataAsync merges the fetched types into the ones the detail already
 * carried. SaveAsync validates the current field values, turns blank text into null and converts
 * rating text to numbers. Failures of the service calls in the add and save methods are reported
 * through ErrorMessage rather than thrown.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Watch;

namespace Talrovik.Desktop.Features.Watch;

/// <summary>
/// 电影编辑页 ViewModel：加载字典（类型/关联分类）与详情，本地编辑，最后原子 <c>EditDetailAsync</c> 提交。
/// </summary>
public sealed partial class WatchEditViewModel : ObservableObject
{
    /// <summary>简介字数上限。</summary>
    public const int DescMax = 5000;

    private readonly WatchService _service;
    /// <summary>
    /// Runs UI-bound updates; a caller can pass a different delegate, for example one that runs the
    /// action at once, instead of the UI-thread post.
    /// </summary>
    private readonly Action<Action> _dispatch;

    public int MultimediaId { get; }

    [ObservableProperty]
    private string _title;
    [ObservableProperty]
    private string _description;
    [ObservableProperty]
    private string _country;
    [ObservableProperty]
    private string _language;
    [ObservableProperty]
    private string _releaseDate;
    /// <summary>
    /// The set is replaced rather than mutated (see AddTypeAsync), so assigning a new instance is
    /// what raises the change notification.
    /// </summary>
    [ObservableProperty]
    private IReadOnlySet<int> _selectedTypeIds;
    [ObservableProperty]
    private IReadOnlyList<WatchEditPersonEntry> _people;
    /// <summary>评分（平台 id → 数值文本）。</summary>
    [ObservableProperty]
    private IReadOnlyDictionary<int, string> _ratings;
    [ObservableProperty]
    private string _version;
    [ObservableProperty]
    private string _timbre;
    [ObservableProperty]
    private string _track;
    [ObservableProperty]
    private string _scene;
    /// <summary>封面文件 pickCode。</summary>
    [ObservableProperty]
    private string? _coverPickCode;
    /// <summary>封面缩略图 URL（展示）。</summary>
    [ObservableProperty]
    private Uri? _coverThumbUrl;
    [ObservableProperty]
    private bool _isSaving;
    [ObservableProperty]
    private string? _errorMessage;
    [ObservableProperty]
    private string? _validationMessage;
    [ObservableProperty]
    private IReadOnlyList<WatchType> _allTypes = Array.Empty<WatchType>();
    [ObservableProperty]
    private IReadOnlyList<WatchRelatedCategory> _categories = Array.Empty<WatchRelatedCategory>();

    public WatchEditViewModel(WatchService service, WatchDetail detail, Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(detail);
        _service = service;
        _dispatch = dispatch ?? (action => Avalonia.Threading.Dispatcher.UIThread.Post(action));
        MultimediaId = detail.Id;
        _title = detail.Title;
        _description = detail.Description ?? "";
        _country = detail.Country ?? "";
        _language = detail.Language ?? "";
        _releaseDate = detail.ReleaseDate ?? "";
        // Only the ids are kept; display names are resolved later through TypeName against
        // AllTypes.
        _selectedTypeIds = new HashSet<int>(detail.Types.Select(t => t.Id));
        _people = new List<WatchEditPersonEntry>(detail.RelatedPeople.Select(p => new WatchEditPersonEntry(p.RelatedId, p.Value)));
        // Ratings become editable text, e.g. 8 becomes "8.0" and 7.5 becomes "7.5"; ToDictionary
        // throws if two ratings share a PlatformId.
        _ratings = detail.Ratings.ToDictionary(r => r.PlatformId, r => FormatSwiftDouble(r.Rating));
        _version = detail.Extra.Version ?? "";
        _timbre = detail.Extra.Timbre ?? "";
        _track = detail.Extra.Track ?? "";
        _scene = detail.Extra.Scene ?? "";
        _coverPickCode = detail.Cover;
        _coverThumbUrl = detail.CoverUrl;
        _allTypes = detail.Types;
    }

    /// <summary>并发加载类型字典与关联分类（best-effort —— 失败时用详情已有的类型）。</summary>
    public async Task LoadMetadataAsync(CancellationToken ct = default)
    {
        // Both requests start before either is awaited, so they run concurrently; TryAsync turns a
        // failure into null, so one failed request does not discard the other's result.
        var typesTask = TryAsync(() => _service.TypeListAsync(null, ct));
        var catsTask = TryAsync(() => _service.RelatedCategoriesAsync(ct));
        await Task.WhenAll(typesTask, catsTask).ConfigureAwait(false);
        // Reading Result here does not block because WhenAll has already completed both tasks.
        var types = typesTask.Result;
        var cats = catsTask.Result;
        _dispatch(() =>
        {
            // A null result means that fetch failed, so the current list is left as it is.
            if (types is not null) AllTypes = MergeTypes(types);
            if (cats is not null) Categories = cats;
        });
    }

    /// <summary>
    /// Later entries overwrite earlier ones with the same id, so fetched types win over local ones,
    /// and the result is sorted by id; e.g. local {3:"A"} plus fetched {1:"B"}, {3:"A2"} gives
    /// [1:"B", 3:"A2"]. It reads AllTypes, which is why it is called inside the dispatched action.
    /// </summary>
    private IReadOnlyList<WatchType> MergeTypes(IReadOnlyList<WatchType> fetched)
    {
        var map = new Dictionary<int, WatchType>();
        foreach (var t in AllTypes.Concat(fetched)) map[t.Id] = t;
        var merged = new List<WatchType>();
        merged.AddRange(map.Values.OrderBy(t => t.Id));
        return merged;
    }

    /// <summary>按 id 取分类显示名（未加载时回退 "分类{id}"）。</summary>
    public string CategoryName(int id)
        => Categories.FirstOrDefault(c => c.Id == id)?.Name ?? Localization.L.F("分类{0}", id);

    /// <summary>显示用类型名（子类型带父前缀 "父/子"）。</summary>
    public string TypeName(int id)
    {
        // Unknown id 7 yields "#7"; ParentId 0 marks a top-level type; a child whose parent is not
        // in the list shows only its own name.
        var t = AllTypes.FirstOrDefault(x => x.Id == id);
        if (t is null) return $"#{id}";
        if (t.ParentId == 0) return t.Name;
        var parent = AllTypes.FirstOrDefault(x => x.Id == t.ParentId)?.Name ?? "";
        return parent.Length == 0 ? t.Name : $"{parent}/{t.Name}";
    }

    /// <summary>从所选文件设为封面（展示用 ThumbUrl；提交用 PickCode）。</summary>
    public void SetCover(FileItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        CoverPickCode = item.PickCode;
        CoverThumbUrl = item.ThumbUrl;
    }

    /// <summary>清空封面。</summary>
    public void ClearCover()
    {
        CoverPickCode = null;
        CoverThumbUrl = null;
    }

    /// <summary>新建类型并加入本地列表并勾选。</summary>
    public async Task AddTypeAsync(string name, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        // A blank or whitespace-only name returns silently without calling the service.
        if (trimmed.Length == 0) return;
        try
        {
            var id = await _service.SaveTypeAsync(trimmed, null, 0, 0, ct).ConfigureAwait(false);
            _dispatch(() =>
            {
                // The new type is added as top-level (ParentId 0) and, in the same dispatched
                // action, selected.
                AllTypes = [.. AllTypes, new WatchType(id, trimmed, ParentId: 0)];
                // Copies the current selection before adding the id, so existing choices are kept
                // and a new set instance is assigned.
                SelectedTypeIds = new HashSet<int>(SelectedTypeIds) { id };
            });
        }
        catch (Exception ex)
        {
            _dispatch(() => ErrorMessage = Localized(ex));
        }
    }

    /// <summary>新建关联分类并返回其 id（供添加条目时引用）。</summary>
    public async Task<int?> AddCategoryAsync(string name, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        if (trimmed.Length == 0) return null;
        try
        {
            var id = await _service.SaveRelatedCategoryAsync(trimmed, null, ct).ConfigureAwait(false);
            // The id is returned while the list update is only posted, so a caller may hold the id
            // before Categories contains it; CategoryName falls back to the generic label until
            // then.
            _dispatch(() => Categories = [.. Categories, new WatchRelatedCategory(id, trimmed)]);
            return id;
        }
        catch (Exception ex)
        {
            _dispatch(() => ErrorMessage = Localized(ex));
            return null;
        }
    }

    /// <summary>向关联条目列表末尾添加一个条目。</summary>
    public void AddPerson(int categoryId, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        if (trimmed.Length == 0) return;
        // No duplicate check is made, and categoryId is not checked against Categories.
        People = [.. People, new WatchEditPersonEntry(categoryId, trimmed)];
    }

    /// <summary>校验 → 组装编辑 → 原子提交。</summary>
    public async Task SaveAsync(Action onSaved, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(onSaved);
        // The checks run in order (title, types, description) and only the first failure is shown;
        // nothing is sent if any check fails.
        _dispatch(() => ValidationMessage = null);
        var title = Title.Trim();
        var desc = Description.Trim();
        if (title.Length == 0) { _dispatch(() => ValidationMessage = Localization.L.T("名称不能为空")); return; }
        if (SelectedTypeIds.Count == 0) { _dispatch(() => ValidationMessage = Localization.L.T("请至少选择一个类型")); return; }
        if (desc.Length == 0) { _dispatch(() => ValidationMessage = Localization.L.T("简介不能为空")); return; }
        // IsSaving is raised only after validation passes, so a failed check never shows the
        // saving state.
        _dispatch(() => IsSaving = true);
        // 评分文本 → 数值（空/非数字忽略）
        var ratings = new List<(int PlatformId, double Rating)>();
        foreach (var (k, v) in Ratings)
        {
            // Parsing uses the invariant culture: "7.5" gives 7.5, while "7,5", "abc" and blank
            // entries are dropped instead of failing the save.
            if (double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) ratings.Add((k, d));
        }
        // Blank optional fields become null, which the submission treats as "leave unchanged";
        // title and description are trimmed but required.
        var extra = new WatchExtraInfo(NilIfEmpty(Version), NilIfEmpty(Timbre), NilIfEmpty(Track), NilIfEmpty(Scene));
        var edit = new WatchDetailEdit
        {
            MultimediaId = MultimediaId,
            Title = title,
            Description = desc,
            Country = NilIfEmpty(Country),
            Language = NilIfEmpty(Language),
            ReleaseDate = NilIfEmpty(ReleaseDate),
            // 直传 PickCode（ThumbUrl 仅作展示）。
            Cover = CoverPickCode,
            TypeIds = SelectedTypeIds.ToArray(),
            RelatedPeople = People.Select(p => (p.CategoryId, p.Name)).ToArray(),
            Ratings = ratings,
            Extra = extra
        };
        try
        {
            await _service.EditDetailAsync(edit, ct).ConfigureAwait(false);
            // onSaved runs only after the edit call succeeds, and it runs through the dispatcher.
            _dispatch(onSaved);
        }
        catch (Exception ex)
        {
            _dispatch(() => ErrorMessage = Localized(ex));
        }
        finally
        {
            // Runs after both success and failure, so the saving state is always cleared; a
            // cancelled token surfaces as an ErrorMessage through the catch above.
            _dispatch(() => IsSaving = false);
        }
    }

    /// <summary>执行操作，失败时返回 null。</summary>
    private static async Task<T?> TryAsync<T>(Func<Task<T>> op) where T : class
    {
        try
        {
            // Exceptions thrown synchronously by op(), as well as asynchronous failures and
            // cancellation, all yield null.
            return await op().ConfigureAwait(false);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>"" 或纯空白 → null（提交时表示不改）。</summary>
    private static string? NilIfEmpty(string s)
    {
        var t = s.Trim();
        return t.Length == 0 ? null : t;
    }

    /// <summary>与 Swift 一致的 double 文本（整数补 .0）。</summary>
    private static string FormatSwiftDouble(double value)
    {
        // Swift 的 String(Double) 对整数输出 "8.0"（与 .NET 的 "8" 不同），故往返格式并补末尾 ".0"。
        var s = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // "R" gives round-trip text; when there is no '.', ".0" is appended, so 8 gives "8" and
        // then "8.0", while 7.25 stays "7.25".
        return s.Contains('.', StringComparison.Ordinal) ? s : s + ".0";
    }

    /// <summary>异常 → 本地化文案（ApiException 取其本地化消息，否则用异常消息）。</summary>
    private static string Localized(Exception ex) => (ex as ApiException)?.LocalizedMessage ?? ex.Message;
}
