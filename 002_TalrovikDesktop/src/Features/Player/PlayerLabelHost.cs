using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Adapts <see cref="VideoPlayerViewModel"/> (props / detail panel / right-click menu) to the shared
/// <see cref="ILabelDialogHost"/> label service the file browser uses. The overlay reaches back through a
/// weak reference (the player may close while a label operation is in flight). After any label mutation
/// the player refreshes its own file props so the props panel shows the new tags immediately.
/// </summary>
public sealed class PlayerLabelHost(Zalbelor.Net.Files.FileService fileService,
    VideoPlayerViewModel player, Action<Action>? dispatch = null) : ILabelDialogHost, System.ComponentModel.INotifyPropertyChanged
{
    private readonly FileService _fileService = fileService ?? throw new ArgumentNullException(nameof(fileService));
    private readonly WeakReference<VideoPlayerViewModel> _player =
        new(player ?? throw new ArgumentNullException(nameof(player)));
    private readonly Action<Action> _dispatch =
        dispatch ?? (action => action());

    /// <summary>Account-level label set, pushed by <see cref="LoadLabelsAsync"/>; raises
    /// <see cref="System.ComponentModel.INotifyPropertyChanged.PropertyChanged"/> so the overlay can
    /// repaint once the list lands (the props card is usually open before it replies).</summary>
    private IReadOnlyList<FileLabel> _allLabels = [];
    public IReadOnlyList<FileLabel> AllLabels
    {
        get => _allLabels;
        private set { _allLabels = value; PropertyChanged?.Invoke(this, new(nameof(AllLabels))); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public async Task LoadLabelsAsync()
    {
        IReadOnlyList<FileLabel> labels;
        try
        {
            labels = await _fileService.LabelListAsync(false).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // On failure the previous list stays and no notice is shown.
            return;
        }
        // Continuations run off the UI context (ConfigureAwait(false)), so the property change
        // goes through the dispatcher.
        _dispatch(() => AllLabels = labels);
    }

    public async Task AddLabelsAsync(IReadOnlyList<string> labelIds, IReadOnlyList<FileItem> targets)
    {
        ArgumentNullException.ThrowIfNull(labelIds);
        ArgumentNullException.ThrowIfNull(targets);
        // Nothing to do: no service call and no notice.
        if (labelIds.Count == 0 || targets.Count == 0) return;
        try
        {
            await _fileService.SetFileLabelsAsync(targets.Select(t => t.Id).ToList(), labelIds,
                FileLabelAction.Add).ConfigureAwait(false);
            Notify(L.F("已添加 {0} 个标签", labelIds.Count), refresh: true);
        }
        catch (Exception)
        {
            Notify(L.T("标签操作失败"), refresh: false);
        }
    }

    public async Task<bool> RemoveLabelAsync(string labelId, FileItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        try
        {
            await _fileService.SetFileLabelsAsync([item.Id], [labelId], FileLabelAction.Remove).ConfigureAwait(false);
            // A null toast means refresh only, with no message.
            Notify(null, refresh: true);
            return true;
        }
        catch (Exception)
        {
            Notify(L.T("移除标签失败"), refresh: false);
            return false;
        }
    }

    public async Task<string?> CreateLabelAndAssignAsync(string name, string color, IReadOnlyList<FileItem> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);
        string id;
        try { id = await _fileService.CreateLabelAsync(name).ConfigureAwait(false); }
        catch (Exception)
        {
            Notify(L.T("新建标签失败"), refresh: false);
            return null;
        }
        // Empty or white colour skips the edit call; an edit failure is swallowed so the label is
        // still assigned with its default colour.
        if (color.Length > 0 && !string.Equals(color, "#FFFFFF", StringComparison.OrdinalIgnoreCase))
        {
            try { await _fileService.EditLabelAsync(id, null, color).ConfigureAwait(false); }
            catch (Exception) { }
        }
        // Reload before assigning so AllLabels already holds the new label when the refresh lands;
        // a failed reload keeps the old list.
        await LoadLabelsAsync().ConfigureAwait(false);
        // This posts its own success or failure notice, and the id is returned even if assigning
        // failed.
        await AddLabelsAsync([id], targets).ConfigureAwait(false);
        return id;
    }

    public void ShowToast(string text, bool isError) => Notify(text, refresh: false);

    private void Notify(string? toast, bool refresh) => _dispatch(() =>
    {
        // Once the player has been collected, the toast and refresh are dropped silently.
        if (!_player.TryGetTarget(out var p)) return;
        if (!string.IsNullOrEmpty(toast)) p.ShowToast(toast);
        if (refresh) p.RefreshFileProps();
    });
}
