using Zalbelor.Net.Files;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Video;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Player;

// The single owner of video playback state. Every file view's play action goes
// through Open(), so the window, its view model, and the playback controls exist
// exactly once and are shared by all list/detail/preview entry points.
public sealed partial class VideoPlayerCoordinator : ObservableObject
{
    private readonly Func<PlayMode, VideoPlayerViewModel> _modelFactory;
    private readonly IVideoPlayerHost _host;
    private readonly Func<PlayMode> _initialPlayMode;
    private readonly Func<DateTime> _now;
    [ObservableProperty] private VideoPlayerViewModel? _model;
    // Clicking a video from any view opens one player; a second click within
    // this window is a double-tap on the same row (list, detail, or preview),
    // which must not restart playback. The guard lives here so every platform
    // host benefits, not just the one that raised the gesture.
    private DateTime? _lastOpenAt;
    // Whether the host window was presented, so Close only closes what was shown.
    private bool _windowPresented;

    public VideoPlayerCoordinator(
        Func<PlayMode, VideoPlayerViewModel> modelFactory,
        IVideoPlayerHost host,
        // Kept as a delegate because ViewModel creation is intentionally lazy and
        // new sessions must read the current persisted play mode.
        Func<PlayMode>? initialPlayMode = null,
        Func<DateTime>? now = null)
    {
        _modelFactory = modelFactory
            ?? throw new ArgumentNullException(nameof(modelFactory));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // Defaults are sequential list play and UTC time; the clock is injectable for the
        // double-click window.
        _initialPlayMode = initialPlayMode ?? (() => PlayMode.ListSequential);
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Suppresses only while a player is open, and the timestamp moves only on a real open: with an
    /// open at 0 s, a click at 0.3 s is dropped but one at 0.6 s reopens.
    /// </summary>
    private bool IsDoubleClickReopen()
    {
        if (Model is not null
            && _lastOpenAt is { } last
            && (_now() - last).TotalSeconds < 0.5)
            return true;
        _lastOpenAt = _now();
        return false;
    }

    // listSort opens continuous playback from any sorted file-list view (browse,
    // search, video library). When provided, the view model builds a complete,
    // paged playlist of the matching videos instead of a listing-order snapshot;
    // null keeps the live context the item came from (detail/resolve pages).
    public void Open(FileItem item,
        IReadOnlyList<MediaListItem>? playlist = null,
        Func<Task<IReadOnlyList<MediaListItem>>>? playlistProvider = null,
        FileSort? listSort = null,
        DetailShareContext? detailShare = null)
    {
        // Disc images are routed before the guard because OpenDisc runs it itself, so the
        // double-click check runs once per click.
        if (PathExtensionLower(item.Name) == "iso")
        {
            OpenDisc(item, listSort);
            return;
        }
        if (IsDoubleClickReopen())
            return;
        Close();
        var m = _modelFactory(_initialPlayMode());
        m.DetailShare = detailShare;
        // Assigned before presenting so the EntryDenied closure can compare against the current
        // model.
        Model = m;
        // Present the window before starting playback.
        PresentWindow(m, item.Name);
        m.Open(item, playlist, playlistProvider, listSort);
    }

    // Disc-image entry point: goes through the same window/session rules as Open.
    public void OpenDisc(FileItem item, FileSort? listSort = null)
    {
        if (IsDoubleClickReopen())
            return;
        Close();
        var m = _modelFactory(_initialPlayMode());
        Model = m;
        PresentWindow(m, item.Name);
        m.OpenDisc(item, listSort);
    }

    // Share-detail entry point: plays the shared file directly.
    public void OpenShare(ShareDetailFile file, string shareId)
    {
        if (IsDoubleClickReopen())
            return;
        Close();
        var m = _modelFactory(_initialPlayMode());
        Model = m;
        PresentWindow(m, file.Name);
        m.OpenShareDirect(file, shareId);
    }

    private void PresentWindow(VideoPlayerViewModel model, string title)
    {
        // One closure per session. A denied entry closes this model and asks the
        // host to guide the viewer to membership; capturing the model keeps the
        // guard airtight if a new video opened in the meantime.
        model.EntryDenied = tip =>
        {
            // A replaced session's denial is ignored.
            if (Model != model)
                return;
            Close();
            _host.ShowMembershipGuide(tip);
        };
        _host.PresentWindow(model, title);
        _windowPresented = true;
    }

    // The coordinator is the single shared site the player windows delegate to,
    // so the playback lifecycle lives here once.
    public void Close()
    {
        // State is cleared before the model and window are closed, so a nested Close reached from
        // either call finds nothing left to close.
        var model = Model;
        var wasPresented = _windowPresented;
        _windowPresented = false;
        Model = null;
        model?.Close();
        if (wasPresented)
            _host.CloseWindow();
    }

    private static string PathExtensionLower(string name)
    {
        var index = name.LastIndexOf('.');
        // "clip.MKV" gives "mkv"; no dot or a trailing dot gives "".
        return index < 0 || index == name.Length - 1 ? "" : name[(index + 1)..].ToLowerInvariant();
    }
}
