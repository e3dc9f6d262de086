/*
 * Keeps at most one audio player model and moves it between full view, mini window and closed.
 * Open, OpenAt and OpenShare each dispose any previous model, build a new one through the injected
 * factory, hide the mini window and start playback. Minimize hands the model to the mini window
 * together with Restore and Close as callbacks. Model and Minimized are observable properties
 * shared by all these paths.
 */
using Zalbelor.Net.Files;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Video;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Player;

/// <summary>音乐播放器编排器：持有当前播放器模型与最小化状态，负责打开、最小化、恢复与关闭。
/// <para>只持有 <see cref="IMiniPlayerWindow"/> 接口，小窗的具体窗口实现由外部提供。</para>
/// <para>重复点击防护：已有实例时 0.5 秒内再开被忽略。</para></summary>
public sealed partial class AudioPlayerCoordinator : ObservableObject
{
    [ObservableProperty] private AudioPlayerViewModel? _model;
    [ObservableProperty] private bool _minimized;

    private readonly IMiniPlayerWindow _miniWindow;
    private readonly Action _showMainWindow;
    /// <summary>
    /// Injectable clock for the repeat-open check; without one, UTC now is used.
    /// </summary>
    private readonly Func<DateTime> _now;
    private readonly Func<IReadOnlyList<FileItem>, int, string?, AudioPlayerViewModel> _modelFactory;

    /// <summary>上一次打开的时刻。</summary>
    private DateTime? _lastOpenAt;

    public AudioPlayerCoordinator(
        Func<IReadOnlyList<FileItem>, int, string?, AudioPlayerViewModel> modelFactory,
        IMiniPlayerWindow miniWindow,
        Action showMainWindow,
        Func<DateTime>? now = null)
    {
        ArgumentNullException.ThrowIfNull(modelFactory);
        ArgumentNullException.ThrowIfNull(miniWindow);
        ArgumentNullException.ThrowIfNull(showMainWindow);
        _modelFactory = modelFactory;
        _miniWindow = miniWindow;
        _showMainWindow = showMainWindow;
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>重复点击判定：已有实例且距上次打开不足 0.5 秒时返回 true；否则记录本次打开时刻。</summary>
    private bool IsDoubleClickReopen()
    {
        // The guard needs an existing model, so the first open and any open after Close always go
        // ahead. Example: an open accepted at 10.0s makes an open at 10.3s be ignored.
        if (Model is not null
            && _lastOpenAt is { } last
            && (_now() - last).TotalSeconds < 0.5)
            return true;
        // Only accepted opens update the timestamp, so the 0.5s window runs from the last open
        // that went ahead.
        _lastOpenAt = _now();
        return false;
    }

    /// <summary>打开音频文件：以 <paramref name="item"/> 为起点、整段即播放列表（找不到时从第一项开始）。</summary>
    public void Open(FileItem item, IReadOnlyList<FileItem> playlist)
    {
        var start = IndexOfId(playlist, item.Id);
        // If the item is not in the playlist, playback starts from index 0.
        OpenAt(playlist, start ?? 0);
    }

    /// <summary>打开播放列表指定下标的音频：<paramref name="startIndex"/> 越界时从第一项开始；
    /// <paramref name="discSource"/> 非空时经 <see cref="AudioPlayerViewModel.PrepareDisc"/> 预先设置；
    /// 空列表只建立模型而不播放。</summary>
    public void OpenAt(IReadOnlyList<FileItem> playlist, int startIndex, string? shareId = null, VideoPlayInfo? discSource = null)
    {
        ArgumentNullException.ThrowIfNull(playlist);
        if (IsDoubleClickReopen()) return;
        // The old model is disposed before the new one is built, so two models never play at once.
        Model?.Dispose();
        // Out-of-range values fall back to 0: startIndex 5 with 3 items gives 0, and so does -1.
        var start = startIndex >= 0 && startIndex < playlist.Count ? startIndex : 0;
        var vm = _modelFactory(playlist, start, shareId);
        // The disc source is applied before the model is published and before OpenCurrent runs.
        if (discSource is not null) vm.PrepareDisc(discSource);
        Model = vm;
        Minimized = false;
        _miniWindow.Hide();
        if (playlist.Count > 0)
            vm.OpenCurrent();
    }

    /// <summary>打开分享中的音频：去掉文件夹项后整段即播放列表。</summary>
    public void OpenShare(ShareDetailFile file, string shareId, IReadOnlyList<ShareDetailFile> playlist)
    {
        if (IsDoubleClickReopen()) return;
        Model?.Dispose();
        // Folders are dropped first, so the start index refers to the filtered list.
        var items = playlist.Where(f => !f.IsFolder).Select(ToAudioFileItem).ToList();
        var start = IndexOfId(items, file.Id) ?? 0;
        var vm = _modelFactory(items, start, shareId);
        Model = vm;
        Minimized = false;
        _miniWindow.Hide();
        vm.OpenCurrent();
    }

    /// <summary>最小化：显示小窗，播放继续。</summary>
    public void Minimize()
    {
        var vm = Model;
        if (vm is null) return;
        Minimized = true;
        // Restore and Close are passed as callbacks, so the mini window can trigger them itself.
        _miniWindow.Show(vm, Restore, Close);
    }

    /// <summary>从最小化态恢复：隐藏小窗并显示主窗口。</summary>
    public void Restore()
    {
        Minimized = false;
        _miniWindow.Hide();
        _showMainWindow();
    }

    /// <summary>关闭播放器：关闭小窗并释放当前模型；无实例时静默完成。</summary>
    public void Close()
    {
        // The mini window is closed before the model it shows is disposed.
        _miniWindow.Close();
        Model?.Dispose();
        Model = null;
        Minimized = false;
    }

    private static int? IndexOfId(IReadOnlyList<FileItem> items, string id)
    {
        // Linear scan with ordinal string equality; if Ids repeat, the first match wins.
        for (var i = 0; i < items.Count; i++)
            if (items[i].Id == id) return i;
        return null;
    }

    /// <summary>
    /// Share entries carry no parent or star state, so ParentId is set to empty and IsStarred to
    /// false.
    /// </summary>
    internal static FileItem ToAudioFileItem(ShareDetailFile file) => new()
    {
        Id = file.Fid,
        ParentId = "",
        Name = file.Name,
        IsFolder = false,
        Size = file.Size,
        ModifiedTime = file.ModTime,
        Ext = file.Ext,
        Sha1 = file.Sha1,
        PickCode = file.PickCode,
        IsStarred = false,
        ThumbUrl = file.ThumbUrl,
        PlayDuration = file.PlayLong,
    };
}
