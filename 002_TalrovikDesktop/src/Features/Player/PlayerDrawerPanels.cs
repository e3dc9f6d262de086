using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Zalbelor.Net.Files;
using Zalbelor.Net.Video;

namespace Talrovik.Desktop.Features.Player;

/// <summary>视频播放列表抽屉：同目录视频，显示已看进度，点选切集。</summary>
public sealed class PlaylistPanel : UserControl
{
    private readonly StackPanel _rows = new() { Spacing = 2 };
    private VideoPlayerViewModel? _vm;

    public Action? Dismissed { get; set; }

    public PlaylistPanel()
    {
        var header = new DockPanel { Margin = new Thickness(16, 12) };
        header.Children.Add(AudioPlayerView.Dock(AudioPlayerView.Btn("×", () => Dismissed?.Invoke()), Dock.Right));
        header.Children.Add(AudioPlayerView.Text(L.T("播放列表"), 15, 1));
        var body = new DockPanel();
        body.Children.Add(AudioPlayerView.Dock(header, Dock.Top));
        body.Children.Add(new ScrollViewer { Content = _rows, Margin = new Thickness(8, 0) });
        Content = body;
        DataContextChanged += (_, _) =>
        {
            if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
            _vm = DataContext as VideoPlayerViewModel;
            if (_vm != null) _vm.PropertyChanged += OnVmChanged;
            Rebuild();
        };
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(VideoPlayerViewModel.Playlist) or nameof(VideoPlayerViewModel.PlaylistIndex)) Rebuild();
    }

    private void Rebuild()
    {
        _rows.Children.Clear();
        if (_vm is not { } vm) return;
        for (int i = 0; i < vm.Playlist.Count; i++)
        {
            var item = vm.Playlist[i];
            int index = i;
            bool current = i == vm.PlaylistIndex;
            var name = AudioPlayerView.Text(item.Name, 13, current ? 1 : 0.8);
            if (current) name.Foreground = PlayerColors.Brand;
            var progress = AudioPlayerView.Text(ProgressText(item), 11, 0.5);
            var row = PlayerPanelKit.Plain(new StackPanel { Margin = new Thickness(8, 6), Children = { name, progress } }, () => vm.PlayItem(index));
            _rows.Children.Add(row);
        }
    }

    private static string ProgressText(MediaListItem item) =>
        item.IsPlayedEnd ? L.T("已看完")
        : item.CurrentPlayTime > 0 ? L.F("看到 {0}", AudioPlayerView.Clock(item.CurrentPlayTime))
        : item.PlayDuration > 0 ? AudioPlayerView.Clock(item.PlayDuration) : "";
}

/// <summary>正在播放文件的“更多”抽屉：星标、置顶、加密、删除、移动、复制、分享、标签、备注、下载、打开所在目录。</summary>
public sealed class PlayerMorePanel : UserControl
{
    public Action? Dismissed { get; set; }
    public Action? CloseWindowRequested { get; set; }
    public Action<FileItem>? FileDeleted { get; set; }
    public Action<FileItem>? MoveRequested { get; set; }
    public Action<FileItem>? CopyRequested { get; set; }
    public Action<FileItem>? ShareRequested { get; set; }
    public Action? DetailShareRequested { get; set; }
    public Action<FileItem>? TagRequested { get; set; }
    public Action<FileItem>? RemarkRequested { get; set; }
    public Action<FileItem>? DownloadRequested { get; set; }
    public Action<string>? NavigateToFolderRequested { get; set; }

    public PlayerMorePanel()
    {
        DataContextChanged += (_, _) => Build();
        // The host sets DataContext before the action callbacks, so the rows are built again once shown.
        AttachedToVisualTree += (_, _) => Build();
    }

    private void Build()
    {
        if (DataContext is not VideoPlayerViewModel vm) { Content = null; return; }
        var rows = new StackPanel { Spacing = 2, Margin = new Thickness(8, 0) };
        void Add(string text, Action action) =>
            rows.Children.Add(PlayerPanelKit.Plain(AudioPlayerView.Text(text, 13, 0.9), () => { action(); }));
        void ForItem(string text, Action<FileItem>? handler)
        {
            if (handler != null) Add(text, () => { if (vm.CurrentItem is { } item) handler(item); });
        }
        Add(vm.IsStarred ? L.T("取消星标") : L.T("星标"), vm.ToggleStar);
        Add(L.T("置顶/取消置顶"), vm.ToggleTop);
        Add(L.T("加密隐藏"), () => vm.SetHiddenCurrent(true));
        ForItem(L.T("移动到"), MoveRequested);
        ForItem(L.T("复制到"), CopyRequested);
        ForItem(L.T("分享"), ShareRequested);
        if (vm.DetailShare != null && DetailShareRequested != null) Add(L.T("分享给老乡"), DetailShareRequested);
        ForItem(L.T("标签"), TagRequested);
        ForItem(L.T("备注"), RemarkRequested);
        ForItem(L.T("下载"), DownloadRequested);
        if (NavigateToFolderRequested != null)
            Add(L.T("打开所在目录"), () => { if (vm.CurrentItem?.ParentId is { Length: > 0 } p) NavigateToFolderRequested(p); });
        Add(L.T("删除"), () => _ = DeleteAsync(vm));
        var header = new DockPanel { Margin = new Thickness(16, 12) };
        header.Children.Add(AudioPlayerView.Dock(AudioPlayerView.Btn("×", () => Dismissed?.Invoke()), Dock.Right));
        header.Children.Add(AudioPlayerView.Text(L.T("更多"), 15, 1));
        var body = new DockPanel();
        body.Children.Add(AudioPlayerView.Dock(header, Dock.Top));
        body.Children.Add(new ScrollViewer { Content = rows });
        Content = body;
    }

    private bool _deleteConfirmed;

    /// <summary>需确认的删除：先提示，再点一次才真正删除。</summary>
    private async Task DeleteAsync(VideoPlayerViewModel vm)
    {
        var item = vm.CurrentItem;
        var outcome = await vm.DeleteCurrentAsync(force: _deleteConfirmed);
        if (outcome is VideoPlayerViewModel.DeleteOutcome.NeedsConfirm confirm)
        {
            _deleteConfirmed = true;
            vm.ShowToast(confirm.Message + L.T("（再点一次删除）"));
            return;
        }
        if (outcome is not VideoPlayerViewModel.DeleteOutcome.Success) return;
        if (item != null) FileDeleted?.Invoke(item);
        CloseWindowRequested?.Invoke();
    }
}
