/*
 * View model for file labels: it loads the list from FileService and exposes it sorted by time or
 * name. Create, edit and delete each call the service and then reload the whole list through
 * LoadAsync. Because awaits use ConfigureAwait(false) and may resume off the UI thread, every
 * property write goes through _dispatch. Failures all end in Handle, which ignores cancellation,
 * runs the session-expired callback, or sets ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Support;

namespace Talrovik.Desktop.Features.Files;

/// <summary>标签列表的数据视图模型。</summary>
public sealed partial class TagsViewModel : ObservableObject
{
    private readonly FileService _fileService;
    private readonly Action<Action> _dispatch;
    private readonly Action _onSessionExpired;

    public TagsViewModel(FileService fileService, Action<Action>? dispatch = null,
        Action? onSessionExpired = null)
    {
        ArgumentNullException.ThrowIfNull(fileService);
        _fileService = fileService;
        // By default actions are posted to Avalonia's UI thread; a caller can pass another
        // delegate, for example one that runs the action at once.
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _onSessionExpired = onSessionExpired ?? (() => { });
    }

    /// <summary>
    /// Changing Labels or SortMode also raises a change for SortedLabels, which builds a new list
    /// on every read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SortedLabels))]
    private IReadOnlyList<FileLabel> _labels = Array.Empty<FileLabel>();
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SortedLabels))]
    private TagSortMode _sortMode;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    public enum TagSortMode { Time, Name }

    /// <summary>按当前排序方式返回标签列表。</summary>
    public IReadOnlyList<FileLabel> SortedLabels => SortMode switch
    {
        TagSortMode.Time => Labels.OrderByDescending(l => l, Comparer<FileLabel>.Create(
            (a, b) => a.CreateTime.CompareTo(b.CreateTime))).ToList(),
        TagSortMode.Name => Labels.OrderBy(l => l, Comparer<FileLabel>.Create(
            (a, b) => NaturalStringComparer.Default.Compare(a.Name, b.Name))).ToList(),
        _ => Labels,
    };

    public async Task LoadAsync(CancellationToken ct = default)
    {
        _dispatch(() => IsLoading = true);
        try
        {
            var labels = await _fileService.LabelListAsync(force: true, ct).ConfigureAwait(false);
            _dispatch(() => Labels = labels);
        }
        catch (Exception ex) { Handle(ex); }
        finally { _dispatch(() => IsLoading = false); }
    }

    public async Task CreateAsync(string name, string color, CancellationToken ct = default)
    {
        try
        {
            var id = await _fileService.CreateLabelAsync(name, ct).ConfigureAwait(false);
            // The colour is set by a second edit only when it is non-empty and not white;
            // "#ffffff" also matches, since the comparison ignores case.
            if (!string.IsNullOrEmpty(color) && !string.Equals(color, "#FFFFFF", StringComparison.OrdinalIgnoreCase))
            {
                // A failed colour edit is swallowed, so the label still exists and the list is
                // still reloaded.
                try { await _fileService.EditLabelAsync(id, null, color, ct).ConfigureAwait(false); } catch { }
            }
            // LoadAsync catches its own errors, so a failed reload never reaches this method's
            // catch.
            await LoadAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) { Handle(ex); }
    }

    public async Task EditAsync(string id, string? name, string? color, CancellationToken ct = default)
    {
        try
        {
            await _fileService.EditLabelAsync(id, name, color, ct).ConfigureAwait(false);
            await LoadAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) { Handle(ex); }
    }

    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        try
        {
            // The service takes a collection of ids, so the single id is wrapped in an array.
            await _fileService.DeleteLabelsAsync(new[] { id }, ct).ConfigureAwait(false);
            await LoadAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) { Handle(ex); }
    }

    private void Handle(Exception ex)
    {
        if (ex is ApiException a)
        {
            // Cancellation is dropped silently and leaves ErrorMessage unchanged.
            if (a.IsCancelled) return;
            // An expired session runs the callback through the dispatcher and does not set an
            // error message.
            if (a.IsSessionExpired) { _dispatch(_onSessionExpired); return; }
        }
        // An ApiException's localized message is preferred; the raw Message is used when that is
        // null or the exception is of another type.
        _dispatch(() => ErrorMessage = (ex as ApiException)?.LocalizedMessage ?? ex.Message);
    }
}
