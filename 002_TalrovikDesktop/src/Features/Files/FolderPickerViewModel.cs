/*
 * Holds the state of a cloud folder picker over a FileService. Opening a folder lists one page of
 * it and keeps only subfolders outside the hidden set. CurrentId, Path and Folders are then
 * replaced together. Each load takes an epoch number, so a result that arrives after a newer load
 * has started is dropped, and only the newest load sets the error or clears the loading flag. The
 * sort order is read from per-user preferences at construction and saved whenever it changes,
 * which also reloads the current folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 选择网盘目录（移动/复制/解压/上传目标）：逐级浏览文件夹、新建文件夹，排序偏好按用户记住。
/// </summary>
public sealed partial class FolderPickerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Only the first page of this size is requested, so later entries of a very large folder are
    /// not listed.
    /// </summary>
    private const int PageLimit = 1000;
    private readonly FileService _fileService;
    /// <summary>
    /// Excluded ids: they cannot be opened, are filtered from the listing and make CanPick false.
    /// </summary>
    private readonly HashSet<string> _hiddenCidForUi;
    private readonly Action<string>? _onReveal;
    private readonly Action? _onWake;
    private readonly FolderPickerPreferences? _preferences;
    private readonly long? _userId;
    /// <summary>
    /// Raised by every OpenAsync call and compared after the await to tell whether that load is
    /// still the newest.
    /// </summary>
    private int _loadEpoch;
    private readonly CancellationTokenSource _life = new();

    [ObservableProperty] private string _currentId = "0";
    [ObservableProperty] private IReadOnlyList<PathNode> _path = [new PathNode("0", "根目录")];
    [ObservableProperty] private IReadOnlyList<FileItem> _folders = [];
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private FileSort _sort = new(FileSort.Field.UpdateTime, false);

    /// <param name="hiddenCidForUi">Folders that cannot be the target (e.g. the ones being moved); they are not listed.</param>
    /// <param name="onReveal">Called with a folder id the user asks to show in the file list.</param>
    /// <param name="onWake">Called when the picker becomes active again.</param>
    public FolderPickerViewModel(FileService fileService, HashSet<string> hiddenCidForUi, Action<string>? onReveal = null, Action? onWake = null,
        FolderPickerPreferences? preferences = null, long? userId = null)
    {
        _fileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
        _hiddenCidForUi = hiddenCidForUi ?? new HashSet<string>(StringComparer.Ordinal);
        _onReveal = onReveal;
        _onWake = onWake;
        _preferences = preferences;
        _userId = userId;
        // A saved field name that does not parse leaves the default sort, UpdateTime with
        // ascending false.
        if (preferences?.Load(userId) is { } saved && Enum.TryParse<FileSort.Field>(saved.SortField, out var field))
            _sort = new FileSort(field, saved.Ascending);
    }

    /// <summary>
    /// Name of the last path node, or empty when the path is empty.
    /// </summary>
    public string CurrentName => Path.Count > 0 ? Path[^1].Name : "";

    /// <summary>The folder shown can be picked unless it is one of the excluded folders.</summary>
    public bool CanPick => !_hiddenCidForUi.Contains(CurrentId);

    public Task StartAsync(CancellationToken ct = default) => OpenAsync(CurrentId, ct);

    public void Reveal(string folderId) => _onReveal?.Invoke(folderId);

    public void Wake() => _onWake?.Invoke();

    /// <summary>Cancels the loads still pending.</summary>
    public void Dispose() => _life.Cancel();

    public async Task OpenAsync(string folderId, CancellationToken ct = default)
    {
        // An excluded folder is ignored without a load or an error.
        if (_hiddenCidForUi.Contains(folderId)) return;
        // For example, opening A takes epoch 1 and then opening B takes 2; when A's listing
        // returns, 1 != 2, so A's result is dropped and its finally leaves IsLoading on for B.
        int epoch = Interlocked.Increment(ref _loadEpoch);
        IsLoading = true;
        // The load is cancelled either by the caller's token or by Dispose.
        using var life = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
        try
        {
            // ConfigureAwait(true) resumes on the captured context before the properties below are
            // set.
            var page = await _fileService.ListAsync(folderId, 0, PageLimit, Sort, ct: life.Token).ConfigureAwait(true);
            if (epoch != _loadEpoch) return;
            CurrentId = folderId;
            // Root is put first and any root node in the returned path is dropped, so root appears
            // exactly once.
            Path = [new PathNode("0", "根目录"), .. page.Path.Where(node => node.Id != "0")];
            Folders = page.Items.Where(item => item.IsFolder && !_hiddenCidForUi.Contains(item.Id)).ToList();
            ErrorMessage = null;
            // These are computed from CurrentId and Path, so their change is raised by hand.
            OnPropertyChanged(nameof(CurrentName));
            OnPropertyChanged(nameof(CanPick));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here, and only the newest load reports an error.
            if (epoch == _loadEpoch) ErrorMessage = ApiClient.UserFacingMessage(ex);
        }
        finally
        {
            if (epoch == _loadEpoch) IsLoading = false;
        }
    }

    public Task UpAsync(CancellationToken ct = default) =>
        Path.Count > 1 ? OpenAsync(Path[^2].Id, ct) : Task.CompletedTask;

    public Task SetSortAsync(FileSort sort, CancellationToken ct = default)
    {
        Sort = sort;
        // Only the sort field and direction are stored; the other three values are saved as null.
        _preferences?.Save(new FolderPickerPreferences.Value(sort.SortField.ToString(), sort.Ascending, null, null, null), _userId);
        return OpenAsync(CurrentId, ct);
    }

    /// <summary>Creates a folder in the one shown and opens it; an empty name is refused.</summary>
    public async Task<string?> CreateFolderAsync(string name, CancellationToken ct = default)
    {
        // A null name counts as empty, and a name made only of spaces is refused.
        string trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
        {
            ErrorMessage = "请输入文件夹名称";
            return null;
        }
        try
        {
            string id = await _fileService.CreateFolderReturningIdAsync(CurrentId, trimmed, ct).ConfigureAwait(true);
            // OpenAsync reports its own load errors, so the new id is returned even if listing the
            // new folder fails.
            await OpenAsync(id, ct).ConfigureAwait(true);
            return id;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ErrorMessage = ApiClient.UserFacingMessage(ex);
            return null;
        }
    }
}
