using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Recycle;

namespace Talrovik.Desktop.Features.RecycleBin;

/// <summary>回收站页：分页列出、按名称筛选与排序、还原、彻底删除、清空。</summary>
public sealed partial class RecycleBinViewModel : ObservableObject
{
    public const int PageSize = 100;

    private readonly RecycleBinService _service;
    private readonly IMessenger? _messenger;
    private readonly Action<Action> _dispatch;
    private List<RecycleBinItem> _loaded = [];

    [ObservableProperty] private IReadOnlyList<RecycleBinItem> _items = [];
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int? _retentionDays;
    [ObservableProperty] private bool _hasPassword;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _toast;
    [ObservableProperty] private HashSet<string> _selection = new(StringComparer.Ordinal);
    [ObservableProperty] private RecycleBinViewMode _viewMode = RecycleBinViewMode.List;
    [ObservableProperty] private RecycleBinSortField _sortField = RecycleBinSortField.Time;
    [ObservableProperty] private bool _ascending;
    [ObservableProperty] private string _searchText = "";

    public RecycleBinViewModel(RecycleBinService service, IMessenger? messenger = null, Action<Action>? dispatch = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _messenger = messenger;
        _dispatch = dispatch ?? (a => { if (Dispatcher.UIThread.CheckAccess()) a(); else Dispatcher.UIThread.Post(a); });
    }

    public bool HasMore => _loaded.Count < TotalCount;

    partial void OnSortFieldChanged(RecycleBinSortField value) => ApplyView();
    partial void OnAscendingChanged(bool value) => ApplyView();
    partial void OnSearchTextChanged(string value) => ApplyView();

    /// <summary>Filters the loaded rows by name and sorts them; newest deletions first by default.</summary>
    private void ApplyView()
    {
        IEnumerable<RecycleBinItem> rows = _loaded;
        if (SearchText.Trim() is { Length: > 0 } key)
            rows = rows.Where(r => r.FileName.Contains(key, StringComparison.OrdinalIgnoreCase));
        rows = SortField switch
        {
            RecycleBinSortField.Name => Ascending ? rows.OrderBy(r => r.FileName, StringComparer.CurrentCulture) : rows.OrderByDescending(r => r.FileName, StringComparer.CurrentCulture),
            RecycleBinSortField.Size => Ascending ? rows.OrderBy(r => r.Size) : rows.OrderByDescending(r => r.Size),
            _ => Ascending ? rows.OrderBy(r => r.DeletedTime) : rows.OrderByDescending(r => r.DeletedTime),
        };
        Items = rows.ToList();
    }

    private void Fail(Exception ex) => _dispatch(() => ErrorMessage = ApiClient.UserFacingMessage(ex));

    public async Task ReloadAsync(CancellationToken ct = default)
    {
        _dispatch(() => IsLoading = true);
        try
        {
            var page = await _service.ListAsync(0, PageSize, ct).ConfigureAwait(false);
            int? days = null;
            try { days = await _service.RetentionDaysAsync(ct).ConfigureAwait(false); }
            catch (ApiException) { }
            _dispatch(() =>
            {
                _loaded = page.Items.ToList();
                TotalCount = page.TotalCount;
                HasPassword = page.HasPassword;
                RetentionDays = days;
                ErrorMessage = null;
                Selection = Selection.Where(id => _loaded.Any(r => r.Id == id)).ToHashSet(StringComparer.Ordinal);
                ApplyView();
                OnPropertyChanged(nameof(HasMore));
            });
        }
        catch (Exception ex) { Fail(ex); }
        finally { _dispatch(() => IsLoading = false); }
    }

    public async Task LoadMoreAsync(CancellationToken ct = default)
    {
        if (!HasMore || IsLoading) return;
        try
        {
            var page = await _service.ListAsync(_loaded.Count, PageSize, ct).ConfigureAwait(false);
            _dispatch(() =>
            {
                _loaded = _loaded.Concat(page.Items.Where(r => _loaded.All(l => l.Id != r.Id))).ToList();
                TotalCount = page.TotalCount;
                ApplyView();
                OnPropertyChanged(nameof(HasMore));
            });
        }
        catch (Exception ex) { Fail(ex); }
    }

    public void ToggleSelect(string id)
    {
        var next = new HashSet<string>(Selection, StringComparer.Ordinal);
        if (!next.Remove(id)) next.Add(id);
        Selection = next;
    }

    /// <summary>Puts the items back where they were deleted from; the file lists of those folders refresh.</summary>
    public async Task RestoreAsync(IReadOnlyList<string> ids, CancellationToken ct = default)
    {
        var dirs = _loaded.Where(r => ids.Contains(r.Id)).Select(r => r.ParentId).Distinct().ToList();
        try
        {
            await _service.RevertAsync(ids, ct: ct).ConfigureAwait(false);
            _messenger?.Send(new RecycleBinRevertedMessage(dirs));
            _dispatch(() => Toast = $"已还原 {ids.Count} 项");
        }
        catch (Exception ex) { Fail(ex); }
        await ReloadAsync(ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(IReadOnlyList<string> ids, string password = "", CancellationToken ct = default)
    {
        try
        {
            await _service.DeletePermanentlyAsync(ids, password, ct: ct).ConfigureAwait(false);
            _dispatch(() => Toast = $"已彻底删除 {ids.Count} 项");
        }
        catch (Exception ex) { Fail(ex); }
        await ReloadAsync(ct).ConfigureAwait(false);
    }

    public async Task EmptyAsync(string password = "", CancellationToken ct = default)
    {
        try
        {
            await _service.CleanAllAsync(password, ct).ConfigureAwait(false);
            _dispatch(() => Toast = "回收站已清空");
        }
        catch (Exception ex) { Fail(ex); }
        await ReloadAsync(ct).ConfigureAwait(false);
    }
}
