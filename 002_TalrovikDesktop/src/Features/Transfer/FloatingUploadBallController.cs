/*
 * Runs a small topmost, undecorated, transparent window that shows transfer lines and takes
 * dropped files for upload. UpdateVisibility makes every show/hide decision by reading
 * availability, a session-only hide flag and the stored display mode. In the while-dragging mode
 * it also reads a drag flag and the model's active line count. A native drag watcher opens that
 * drag flag, and a cancellable timer closes it after a grace delay. The model is built before the
 * window and drives resizing and visibility. The window is built on first show, saves its dragged
 * position in settings, and is rebuilt after an outside close.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop.Platform;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Talrovik.Desktop.UI;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Features.Transfer;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Desktop.Features.Transfer;

public sealed class FloatingUploadBallController : IDisposable
{
    /// <summary>
    /// Width in device-independent units; pixel sizes round it up, e.g. at scaling 1.5 it is
    /// ceil(257.4) = 258 px.
    /// </summary>
    internal const double WindowWidth = 171.6;
    internal const double WindowHeight = 45.900000000000006;

    /// <summary>
    /// Height grows with the number of transfer lines; a new window starts at the height for zero
    /// lines.
    /// </summary>
    internal static double WindowHeightFor(int lines) => FloatingBallMetrics.WindowHeightFor(lines);

    /// <summary>
    /// Gap in device-independent units between the default position and the bottom-right corner of
    /// the working area; it is scaled like the window size.
    /// </summary>
    private const int EdgeMargin = 28;
    /// <summary>
    /// After the watcher reports a drag end, the drag flag stays open this long; a new drag start
    /// inside that time cancels the close.
    /// </summary>
    private static readonly TimeSpan DragEndGrace = TimeSpan.FromMilliseconds(1200);
    /// <summary>
    /// Longer delay used after a drop, so the ball stays up while the upload begins to show lines.
    /// </summary>
    private static readonly TimeSpan DropSettleGrace = TimeSpan.FromSeconds(8);
    private readonly AppServices _services;
    private readonly TransferHost _transfers;
    private readonly Func<Talrovik.Desktop.Features.Files.FilesViewModel?> _uploadModel;
    private readonly Action _quit;
    private FloatingUploadBallModel? _model;
    private FloatingUploadBallView? _view;
    private Window? _window;
    /// <summary>
    /// Set only through SetAvailable; while false, the ball is never shown and no drag watcher
    /// runs.
    /// </summary>
    private bool _isAvailable;
    /// <summary>
    /// Not persisted; it is cleared by HidePermanently and by switching to any mode other than Off.
    /// </summary>
    private bool _hiddenForSession;
    /// <summary>
    /// True once the window has been given its restored position since it was built; OnWindowClosed
    /// resets it.
    /// </summary>
    private bool _positioned;
    /// <summary>
    /// While true, position changes come from this class itself and are not saved as the user's
    /// chosen position.
    /// </summary>
    private bool _positioning;
    private bool _disposed;
    private bool _isDragWindowOpen;
    /// <summary>
    /// The one pending drag-end timer, if any; CancelDragGrace cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _dragGrace;
    private IFileDragWatcher? _dragWatcher;

    public FloatingUploadBallController(AppServices services, TransferHost transfers,
        Func<Talrovik.Desktop.Features.Files.FilesViewModel?> uploadModel, Action quit)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(transfers);
        ArgumentNullException.ThrowIfNull(uploadModel);
        ArgumentNullException.ThrowIfNull(quit);
        _services = services;
        _transfers = transfers;
        _uploadModel = uploadModel;
        _quit = quit;
        _services.Settings.SettingChanged += OnSettingChanged;
    }

    /// <summary>
    /// Set by the host; when null, the view sees the main window as off screen and the open/hide
    /// actions do nothing.
    /// </summary>
    public Func<bool>? IsMainWindowOnScreen { get; set; }

    public Action? OpenMainWindow { get; set; }

    public Action? HideMainWindow { get; set; }

    internal Window? CurrentWindow => _window;

    public void SetAvailable(bool available)
    {
        // Marshalled because the caller may be on any thread; the watcher is synced before
        // visibility because both depend on the new flag.
        RunOnUi(() =>
        {
            if (_disposed || _isAvailable == available) return;
            _isAvailable = available;
            SyncDragWatcher();
            UpdateVisibility();
        });
    }

    internal void HideForSession()
    {
        // Only hides until the mode changes or the app restarts; nothing is written to settings.
        _hiddenForSession = true;
        UpdateVisibility();
    }

    internal void HidePermanently()
    {
        _hiddenForSession = false;
        // Stores Off as the mode, so ShouldShow returns false in the UpdateVisibility call below.
        _services.Settings.SetString("floatingUploadBallMode",
            FloatingBallDisplayModes.ToStorage(FloatingBallDisplayMode.Off));
        UpdateVisibility();
    }

    private FloatingBallDisplayMode Mode => FloatingBallDisplayModes.Current(_services.Settings);

    /// <summary>
    /// WhileDragging shows the ball during an open drag flag or while any transfer line is active.
    /// For example, with no drag and ActiveLineCount 2 it returns true. Unknown modes count as
    /// hidden.
    /// </summary>
    private bool ShouldShow
    {
        get
        {
            if (!_isAvailable || _hiddenForSession) return false;
            return Mode switch
            {
                FloatingBallDisplayMode.Off => false,
                FloatingBallDisplayMode.WhileDragging => _isDragWindowOpen
                    || (_model?.ActiveLineCount ?? 0) > 0,
                FloatingBallDisplayMode.Always => true,
                _ => false,
            };
        }
    }

    private void OnSettingChanged(object? sender, string key)
    {
        // Every other setting key is ignored.
        if (key != "floatingUploadBallMode") return;
        RunOnUi(() =>
        {
            // Picking a new mode is an explicit instruction, so it overrules an
            // earlier temporary hide.
            if (Mode != FloatingBallDisplayMode.Off) _hiddenForSession = false;
            SyncDragWatcher();
            UpdateVisibility();
        });
    }

    // Showing the ball while dragging needs the native drop-through watcher; any other
    // mode tears the watcher down again.
    private void SyncDragWatcher()
    {
        // The watcher runs only when the ball is available, the mode is WhileDragging and the
        // platform supports it. The model is built first so the active line count is tracked
        // before any window exists.
        if (_isAvailable && Mode == FloatingBallDisplayMode.WhileDragging
            && FloatingBallDisplayModes.SupportsWhileDragging)
        {
            EnsureModel();
            // Created at most once. If Create returns null, no watcher exists and only active
            // lines can show the ball in this mode.
            if (_dragWatcher is null && FileDragWatchers.Create(active =>
                    RunOnUi(() => OnFileDragChanged(active))) is { } watcher)
            {
                watcher.StartWatching();
                _dragWatcher = watcher;
            }
            return;
        }
        // In every other case, stop watching, drop any pending close and close the drag flag at
        // once.
        _dragWatcher?.Dispose();
        _dragWatcher = null;
        CancelDragGrace();
        _isDragWindowOpen = false;
    }

    // Driven by the native watcher's drag start/end notifications.
    private void OnFileDragChanged(bool active)
    {
        if (_disposed) return;
        // Each notification cancels a pending close, so a start arriving after an end keeps the
        // ball up.
        CancelDragGrace();
        if (active)
        {
            _isDragWindowOpen = true;
            UpdateVisibility();
            return;
        }

        StartDragGrace(DragEndGrace);
    }

    // Ends the drag window once `duration` has passed without being cancelled.
    private void StartDragGrace(TimeSpan duration)
    {
        // Does nothing when no drag is open, so a drop outside a drag schedules no timer.
        if (!_isDragWindowOpen) return;
        var cts = new CancellationTokenSource();
        // Stored before the task starts so that a later CancelDragGrace can stop this exact timer.
        _dragGrace = cts;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(duration, cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            RunOnUi(() =>
            {
                // Checked again on the UI thread because a cancel can land after the delay ends
                // but before this posted action runs.
                if (_disposed || cts.IsCancellationRequested) return;
                _isDragWindowOpen = false;
                UpdateVisibility();
            });
        });
    }

    private void CancelDragGrace()
    {
        if (_dragGrace is null) return;
        _dragGrace.Cancel();
        _dragGrace.Dispose();
        _dragGrace = null;
    }

    private void UpdateVisibility()
    {
        if (_disposed) return;
        if (!ShouldShow)
        {
            // Hidden, not closed, so the same window and its position are reused on the next show.
            _window?.Hide();
            return;
        }

        var window = EnsureWindow();
        if (!window.IsVisible)
        {
            // Show and the first placement move the window, and this flag keeps those moves out of
            // the saved position.
            _positioning = true;
            window.Show();
            // The saved position is applied only on the first show after the window is built;
            // later shows keep where it was.
            if (!_positioned)
            {
                window.Position = RestoredPosition(window);
                _positioned = true;
            }

            _positioning = false;
        }
    }

    private Window EnsureWindow()
    {
        if (_window is { } window) return window;

        var model = EnsureModel();
        // The view's actions are routed to this controller, the host callbacks and the shared
        // services; the target label is read from settings for the current session's user.
        _view = new FloatingUploadBallView(model)
        {
            UploadRequested = UploadDroppedPathsAsync,
            HideForSessionRequested = HideForSession,
            HidePermanentlyRequested = HidePermanently,
            QuitRequested = _quit,
            MainWindowOnScreen = () => IsMainWindowOnScreen?.Invoke() ?? false,
            OpenMainWindowRequested = () => OpenMainWindow?.Invoke(),
            HideMainWindowRequested = () => HideMainWindow?.Invoke(),
            StartAllRequested = () => _services.StartAllTransfers?.Invoke(),
            PauseAllRequested = () => _services.PauseAllTransfers?.Invoke(),
            ChangeUploadTargetRequested = () => _services.Messenger.Send(
                new FloatingUploadTargetPickRequestedMessage()),
            UploadTargetDisplay = () => FloatingUploadTarget.DisplayPath(
                FloatingUploadTarget.Load(_services.Settings, _services.SessionStore.Session?.UserId)),
        };
        var ball = CreateWindow(_view);
        // These handlers are removed in OnWindowClosed or Dispose.
        ball.PointerPressed += OnWindowPointerPressed;
        ball.PositionChanged += OnWindowPositionChanged;
        ball.Closed += OnWindowClosed;
        _window = ball;
        return ball;
    }

    private FloatingUploadBallModel EnsureModel()
    {
        if (_model is { } model) return model;

        // The model gets facades over the transfer host rather than the engines themselves.
        model = new FloatingUploadBallModel(new DeferredUploadEngineFacade(_transfers),
            new DeferredDownloadEngineFacade(_transfers));
        model.PropertyChanged += OnModelChanged;
        _model = model;
        return model;
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Resizing runs on any model property change; ResizeToLines returns early when the height
        // is already right.
        if (_window is { } window && _model is { } model)
            ResizeToLines(window, model.ActiveLineCount);
        // The mode may auto-show the ball the moment a transfer appears, and Always shows it again
        // after its window was closed.
        UpdateVisibility();
    }

    // The window grows upward as lines appear, keeping its bottom edge anchored.
    private void ResizeToLines(Window window, int lines)
    {
        var target = WindowHeightFor(lines);
        // Differences under 0.01 units are treated as equal, so float noise causes no move.
        if (Math.Abs(window.Height - target) < 0.01) return;

        var grownDips = target - window.Height;
        // The screen scaling converts the growth into pixels, e.g. 20 units at 1.5 moves the top
        // up 30 px; scaling falls back to 1 when unknown or zero.
        var scaling = window.Screens.ScreenFromWindow(window)?.Scaling is > 0 and var s ? s : 1.0;
        // The previous flag value is restored, not false, because this can run while
        // UpdateVisibility is positioning.
        var previous = _positioning;
        _positioning = true;
        try
        {
            window.Height = target;
            // A hidden window only changes height; its position is dealt with when it is shown.
            if (window.IsVisible)
            {
                var anchored = new PixelPoint(window.Position.X,
                    window.Position.Y - (int)Math.Round(grownDips * scaling));
                window.Position = ClampIntoScreen(window, anchored, target);
            }
        }
        finally { _positioning = previous; }
    }

    private static PixelPoint ClampIntoScreen(Window window, PixelPoint origin, double height)
    {
        // Falls back from the screen under the point to the window's screen and then to the
        // primary screen; with none, the point is kept.
        var screen = window.Screens.ScreenFromPoint(origin)
                     ?? window.Screens.ScreenFromWindow(window)
                     ?? window.Screens.Primary;
        if (screen is null) return origin;

        var workArea = screen.WorkingArea;
        var scaling = screen.Scaling > 0 ? screen.Scaling : 1.0;
        var width = (int)Math.Ceiling(WindowWidth * scaling);
        var pixelHeight = (int)Math.Ceiling(height * scaling);
        return new PixelPoint(
            Math.Clamp(origin.X, workArea.X, Math.Max(workArea.X, workArea.Right - width)),
            Math.Clamp(origin.Y, workArea.Y, Math.Max(workArea.Y, workArea.Bottom - pixelHeight)));
    }

    internal static Window CreateWindow(Control content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Never activated and absent from the taskbar, so showing it does not take focus from
        // other apps.
        return new Window
        {
            WindowDecorations = WindowDecorations.None,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            CanResize = false,
            SizeToContent = SizeToContent.Manual,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Background = Brushes.Transparent,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            Width = WindowWidth,
            Height = WindowHeightFor(0),
            Content = content,
            Title = L10n.Instance["Settings_Transfer_FloatingBall"],
        };
    }

    private async Task UploadDroppedPathsAsync(IReadOnlyList<string> paths)
    {
        // A drop ends the drag, so restart the grace with the longer settle delay
        // rather than waiting for the watcher's own end-of-drag notification.
        CancelDragGrace();
        StartDragGrace(DropSettleGrace);
        // With no files view model, the drop is ignored silently.
        if (paths.Count == 0 || _uploadModel() is not { } model) return;
        if (model.Environment.UploadFiles is not { } upload)
        {
            model.ShowToast(L.T("上传引擎尚未接入"), isError: true);
            return;
        }

        // ConfigureAwait(true) keeps the code after each await on the UI context, where the toasts
        // and model calls run. When the saved target had to be repaired, the user is told through
        // a toast.
        var (target, repaired) = await FloatingUploadTarget.ResolveAsync(
            _services.Settings, _services.SessionStore.Session?.UserId,
            new Zalbelor.Net.Files.FileService(_services.ApiClient)).ConfigureAwait(true);
        if (repaired)
            model.ShowToast(L.T("悬浮球上传位置已不存在，已改为上传到全部文件"), isError: false);
        // Size checks, space checks and the name filter run before upload; the filter setting
        // defaults to common system metadata file names. Only the paths it admits are queued.
        var admitted = await new UploadIntake
        {
            UploadSizeGuide = _services.UploadSizeGuide,
            EnsureSpace = _services.EnsureSpaceAsync,
            PresentGuide = _services.ShowMembershipGuide,
            FilterSetting = () => _services.Settings.GetString(
                "uploadFilter", ".DS_Store,Thumbs.db,Desktop.ini"),
            InspectFileSystemInBackground = true,
        }.AdmitAsync(paths, model.ShowToast).ConfigureAwait(true);
        if (admitted.Count > 0) upload(admitted, target.Id, model.ShowToast);
    }

    // 悬浮球没有自己的标题栏，这是它唯一的移动方式。
    private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press outside menu items starts the move.
        if (sender is not Window window || IsWithinMenuItem(e.Source as Visual)
            || !e.GetCurrentPoint(window).Properties.IsLeftButtonPressed) return;
        window.BeginMoveDrag(e);
    }

    // The context menu's items must stay clickable, so a press inside one shouldn't
    // start a window drag.
    private static bool IsWithinMenuItem(Visual? source)
    {
        // Walks from the pressed visual up to the root; any MenuItem ancestor counts.
        for (var visual = source; visual is not null; visual = visual.GetVisualParent())
        {
            if (visual is MenuItem) return true;
        }

        return false;
    }

    private void OnWindowPositionChanged(object? sender, PixelPointEventArgs e)
    {
        // Saves pixel coordinates only for user-driven moves.
        if (_positioning || _disposed) return;
        _services.Settings.SetInt("floatingUploadBall.position.x", e.Point.X);
        _services.Settings.SetInt("floatingUploadBall.position.y", e.Point.Y);
    }

    // A window manager's close (or Alt+F4) ends this window for good, so the next show builds a new one.
    private void OnWindowClosed(object? sender, EventArgs e)
    {
        // Ignores Closed from a window this controller no longer tracks.
        if (sender is not Window window || !ReferenceEquals(window, _window)) return;
        window.PointerPressed -= OnWindowPointerPressed;
        window.PositionChanged -= OnWindowPositionChanged;
        window.Closed -= OnWindowClosed;
        _view?.Dispose();
        _view = null;
        _window = null;
        // The model is kept; the next show builds a fresh view and window and restores the saved
        // position.
        _positioned = false;
    }

    private PixelPoint RestoredPosition(Window window)
    {
        // int.MinValue marks an unsaved value, and both coordinates must be saved for either to be
        // used.
        var savedX = _services.Settings.GetInt("floatingUploadBall.position.x", int.MinValue);
        var savedY = _services.Settings.GetInt("floatingUploadBall.position.y", int.MinValue);
        var hasSavedPosition = savedX != int.MinValue && savedY != int.MinValue;
        var savedPosition = new PixelPoint(savedX, savedY);
        var screen = hasSavedPosition ? window.Screens.ScreenFromPoint(savedPosition) : null;
        screen ??= window.Screens.Primary ?? window.Screens.ScreenFromWindow(window);
        // With no screen information, it uses the saved point as-is, or else leaves the window
        // where it is.
        if (screen is null) return hasSavedPosition ? savedPosition : window.Position;
        var workArea = screen.WorkingArea;
        var scaling = screen.Scaling > 0 ? screen.Scaling : 1.0;
        var width = (int)Math.Ceiling(WindowWidth * scaling);
        var height = (int)Math.Ceiling(window.Height * scaling);
        var margin = (int)Math.Ceiling(EdgeMargin * scaling);
        // A saved point is clamped into the work area. Otherwise the default is the bottom-right
        // corner minus the margin: on a 1920-wide work area at scaling 1, X is 1920 − 172 − 28 =
        // 1720.
        return hasSavedPosition
            ? new PixelPoint(
                Math.Clamp(savedPosition.X, workArea.X, Math.Max(workArea.X, workArea.Right - width)),
                Math.Clamp(savedPosition.Y, workArea.Y, Math.Max(workArea.Y, workArea.Bottom - height)))
            : new PixelPoint(
                Math.Max(workArea.X, workArea.Right - width - margin),
                Math.Max(workArea.Y, workArea.Bottom - height - margin));
    }

    private static void RunOnUi(Action action)
    {
        // Runs inline on the UI thread; from other threads it is posted and runs later.
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }

    public void Dispose()
    {
        // Safe to call twice. Event sources and the timer are stopped first so no callback reaches
        // the torn-down objects.
        if (_disposed) return;
        _disposed = true;
        _services.Settings.SettingChanged -= OnSettingChanged;
        _dragWatcher?.Dispose();
        _dragWatcher = null;
        CancelDragGrace();
        if (_model is { } model) model.PropertyChanged -= OnModelChanged;
        _view?.Dispose();
        _model?.Dispose();
        if (_window is { } window)
        {
            window.PointerPressed -= OnWindowPointerPressed;
            window.PositionChanged -= OnWindowPositionChanged;
            // Content is detached before Close so the view disposed above is no longer attached to
            // the window.
            window.Content = null;
            window.Close();
        }

        _view = null;
        _window = null;
        _model = null;
    }
}
