/*
 * Rebuilds the player's overlay layers (titlebar accessory row, subtitle overlay, transcode panel,
 * play tip, side drawer, definition menu and shortcut help) by clearing each host panel and adding
 * fresh controls built from the current view model state. Auto-hide of the controls uses a lazily
 * created 3-second DispatcherTimer that hides them only while playing with no popup, tracked
 * flyout or progress-bar hover. Picture clicks are split in two: a single tap arms a timer for the
 * platform double-tap interval and toggles play only when it fires, while a double tap cancels
 * that timer and toggles full screen or the mini player. Key presses resolve through
 * VideoPlayerKeyBindings with a text-editing flag. When an overlay closes or is rebuilt,
 * ReclaimKeyboardFocusIfOrphaned returns keyboard focus to the view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Video;

namespace Talrovik.Desktop.Features.Player;

public partial class VideoPlayerView : UserControl, IWindowChromeHost
{
    private void UpdateTitlebarAccessory()
    {
        // The row is rebuilt from scratch, so each button's highlight reflects state only at build
        // time; this must run again whenever the speed, the subtitle or the active panel changes.
        // Visibility is updated before the null check so the row also hides when there is no view
        // model.
        TitlebarAccessory.Children.Clear();
        UpdateTitlebarVisibility();
        if (_vm is null) return;

        var speed = new TextBlock
        {
            Text = FormatSpeedText(_vm.DownloadBytesPerSec),
            FontSize = SeekPreviewGap, FontWeight = FontWeight.Medium,
            Foreground = PlayerColors.White(0.85), Width = 76, TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 2, 0)
        }.LocTip("加载速度");
        TitlebarAccessory.Children.Add(speed);
        // The subtitle button stays highlighted while a subtitle is loaded, even with its panel
        // closed.
        TitlebarAccessory.Children.Add(AccessoryButton("Client/players/video_player/video_captions", () => L.T("字幕"), _vm.CurrentSubtitle is not null || _vm.ActivePanel == PlayerSidePanel.Subtitle,
            () => TogglePanel(PlayerSidePanel.Subtitle)));
        TitlebarAccessory.Children.Add(AccessoryButton("Client/players/video_player/video_play_list", () => L.T("选集"), _vm.ActivePanel == PlayerSidePanel.Playlist,
            () => TogglePanel(PlayerSidePanel.Playlist)));
        TitlebarAccessory.Children.Add(AccessoryButton(ClientIconAsset.VideoPlayerThreeDot, () => L.T("更多"), _vm.ActivePanel == PlayerSidePanel.More,
            () => TogglePanel(PlayerSidePanel.More)));
    }

    /// <summary>The accessory row (speed and panel buttons) shows with the controls; it is empty without a view model.</summary>
    private void UpdateTitlebarVisibility()
    {
        TitlebarAccessory.IsVisible = _vm is { ControlsVisible: true };
    }

    /// <summary>
    /// A negative speed renders as empty text; below 1 MiB/s it shows whole kilobytes, otherwise
    /// megabytes with one decimal. For example 524288 gives "512 KB/s" and 1572864 gives "1.5
    /// MB/s". Invariant culture keeps the decimal point the same in every locale.
    /// </summary>
    internal static string FormatSpeedText(double bytesPerSecond) => bytesPerSecond < 0
        ? ""
        : bytesPerSecond < 1_048_576
            ? string.Create(CultureInfo.InvariantCulture, $"{bytesPerSecond / 1024:F0} KB/s")
            : string.Create(CultureInfo.InvariantCulture, $"{bytesPerSecond / 1_048_576:F1} MB/s");

    private void TogglePanel(PlayerSidePanel panel)
    {
        if (_vm is null) return;
        // Pressing the button of the panel already open closes it; any other button switches
        // panels. Focus is pulled back to the view afterwards so keyboard shortcuts keep working.
        _vm.ActivePanel = _vm.ActivePanel == panel ? null : panel;
        Focus();
    }

    private static Button AccessoryButton(ClientIconAsset asset, Func<string> help, bool active, Action action)
        => AccessoryButton(new ClientIcon { Asset = asset }, help, active, action);

    private static Button AccessoryButton(string assetPath, Func<string> help, bool active, Action action)
        => AccessoryButton(new ClientIcon { AssetPath = assetPath }, help, active, action);

    /// <summary>
    /// Shared body of both overloads; it mutates the icon passed in. Focusable is false so clicking
    /// the button does not take keyboard focus from the view.
    /// </summary>
    private static Button AccessoryButton(ClientIcon icon, Func<string> help, bool active, Action action)
    {
        icon.Size = 13;
        icon.Foreground = active ? PlayerColors.Brand : PlayerColors.White(0.85);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        var button = new Button
        {
            Focusable = false,
            Content = icon, Width = 30,
            Height = 24, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        button.LocTip(help);
        button.Click += (_, _) => action();
        return button;
    }

    private void UpdateSubtitleOverlay()
    {
        SubtitleOverlayHost.Children.Clear();
        if (_vm is null) return;
        SubtitleOverlayHost.Children.Add(new SubtitleOverlay { DataContext = _vm });
    }

    private void UpdateTranscodePanel()
    {
        TranscodeHost.Children.Clear();
        // The transcode panel is never shown in the mini player.
        var visible = _vm is { } vm && vm.ShouldShowTranscodePanel && !vm.IsMiniPlayer;
        TranscodeHost.IsVisible = visible;
        if (!visible || _vm is null) return;
        TranscodeHost.Children.Add(new TranscodePanel { DataContext = _vm });
    }

    private void UpdatePlayTip()
    {
        PlayTipHost.Children.Clear();
        // A play tip is shown only in the full player; in mini mode the host hides even when a tip
        // is set.
        var tip = _vm is { IsMiniPlayer: false } vm ? vm.PlayTip : null;
        PlayTipHost.IsVisible = tip is not null;
        if (tip is null) return;
        var overlay = new VipRequiredOverlay();
        // The first callback (purchase) clears the tip, closes the definition menu and raises
        // VipPurchaseRequested; the second (dismiss) only clears the tip.
        overlay.Show(MembershipGuideConfig.FromPlayTip(tip), _ =>
        {
            if (_vm is not null) _vm.PlayTip = null;
            _definitionMenuPresented = false;
            UpdateDefinitionMenu();
            VipPurchaseRequested?.Invoke();
        }, () =>
        {
            if (_vm is not null) _vm.PlayTip = null;
        });
        PlayTipHost.Children.Add(overlay);
    }

    private void UpdateDrawer()
    {
        DrawerHost.Children.Clear();
        // The mini player check comes first, so the drawer never shows in mini mode even while
        // ActivePanel is set.
        if (_vm?.IsMiniPlayer == true)
        {
            DrawerHost.IsVisible = false;
            return;
        }

        if (_vm?.ActivePanel is not { } panel)
        {
            DrawerHost.IsVisible = false;
            // Clearing the drawer may have removed the focused element, so focus is handed back to
            // the view.
            ReclaimKeyboardFocusIfOrphaned();
            return;
        }
        DrawerHost.IsVisible = true;
        // The scrim covers the area beside the drawer; pressing it closes the drawer by clearing
        // ActivePanel.
        var scrim = new Border { Background = PlayerColors.Black(0.25) };
        scrim.PointerPressed += (_, _) =>
        {
            if (_vm is not null) _vm.ActivePanel = null;
        };
        DrawerHost.Children.Add(scrim);

        // Any panel value other than Subtitle or Playlist, in practice More, builds the More
        // panel.
        Control content = panel switch
        {
            PlayerSidePanel.Subtitle => new SubtitlePanel
            {
                DownloadRequested = StartSubtitleDownloadAsync,
                LocalSubtitleRequested = PickLocalSubtitleAsync,
                DataContext = _vm,
                Dismissed = CloseDrawer
            },
            PlayerSidePanel.Playlist => new PlaylistPanel { DataContext = _vm, Dismissed = CloseDrawer },
            _ => BuildMorePanel()
        };

        // A fixed 380-wide right-aligned drawer made of three stacked layers: base colour, tint,
        // and the padded content on top.
        var drawer = new Panel { Width = 380, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Stretch };
        drawer.Children.Add(new Border { Background = PlayerColors.DrawerBase });
        drawer.Children.Add(new Border { Background = PlayerColors.DrawerTint });
        drawer.Children.Add(new Border
        {
            Padding = new Thickness(SeekPreviewBubbleGap, 40, SeekPreviewBubbleGap, 8),
            Child = content
        });
        DrawerHost.Children.Add(drawer);
        // This also runs after opening, because Children.Clear may have removed the element that
        // held focus.
        ReclaimKeyboardFocusIfOrphaned();
    }

    private void CloseDrawer()
    {
        if (_vm is not null) _vm.ActivePanel = null;
    }

    private void ReclaimKeyboardFocusIfOrphaned()
    {
        // Returns early when the view is not attached to a top level. Focus counts as orphaned
        // when nothing is focused or when the focused visual is no longer attached to any top
        // level, as happens after its host is cleared.
        if (TopLevel.GetTopLevel(this)?.FocusManager is not { } focusManager) return;
        if (focusManager.GetFocusedElement() is Visual focused
            && TopLevel.GetTopLevel(focused) is not null)
        {
            return;
        }
        Focus();
    }

    /// <summary>
    /// Most item actions go through Route with the matching external event and a local fallback.
    /// Detail share and folder navigation call the external handler when one is subscribed,
    /// otherwise the local method.
    /// </summary>
    private PlayerMorePanel BuildMorePanel() => new()
    {
        DataContext = _vm, Dismissed = CloseDrawer,
        CloseWindowRequested = () => CloseWindowRequested?.Invoke(),
        FileDeleted = NotifyMoreFileDeleted,
        MoveRequested = item => Route(MoreMoveRequested, item, target => ShowMoreFolderPicker(target, FolderPickerView.Mode.Move)),
        CopyRequested = item => Route(MoreCopyRequested, item, target => ShowMoreFolderPicker(target, FolderPickerView.Mode.Copy)),
        ShareRequested = item => Route(MoreShareRequested, item, ShowMoreShareDialog),
        DetailShareRequested = () => (MoreDetailShareRequested ?? ShowMoreDetailShare)(),
        TagRequested = item => Route(MoreTagRequested, item, ShowMoreLabelDialog),
        RemarkRequested = item => Route(MoreRemarkRequested, item, ShowMoreRemarkEditor),
        DownloadRequested = item => Route(MoreDownloadRequested, item, StartMoreDownload),
        NavigateToFolderRequested = parentId => (NavigateToFolderRequested ?? NavigateToFolder)(parentId)
    };

    private void UpdateDefinitionMenu()
    {
        DefinitionMenuHost.Children.Clear();
        // _definitionMenuPresented is view state rather than view model state, so the menu's
        // Dismissed callback resets the flag and rebuilds the host itself.
        var visible = _definitionMenuPresented && _vm is { IsMiniPlayer: false };
        DefinitionMenuHost.IsVisible = visible;
        if (!visible)
        {
            ReclaimKeyboardFocusIfOrphaned();
            return;
        }
        DefinitionMenuHost.Children.Add(new DefinitionMenu
        {
            DataContext = _vm,
            Dismissed = () => { _definitionMenuPresented = false; UpdateDefinitionMenu(); }
        });
    }

    private void UpdateShortcutHelp()
    {
        ShortcutHelpHost.Children.Clear();
        // Shortcut help is hidden in the mini player even when ShowShortcutHelp is set.
        var visible = _vm?.ShowShortcutHelp == true && _vm.IsMiniPlayer == false;
        ShortcutHelpHost.IsVisible = visible;
        if (!visible)
        {
            ReclaimKeyboardFocusIfOrphaned();
            return;
        }
        ShortcutHelpHost.Children.Add(new ShortcutHelpPanel
        {
            Dismissed = () => { if (_vm is not null) _vm.ShowShortcutHelp = false; }
        });
        ReclaimKeyboardFocusIfOrphaned();
    }

    // ===== Flyout 通用样式（黑底）=====
    private Flyout MakeFlyout(Control content, double? width = null)
    {
        // With no width the border sizes to its content. Every flyout is tracked so that while it
        // is open, auto-hide stays suspended and the controls stay visible.
        var border = new Border
        {
            Background = PlayerColors.PopupBg,
            Child = content
        };
        if (width is not null) border.Width = width.Value;
        var flyout = new Flyout
        {
            Content = border,
            Placement = PlacementMode.Top
        };
        TrackFlyout(flyout);
        return flyout;
    }

    /// <summary>
    /// A 44-high full-width row; the active row gets the brand background and full-opacity medium
    /// text, and long titles end in an ellipsis.
    /// </summary>
    internal static Button MakeListRow(string title, bool active, Action onClick)
    {
        var textBlock = new TextBlock
        {
            Text = title, FontSize = 14,
            FontWeight = active ? FontWeight.Medium : FontWeight.Normal,
            Foreground = PlayerColors.White(active ? 1.0 : 0.85),
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
        };
        var button = new Button
        {
            Focusable = false,
            Content = textBlock,
            Background = active ? PlayerColors.Brand : Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(14, 0),
            Height = 44,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// A fixed-size cell with centred text and rounded corners, styled like MakeListRow for the
    /// active state.
    /// </summary>
    internal static Button MakeCell(string title, bool active, double width, double height, Action onClick)
    {
        var textBlock = new TextBlock
        {
            Text = title, FontSize = 13,
            FontWeight = active ? FontWeight.Medium : FontWeight.Normal,
            Foreground = PlayerColors.White(active ? 1.0 : 0.85),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        var button = new Button
        {
            Focusable = false,
            Content = textBlock,
            Width = width, Height = height,
            Background = active ? PlayerColors.Brand : Brushes.Transparent,
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    private static string SubtitleDisplayName(SubtitleTrack track)
    {
        var name = SubtitleTrackLabel.DisplayName(track.Title, track.Language);
        // Falls back to the track's Sid when the display label comes back empty.
        return name.Length > 0 ? name : track.Sid;
    }

    // ===== 顶栏隐藏（3s 静止自动隐藏）=====
    private void ScheduleAutoHide()
    {
        if (_vm is not { } vm) return;
        // Any activity shows the controls and stops the timer first, so each call restarts the
        // full 3 seconds; the timer restarts only when hiding is allowed.
        vm.ControlsVisible = true;
        _autoHideTimer?.Stop();
        if (!CanScheduleAutoHide(vm.EngineState, AnyPopupPresented, _progressBarHovering)) return;
        // Created once and reused on later calls.
        _autoHideTimer ??= CreateAutoHideTimer();
        _autoHideTimer.Start();
    }

    /// <summary>仅在播放中才排定自动隐藏；未播放时保持控件一直可见，
    /// 任一浮层弹出或进度条 hover 时也不自动隐藏。</summary>
    internal static bool CanScheduleAutoHide(EngineState state, bool popupPresented, bool progressBarHovering)
        => state == EngineState.Playing && !popupPresented && !progressBarHovering;

    /// <summary>
    /// Counts the definition menu, tracked flyouts and shortcut help; the drawer and sheet are not
    /// part of this check.
    /// </summary>
    private bool AnyPopupPresented => _definitionMenuPresented
        || _openFlyouts.Count > 0
        || _vm?.ShowShortcutHelp == true;

    private DispatcherTimer CreateAutoHideTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) =>
        {
            // The timer is stopped on each tick so it fires only once per schedule.
            _autoHideTimer?.Stop();
            HideControlsNow();
        };
        return timer;
    }

    internal void HideControlsNow()
    {
        var vm = _vm;
        // The conditions are checked again at fire time, because playback or popups may have
        // changed during the 3 seconds.
        if (vm is null || !CanScheduleAutoHide(vm.EngineState, AnyPopupPresented, _progressBarHovering)) return;
        vm.ControlsVisible = false;
    }

    private void TrackFlyout(Flyout flyout)
    {
        // Opening a flyout stops the timer and forces the controls visible. Closing restarts the
        // timer directly; HideControlsNow checks the conditions again when it fires, so a restart
        // while paused hides nothing.
        flyout.Opened += (_, _) => { _openFlyouts.Add(flyout); _autoHideTimer?.Stop(); if (_vm is not null) _vm.ControlsVisible = true; };
        flyout.Closed += (_, _) => { _openFlyouts.Remove(flyout); _autoHideTimer?.Start(); };
    }

    // ===== 全屏 / 缩放图标 / 双击 =====
    private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;
    internal bool IsFullScreen => HostWindow?.WindowState == WindowState.FullScreen;

    internal void ToggleFullScreen()
    {
        // In the mini player a full-screen request raises MiniPlayerRequested instead of changing
        // the window.
        if (_vm?.IsMiniPlayer == true)
        {
            MiniPlayerRequested?.Invoke();
            return;
        }

        var window = HostWindow;
        if (window is null) return;
        window.WindowState = window.WindowState == WindowState.FullScreen
            ? WindowState.Normal
            : WindowState.FullScreen;
        // The icon and the auto-hide schedule are refreshed after the window state flips.
        UpdateFullScreenIcon();
        ScheduleAutoHide();
    }

    /// <summary>
    /// Picture taps toggle play only with no popup, sheet or drawer open, outside the mini player,
    /// and while playing or paused.
    /// </summary>
    private bool CanTogglePlayFromPicture =>
        !AnyPopupPresented
        && !SheetHost.IsVisible
        && !DrawerHost.IsVisible
        && _vm?.IsMiniPlayer != true
        && (_vm?.EngineState == EngineState.Playing || _vm?.EngineState == EngineState.Paused);

    private void OnPictureTapped(object? sender, TappedEventArgs args)
    {
        if (!CanTogglePlayFromPicture
            || !HitsPictureArea(args.Source))
            return;
        args.Handled = true;
        // Each tap restarts the pending timer; the timer itself is created once and its Tick
        // completes the tap.
        CancelPendingPictureTap();
        if (_pictureTapTimer is null)
        {
            _pictureTapTimer = new DispatcherTimer();
            _pictureTapTimer.Tick += (_, _) => CompletePendingPictureTap();
        }
        // The interval is the platform mouse double-tap time, falling back to 500 ms, so a second
        // tap within it arrives as DoubleTapped and cancels the pending toggle.
        _pictureTapTimer.Interval = Application.Current?.PlatformSettings?
            .GetDoubleTapTime(PointerType.Mouse)
            ?? TimeSpan.FromMilliseconds(500);
        _pictureTapTimer.Start();
    }

    internal void CompletePendingPictureTap()
    {
        // Acts only while the timer is running, so a tap already cancelled by a double tap or a
        // key press never toggles play. The toggle conditions are checked again because an overlay
        // may have opened in the meantime.
        if (_pictureTapTimer is not { IsEnabled: true })
            return;
        CancelPendingPictureTap();
        if (!CanTogglePlayFromPicture)
            return;
        _vm?.TogglePlay();
        ScheduleAutoHide();
    }

    private void CancelPendingPictureTap()
    {
        _pictureTapTimer?.Stop();
    }

    private void OnPictureDoubleTapped(object? sender, TappedEventArgs args)
    {
        // Cancelled before the overlay checks, so the first tap of an ignored double tap still
        // never toggles play.
        CancelPendingPictureTap();
        if (AnyPopupPresented || SheetHost.IsVisible || DrawerHost.IsVisible) return;   // 浮层开着时双击忽略
        if (!HitsPictureArea(args.Source))
            return;
        args.Handled = true;
        if (_vm?.IsMiniPlayer == true)
        {
            MiniPlayerRequested?.Invoke();
        }
        else
        {
            ToggleFullScreen();
        }
    }

    private bool HitsPictureArea(object? source)
    {
        // The source counts as picture when it is RootPanel itself or lies inside VideoHost. The
        // walk up the visual parents stops at RootPanel, so other controls under RootPanel, such
        // as buttons, return false, as does a source that is not a Visual.
        if (ReferenceEquals(source, RootPanel))
            return true;
        var visual = source as Visual;
        while (visual is not null && !ReferenceEquals(visual, RootPanel))
        {
            if (ReferenceEquals(visual, VideoHost))
                return true;
            visual = visual.GetVisualParent();
        }
        return false;
    }

    private void UpdateFullScreenIcon()
    {
        // Full screen shows the zoom-out asset, otherwise the full-screen asset.
        FullScreenIcon.AssetPath = IsFullScreen
            ? "Client/players/video_player/video_zoom_out"
            : "Client/players/video_player/video_full_screen";
    }

    // ===== 键盘快捷键 =====
    private void OnRootKeyDown(object? sender, KeyEventArgs args)
    {
        if (_vm is null) return;
        // The resolver is told whether text is being edited; unresolved keys are left unhandled so
        // they continue to other handlers.
        var resolution = VideoPlayerKeyBindings.Resolve(args.Key, args.KeyModifiers, IsTextEditing());
        if (!resolution.Handled) return;

        args.Handled = true;
        // A handled key cancels any pending single tap so it does not also toggle play.
        CancelPendingPictureTap();
        Execute(resolution);
        ScheduleAutoHide();
    }

    private bool IsTextEditing()
    {
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        // An open add-subtitle picker, a visible sheet, or focus in a TextBox or AutoCompleteBox
        // all count as text editing.
        return (_vm is { ShowAddSubtitlePicker: true })
            || SheetHost.IsVisible
            || focused is TextBox or AutoCompleteBox;
    }
}
