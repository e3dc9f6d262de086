/*
 * Opens and hosts the app's content windows (video player, audio player, photo viewer, file
 * preview and ebook reader), keeping one window field per kind. Each Open method builds engines,
 * services, a view model and a view, wraps the view in a Window with HostWindow, then swaps it
 * into its field (closing the window it replaces) and shows it with Present beside the host frame
 * owner. Audio playback goes through AudioPlayerCoordinator, which owns the audio view model,
 * while this class only tracks the audio window and closes it when the coordinator drops its
 * model. A logout message closes every field's window. View-model callbacks run through UiPost,
 * and player engines use PlayerUiPost, which also records exceptions in the crash log.
 */
using System.ComponentModel;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop.Features.Ebook;
using Talrovik.Desktop.Features.Player;
using Talrovik.Desktop.Features.Preview;
using Talrovik.Desktop.Features.Settings;
using Talrovik.Desktop.Platform;
using Talrovik.Desktop.Platform.Power;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Ebook;
using Zalbelor.Net.Contacts;
using Zalbelor.Net.Ebook.Reader;
using Zalbelor.Net.Files;
using Zalbelor.Net.Music;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Support;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Video;

namespace Talrovik.Desktop;

/// <summary>每类内容窗各占一个槽位；同类开新窗先关旧窗。
/// 也是外壳级窗口对象的宿主：建引擎 + VM + 视图并装配必要委托。</summary>
public sealed class WindowOrchestrator
{
    readonly AppServices _services;
    /// <summary>
    /// Optional. When present, video playback gets a PlaybackActivitySleepInhibitor bound to it,
    /// and each audio model reports whether it is playing. When null, video uses the plain system
    /// inhibitor and audio reports nothing.
    /// </summary>
    readonly AppLockManager? _appLock;
    /// <summary>
    /// Owns the audio view model, built through CreateAudioPlayerViewModel, together with a single
    /// mini-player window and the callback that brings the full audio window back.
    /// </summary>
    readonly AudioPlayerCoordinator _audioCoordinator;
    /// <summary>
    /// Each field holds the window currently open for its kind, or null. Code clears a field before
    /// closing its window, so Closed handlers and identity checks see the window as already gone.
    /// </summary>
    Window? _videoWindow;
    Window? _audioWindow;
    Window? _photoWindow;
    Window? _previewWindow;
    Window? _ebookWindow;

    /// <summary>
    /// Queues work on the Avalonia UI thread and returns at once. Exceptions from the work are not
    /// caught here.
    /// </summary>
    private static readonly Action<Action> UiPost = action => Dispatcher.UIThread.Post(action);
    /// <summary>
    /// Same queueing for player engines and the video view model, but an exception is written to
    /// the crash log and swallowed instead of leaving the dispatcher callback.
    /// </summary>
    private static readonly Action<Action> PlayerUiPost = action => Dispatcher.UIThread.Post(() =>
    {
        try { action(); }
        catch (Exception exception) { CrashLog.Record("播放器 UI 派发", exception); }
    });
    /// <summary>
    /// One static client shared by every preview window's content loader.
    /// </summary>
    private static readonly HttpClient PreviewHttp = new();
    /// <summary>Byte budget of each preview cache folder (images, downloaded books).</summary>
    private const long PreviewCacheBytes = 512L * 1024 * 1024;

    public WindowOrchestrator(AppServices services, AppLockManager? appLock = null)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _appLock = appLock;
        _audioCoordinator = new AudioPlayerCoordinator(
            CreateAudioPlayerViewModel,
            new MiniPlayerWindow(),
            RestoreAudioPlayerWindow);
        // When the coordinator drops its model, the audio window is closed. The field is cleared
        // first, so the window's own Closed handler only disposes its model and returns without
        // calling back into the coordinator.
        _audioCoordinator.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AudioPlayerCoordinator.Model) && _audioCoordinator.Model is null)
            {
                var closingWindow = _audioWindow;
                _audioWindow = null;
                closingWindow?.Close();
            }
        };
        // 外壳对象生命周期随账号会话，登出时由此集中回收。
        _services.Messenger.Register<WindowOrchestrator, UserDidLogoutMessage>(this, static (orchestrator, _) => orchestrator.CloseAllContentWindows());
    }

    /// <summary>
    /// Audio closes first through CloseAudioPlayer, which also closes the coordinator. The other
    /// kinds just have their fields emptied and their windows closed.
    /// </summary>
    private void CloseAllContentWindows()
    {
        CloseAudioPlayer();
        CloseSlot(ref _videoWindow);
        CloseSlot(ref _photoWindow);
        CloseSlot(ref _previewWindow);
        CloseSlot(ref _ebookWindow);
    }

    /// <summary>
    /// Reads and nulls the field before Close. A guard such as the video EntryDenied check, which
    /// compares the field with its own window, then already fails during the close.
    /// </summary>
    private static void CloseSlot(ref Window? slot)
    {
        var closing = slot;
        slot = null;
        closing?.Close();
    }

    /// <summary>
    /// Passed as delegates, so every request reads the current cookie header and user agent rather
    /// than values captured when the window opened.
    /// </summary>
    private string CookieHeader() => _services.ApiClient.RequestCookieHeader();

    private string UserAgent() => _services.ClientInfo.UserAgent;

    public Window OpenVideoPlayer(
        IReadOnlyList<FileItem> playlist,
        int index,
        string? shareId = null,
        FileSort? listSort = null,
        DetailShareContext? detailShare = null,
        IReadOnlyList<MediaListItem>? presetPlaylist = null,
        VideoPlayInfo? discSource = null)
    {
        ArgumentNullException.ThrowIfNull(playlist);
        // The title comes from the requested index, falling back to the localized default when the
        // index is out of range or the name is empty.
        var (vm, window) = PresentVideoPlayer(TitleOf(playlist, index, L.T("视频播放")));
        vm.DetailShare = detailShare;

        // ISO 是光盘映像：直接按光盘方式打开，不走普通播放列表。
        var openIndex = index is >= 0 && index < playlist.Count ? index : 0;
        if (playlist.Count > 0)
        {
            var item = playlist[openIndex];
            // Extension matching ignores case, so "Movie.ISO" takes the disc path. The audio
            // player is closed before the disc opens.
            if (PathExtensionLower(item.Name) == "iso")
            {
                CloseAudioPlayer();
                // Posted rather than called, so the open runs after PresentVideoPlayer has already
                // put the window on screen.
                UiPost(() => vm.OpenDisc(item, listSort, presetPlaylist, discSource));
                return window;
            }

            // Normal files open with the optional preset playlist and sort order, with no playlist
            // provider.
            UiPost(() => vm.Open(item, presetPlaylist,
                playlistProvider: null, listSort: listSort));
        }
        return window;
    }

    /// <summary>
    /// Returns the text after the last dot in lower case. "a.tar.GZ" gives "gz", while "noext" and
    /// "name." both give an empty string.
    /// </summary>
    private static string PathExtensionLower(string fileName)
    {
        var index = fileName.LastIndexOf('.');
        return index >= 0 && index != fileName.Length - 1
            ? fileName[(index + 1)..].ToLowerInvariant()
            : "";
    }

    public Window OpenShareVideoPlayer(ShareDetailFile file, string shareId)
    {
        ArgumentNullException.ThrowIfNull(file);
        // A share video needs a non-empty share id. The title falls back to the default when the
        // file has no name.
        ArgumentException.ThrowIfNullOrEmpty(shareId);
        var (vm, window) = PresentVideoPlayer(string.IsNullOrEmpty(file.Name) ? L.T("视频播放") : file.Name);
        UiPost(() => vm.OpenShareDirect(file, shareId));
        return window;
    }

    /// <summary>
    /// Builds every dependency of one video window, wires the view-model callbacks to this
    /// orchestrator, then takes over the video field and shows the window. It returns both so
    /// callers can start playback on the model.
    /// </summary>
    private (VideoPlayerViewModel Vm, Window Window) PresentVideoPlayer(string title)
    {
        var api = _services.ApiClient;
        // Two separate engines, each with its own FFCoreVideoView: the first plays the video, and
        // the second is passed as the thumbnail engine.
        var engine = NewVideoEngine();
        var thumb = NewVideoEngine();
        // HLS 下载器与环回主 .m3u8 代理。
        var downloader = new HttpMediaDownloader();
        // The HLS master-playlist proxy runs on a TCP loopback server. The HTTP downloader is
        // separate.
        var hlsProxy = new LoopbackHlsMasterProxy(new TcpLoopbackHlsServer());
        var assRendererFactory = ExternalAssRendererFactories.Libass;
        var preferences = new PlayerPreferencesStore(_services.Settings);
        string? ReadCookies() => CookieHeader();
        string? ReadAgent() => UserAgent();
        // Cookies, user agent, annual-VIP status and current user id are all passed as delegates
        // and read on demand. The sleep inhibitor wraps the system inhibitor with the app lock
        // when one exists.
        var vm = new VideoPlayerViewModel(
            new VideoPlayService(api),
            new MediaListService(api),
            new PlayHistoryService(api),
            new VideoSubtitleService(api),
            new FileService(api),
            new FamilyShareService(api),
            new ContactService(api),
            AppCrypto.NewDownloadService(api),
            engine,
            thumb,
            downloader,
            hlsProxy,
            assRendererFactory,
            preferences,
            ReadCookies,
            ReadAgent,
            () => _services.IsAnnualVip,
            PlayMode.ListSequential,
            PlayerUiPost,
            linkProbe: new HttpDirectLinkProbe(),
            sleepInhibitor: _appLock is { } lockManager
                ? new PlaybackActivitySleepInhibitor(SystemSleepInhibitor.Create(), lockManager)
                : SystemSleepInhibitor.Create(),
            streamCache: AppStreamCache.Shared,
            localSubtitleStore: new LocalSubtitleStore(_services.Settings),
            currentUserId: () => _services.ApiClient.SessionStore.Session?.UserId);
        // The saved play mode replaces the list-sequential default passed above.
        vm.SyncPlayModeFromPreferences();
        // Reported progress is broadcast through the messenger with the directory id, for any
        // subscriber to react to.
        vm.ProgressReported = dirId =>
            _services.Messenger.Send(new VideoProgressReportedMessage(dirId));

        var miniPlayerController = default(VideoMiniPlayerController);
        var videoView = new VideoPlayerView
        {
            DataContext = vm,
            VipPurchaseRequested = () => _services.OnOpenVipPurchase?.Invoke(null),
        };
        var window = HostWindow(videoView, title, fallbackWidth: 1000, fallbackHeight: 640, minWidth: 500, minHeight: 320);
        // The identity check makes a callback from a window that has since been replaced do
        // nothing, so it cannot close the newer window in the field. Otherwise the window closes
        // and the membership guide is shown.
        vm.EntryDenied = tip =>
        {
            if (!ReferenceEquals(_videoWindow, window))
            {
                return;
            }
            CloseSlot(ref _videoWindow);
            _services.ShowMembershipGuide(MembershipGuideConfig.FromPlayTip(tip));
        };
        // When the video model detects an audio disc, this video window closes, any audio player
        // closes, and the item reopens in the audio player with the same disc source. The same
        // identity guard applies.
        vm.AudioDiscDetected = (item, source) =>
        {
            if (!ReferenceEquals(_videoWindow, window))
            {
                return;
            }
            CloseSlot(ref _videoWindow);
            CloseAudioPlayer();
            OpenAudioPlayer([item], 0, discSource: source);
        };
        // Created after the window exists, because the controller needs the window, the view and
        // the model. The view's mini-player request toggles it.
        miniPlayerController = new VideoMiniPlayerController(window, videoView, vm);
        videoView.MiniPlayerRequested = miniPlayerController.Toggle;
        // The window title follows the model's FileName as the playing file changes.
        TrackWindowTitle(window, vm, nameof(VideoPlayerViewModel.FileName), () => vm.FileName);
        videoView.CloseWindowRequested = () => window.Close();
        // Replace runs before Present, so the previous video window is closed and its model
        // disposed by its own Closed handler while the new window comes up.
        Replace(ref _videoWindow, window, vm);
        Present(window);
        return (vm, window);
    }

    /// <summary>音频播放器窗（默认标题「音频播放」）。</summary>
    public Window OpenAudioPlayer(
        IReadOnlyList<FileItem> playlist,
        int index,
        string? shareId = null,
        VideoPlayInfo? discSource = null)
    {
        // The coordinator decides whether to reuse or rebuild its model. If the model is unchanged
        // and a window exists, that window is returned as is, with no new view or handlers.
        ArgumentNullException.ThrowIfNull(playlist);
        var previousViewModel = _audioCoordinator.Model;
        _audioCoordinator.OpenAt(playlist, index, shareId, discSource);
        if (ReferenceEquals(previousViewModel, _audioCoordinator.Model) && _audioWindow is { } existing)
        {
            return existing;
        }
        // Reaching this point means a new model or no window, so a missing model is treated as an
        // invalid state.
        var viewModel = _audioCoordinator.Model
            ?? throw new InvalidOperationException("音频播放器协调器未创建播放模型。");
        // The check on model identity keeps a late denial from an older model from closing a newer
        // player.
        viewModel.EntryDenied = tip =>
        {
            if (!ReferenceEquals(_audioCoordinator.Model, viewModel))
            {
                return;
            }
            CloseAudioPlayer();
            _services.ShowMembershipGuide(MembershipGuideConfig.FromPlayTip(tip));
        };
        var audioView = new AudioPlayerView
        {
            DataContext = viewModel,
            MinimizeRequested = MinimizeAudioPlayer,
            CloseRequested = CloseAudioPlayer,
            BuyVipRequested = () => _services.OnOpenVipPurchase?.Invoke(null),
        };
        // The minimum size equals the fallback size, 1000 by 640.
        var window = HostWindow(audioView, TitleOf(playlist, index, L.T("音频播放")), fallbackWidth: 1000, fallbackHeight: 640, minWidth: 1000, minHeight: 640);
        // Titles track CurrentIndex and read the name from the model's own playlist, so moving to
        // the next track retitles the window.
        TrackWindowTitle(window, viewModel, nameof(AudioPlayerViewModel.CurrentIndex), () => TitleOf(viewModel.Playlist, viewModel.CurrentIndex, L.T("音频播放")));
        // Switches the audio field and closes the previous audio window.
        ReplaceAudioWindow(window, viewModel);
        Present(window);
        return window;
    }

    /// <summary>
    /// Factory given to the coordinator, so each new audio model gets its own engine.
    /// </summary>
    private AudioPlayerViewModel CreateAudioPlayerViewModel(
        IReadOnlyList<FileItem> playlist, int index, string? shareId)
    {
        var api = _services.ApiClient;
        var viewModel = new AudioPlayerViewModel(
            new MusicService(api), new MusicInfoService(api), new PlayHistoryService(api),
            new FileService(api), new FamilyShareService(api),
            playlist, index, NewAudioEngine(), _services.Settings,
            CookieHeader, UserAgent, shareId, UiPost,
            linkProbe: new HttpDirectLinkProbe(), videoPlayService: new VideoPlayService(api));
        // With an app lock, every EngineState change reports whether this model is active, keyed
        // by the model. Loading, Buffering and Playing count as active. Every other state reports
        // inactive.
        if (_appLock is { } appLock)
        {
            viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AudioPlayerViewModel.EngineState))
                {
                    appLock.SetPlaybackActive(viewModel, viewModel.EngineState
                        is AudioEngineState.Loading
                        or AudioEngineState.Buffering
                        or AudioEngineState.Playing);
                }
            };
        }
        return viewModel;
    }

    /// <summary>
    /// Hides the window instead of closing it, so it stays in the field and
    /// RestoreAudioPlayerWindow can show it again.
    /// </summary>
    private void MinimizeAudioPlayer()
    {
        _audioCoordinator.Minimize();
        _audioWindow?.Hide();
    }

    /// <summary>
    /// Called by the coordinator. If no audio window is open, nothing happens.
    /// </summary>
    private void RestoreAudioPlayerWindow()
    {
        if (_audioWindow is not { } window)
        {
            return;
        }
        Present(window);
        window.Activate();
    }

    internal Window? VideoWindowForTest => _videoWindow;

    internal void RestoreAudioPlayerWindowForTest() => RestoreAudioPlayerWindow();

    internal void MinimizeAudioPlayerForTest() => MinimizeAudioPlayer();

    internal AudioPlayerViewModel? AudioModelForTest => _audioCoordinator.Model;

    /// <summary>
    /// Nulls the field before closing the coordinator and the window. Both the coordinator's
    /// model-null handler and the window's Closed handler then find no matching window and skip
    /// their own cleanup of the field.
    /// </summary>
    internal void CloseAudioPlayer()
    {
        var window = _audioWindow;
        _audioWindow = null;
        _audioCoordinator.Close();
        window?.Close();
    }

    /// <summary>
    /// The Closed handler always disposes this window's model. It clears the field and closes the
    /// coordinator only while this window is still current and the coordinator still holds the same
    /// model. The previous window closes last, after the field already points to the new one.
    /// </summary>
    private void ReplaceAudioWindow(Window window, AudioPlayerViewModel viewModel)
    {
        var previous = _audioWindow;
        _audioWindow = window;
        window.Closed += (_, _) =>
        {
            viewModel.Dispose();
            if (!ReferenceEquals(_audioWindow, window))
            {
                return;
            }
            _audioWindow = null;
            if (ReferenceEquals(_audioCoordinator.Model, viewModel))
            {
                _audioCoordinator.Close();
            }
        };
        previous?.Close();
    }

    /// <summary>图片查看器窗（默认标题「图片查看」）。</summary>
    public Window OpenPhotoViewer(
        IReadOnlyList<FileItem> items,
        int index,
        string? shareId = null,
        IPhotoFilesHost? filesHost = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        var api = _services.ApiClient;
        // Null until the view is built below. LivePhotoPlayer reads the frame sink through a
        // lambda, so it finds the view once it exists.
        PhotoViewerView? photoView = null;
        // Images are cached on disk with a 512 MiB budget. Downloads go to the current download
        // directory or a picker, and each queued download makes the transfer indicator bounce.
        var vm = new PhotoViewerViewModel(
            items,
            index,
            shareId,
            new PhotoImageLoader(new FileService(api), AppCrypto.NewDownloadService(api), new FamilyShareService(api), imageCache: new PreviewByteCache(AppCacheDirectories.ImageCache, PreviewCacheBytes)),
            new AvaloniaImageDecoder(),
            new LivePhotoPlayer(
                () => photoView?.LiveVideoSink,
                NewVideoEngine,
                UiPost),
            new PhotoDownloader(
                new FamilyShareService(api),
                _services.Transfers.Downloads,
                () => _services.DownloadDirectory.Current,
                new DownloadDestinationPicker(
                    _services.Settings,
                    _services.DownloadDirectory,
                    () => _services.SettingsOwnerWindow).ChooseAsync,
                onQueueFeedback: (_, _) => _services.TransferFly.Bounce()),
            filesHost,
            dispatch: UiPost);
        photoView = new PhotoViewerView { DataContext = vm };
        var window = HostWindow(photoView, TitleOf(items, index, L.T("图片查看")), fallbackWidth: 1000, fallbackHeight: 640, minWidth: 1000, minHeight: 640);
        // The photo viewer always uses a black background with the dark theme, whatever the app
        // theme is.
        window.Background = Brushes.Black;
        window.RequestedThemeVariant = ThemeVariant.Dark;
        photoView.CloseRequested += (_, _) => window.Close();
        // A disposable files host is disposed when the window closes, so its lifetime ends with
        // the viewer.
        if (filesHost is IDisposable disposableHost)
        {
            window.Closed += (_, _) => disposableHost.Dispose();
        }
        Replace(ref _photoWindow, window, vm);
        Present(window);
        return window;
    }

    /// <summary>文件预览窗（默认标题「文件预览」）。</summary>
    public Window OpenPreview(IReadOnlyList<FileItem> items, int index, string? shareId = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        var api = _services.ApiClient;
        // Content loads through the shared static HttpClient. PDFs use a placeholder loader, and
        // audio gets its own engine through NewAudioEngine.
        var vm = new PreviewViewModel(
            items,
            index,
            new PreviewContentLoader(api, AppCrypto.NewDownloadService(api), PreviewHttp),
            new AvaloniaPreviewImageDecoder(),
            new PreviewPdfLoaderPlaceholder(),
            new PreviewAudioPlayer(AppCrypto.NewDownloadService(api), NewAudioEngine),
            new DocumentPreviewBrowseRecorder(new DocumentPreviewService(api)),
            shareId,
            dispatch: UiPost);
        var view = new PreviewView { DataContext = vm };
        var window = HostWindow(view, TitleOf(items, index, L.T("文件预览")), fallbackWidth: 1000, fallbackHeight: 700, minWidth: 720, minHeight: 480);
        view.CloseRequested += (_, _) => window.Close();
        Replace(ref _previewWindow, window, vm);
        Present(window);
        return window;
    }

    /// <summary>电子书阅读器窗（标题为书名，回退「阅读器」）。</summary>
    public Window OpenEbookReader(FileItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var api = _services.ApiClient;
        // On Windows the primary voice is SAPI and the fallback is a process-based synthesizer. On
        // other systems both are process-based, and their voice lists load in the background.
        var primarySynth = default(ISpeechSynthesizer);
        var fallbackSynth = default(ISpeechSynthesizer);
        if (OperatingSystem.IsWindows())
        {
            primarySynth = new SapiPersistentSynthesizer(SapiSpeechHostChannel.Create(), UiPost);
            fallbackSynth = new ProcessSpeechSynthesizer(SystemSpeechJobLaunchers.Create(), dispatch: UiPost);
        }
        else
        {
            var primary = new ProcessSpeechSynthesizer(SystemSpeechJobLaunchers.Create(), dispatch: UiPost);
            var fallback = new ProcessSpeechSynthesizer(SystemSpeechJobLaunchers.Create(), dispatch: UiPost);
            primarySynth = primary;
            fallbackSynth = fallback;
            // macOS `say` 音色列表异步读取 —— 不阻塞 UI 线程。
            _ = LoadSayVoicesAsync(primary, fallback);
        }
        var reader = new EbookReaderViewModel(
            new EbookServiceLoader(new EbookService(api, new PreviewByteCache(AppCacheDirectories.EbookCache, PreviewCacheBytes))),
            new AvaloniaEbookPaginator(),
            new AvaloniaEbookImageDecoder(),
            _services.Settings,
            item,
            postToUi: UiPost);
        var speech = new EbookSpeechViewModel(reader, primarySynth, fallbackSynth, _services.Settings, EbookSpeechEngine.Primary, UiPost, UiPost);
        // Reader assets are attached here, before the view exists, and fetched only after the
        // window is shown.
        reader.AttachReaderAssets(new BookReaderService(api));
        var view = new EbookReaderView { DataContext = reader };
        var window = HostWindow(view, item.Name.Length > 0 ? item.Name : L.T("阅读器"), fallbackWidth: 1100, fallbackHeight: 760, minWidth: 760, minHeight: 520);
        view.CloseRequested += (_, _) => window.Close();
        // The zoom request toggles between maximized and normal.
        view.ZoomRequested += (_, _) => window.WindowState = window.WindowState == WindowState.Maximized
            ? WindowState.Normal : WindowState.Maximized;
        // Closing disposes the speech model and then both synthesizers. The reader model is
        // disposed separately by Replace's Closed handler.
        window.Closed += (_, _) =>
        {
            speech.Dispose();
            (primarySynth as IDisposable)?.Dispose();
            (fallbackSynth as IDisposable)?.Dispose();
        };
        Replace(ref _ebookWindow, window, reader);
        Present(window);
        // 窗口显示后异步拉取阅读器资源。
        UiPost(() => reader.BootstrapAssetsAsync());
        return window;
    }

    /// <summary>macOS `say` 音色列表异步读取；不阻塞 UI 线程。</summary>
    private static async Task LoadSayVoicesAsync(
        ProcessSpeechSynthesizer primary, ProcessSpeechSynthesizer fallback)
    {
        try
        {
            // Reading the voice list runs on the thread pool. Because of ConfigureAwait(false),
            // the updates that follow may also run off the UI thread. Both synthesizers get the
            // same list.
            var voices = await Task.Run(SystemSpeechJobLaunchers.ListSayVoices)
                .ConfigureAwait(false);
            primary.UpdateAvailableVoices(voices);
            fallback.UpdateAvailableVoices(voices);
        }
        catch (Exception)
        {
            // 读取失败时沿用现有音色列表。
        }
    }

    /// <summary>
    /// Binds a new engine to a caller-supplied frame sink, used both as the fixed sink and as the
    /// sink provider. It throws on a null sink.
    /// </summary>
    private static FFCoreVideoPlayerEngine NewVideoEngine(IVideoFrameSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        return new FFCoreVideoPlayerEngine(
            () => new FFCoreVideoSession(),
            sink,
            () => sink,
            PlayerUiPost,
            (span, ct) => Task.Delay(span, ct),
            work => Task.Run(work),
            AppStreamCache.Shared,
            action => Task.Run(action));
    }

    /// <summary>
    /// Creates its own FFCoreVideoView as the frame sink. Every call makes a separate view and
    /// engine.
    /// </summary>
    private static FFCoreVideoPlayerEngine NewVideoEngine()
    {
        var view = new FFCoreVideoView();
        return new FFCoreVideoPlayerEngine(
            () => new FFCoreVideoSession(),
            view,
            () => view,
            PlayerUiPost,
            (span, ct) => Task.Delay(span, ct),
            work => Task.Run(work),
            AppStreamCache.Shared,
            action => Task.Run(action));
    }

    /// <summary>
    /// Each call makes a separate audio engine. Callbacks go through PlayerUiPost and delays
    /// through Task.Delay.
    /// </summary>
    private static FFCoreAudioPlayerEngine NewAudioEngine()
    {
        return new FFCoreAudioPlayerEngine(
            () => FFCoreAudioSession.Create(),
            (span, ct) => Task.Delay(span, ct),
            PlayerUiPost,
            null,
            action => Task.Run(action));
    }

    /// <summary>统一窗外壳：标题 / 最小尺寸；有宿主窗时沿用其客户区尺寸与位置，否则按默认尺寸屏幕居中。</summary>
    Window HostWindow(
        Control view,
        string title,
        double fallbackWidth,
        double fallbackHeight,
        double minWidth,
        double minHeight)
    {
        // The title passes through Formatters.DisplayName, and the minimum size is set before the
        // size is chosen.
        var window = new Window
        {
            Title = Formatters.DisplayName(title),
            Content = view,
            MinWidth = minWidth,
            MinHeight = minHeight,
        };
        // With an owner whose client area is positive, the window copies its size and position.
        // For example, an owner of 1280 by 800 at (100, 50) gives a window of 1280 by 800 at (100,
        // 50). A zero-sized or missing owner gives the fallback size, centered on screen.
        if (HostFrameOwner() is { } owner && owner.ClientSize is { Width: > 0, Height: > 0 } ownerClient)
        {
            window.Width = ownerClient.Width;
            window.Height = ownerClient.Height;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Position = owner.Position;
        }
        else
        {
            window.Width = fallbackWidth;
            window.Height = fallbackHeight;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // Chrome is installed only after size and placement are set.
        SecondaryWindowChrome.Install(window, view);
        return window;
    }

    void Present(Window window)
    {
        // Every content window is shown through the same presenter, relative to the current host
        // frame owner.
        OwnedWindowPresenter.PresentIndependent(window, HostFrameOwner());
    }

    Window? HostFrameOwner()
    {
        // The settings owner window comes first, then the desktop lifetime's main window. The
        // result is null when neither exists.
        return _services.SettingsOwnerWindow
            ?? (Application.Current?.ApplicationLifetime
                as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    }

    private static string TitleOf(IReadOnlyList<FileItem> items, int index, string fallback)
        => index >= 0 && index < items.Count && items[index].Name.Length > 0 ? items[index].Name : fallback;

    /// <summary>订阅 VM 属性变更刷新窗口标题，关窗解绑。</summary>
    private static void TrackWindowTitle(
        Window window,
        INotifyPropertyChanged model,
        string trigger,
        Func<string?> titleOf)
    {
        // Ignores other properties. An empty or null title leaves the previous title in place.
        PropertyChangedEventHandler handler = (_, e) =>
        {
            if (e.PropertyName != trigger)
            {
                return;
            }
            var title = titleOf();
            if (!string.IsNullOrEmpty(title))
            {
                window.Title = Formatters.DisplayName(title);
            }
        };
        model.PropertyChanged += handler;
        // Unsubscribes on close, so the model no longer holds a reference to the closed window.
        window.Closed += (_, _) => model.PropertyChanged -= handler;
    }

    /// <summary>槽位替换 + 关旧窗；窗口关闭时释放其 VM。</summary>
    private static void Replace(ref Window? slot, Window window, object viewModel)
    {
        // The field is switched before the previous window closes, so that window's handlers
        // already see the new window in place. Each window disposes only its own model when it
        // closes, if that model is disposable.
        var previous = slot;
        slot = window;
        window.Closed += (_, _) =>
        {
            if (viewModel is IDisposable disposable)
            {
                disposable.Dispose();
            }
        };
        previous?.Close();
    }
}
