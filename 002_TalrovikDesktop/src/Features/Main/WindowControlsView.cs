/*
 * Draws minimize, maximize and close buttons that act on the window passed to Attach. The view
 * stays hidden until Attach. Attach moves the property-change subscription to the new window and
 * sets visibility from ShouldShow. After that, WindowState changes swap the maximize icon and
 * tooltip, and decoration changes recompute visibility.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Main;

/// <summary>三联按钮（最小化/最大化/关闭）。</summary>
public class WindowControlsView : ContentControl
{
    private readonly Button _minimize;
    private readonly Button _maximize;
    private readonly Button _close;
    private readonly ClientIcon _minimizeIcon;
    private readonly ClientIcon _maximizeIcon;
    private readonly ClientIcon _closeIcon;
    /// <summary>
    /// Null until Attach; every handler checks it, so clicks before Attach do nothing.
    /// </summary>
    private Window? _window;

    public WindowControlsView()
    {
        _minimize = MakeButton("Win/win/window_minimize", out _minimizeIcon);
        _maximize = MakeButton("Win/win/window_maximize", out _maximizeIcon);
        _close = MakeButton("Win/win/window_close", out _closeIcon);
        // The extra class lets styles treat the close button apart from the other two.
        _close.Classes.Add("close");

        _minimize.LocTip("最小化");
        _maximize.LocTip(MaximizeTipValue);
        _close.LocTip("关闭");

        _minimize.Click += OnMinimize;
        _maximize.Click += OnMaximize;
        _close.Click += OnClose;

        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Top,
            Children = { _minimize, _maximize, _close },
        };

        // 起始隐藏，由 Attach 决定是否显示。
        IsVisible = false;
    }

    /// <summary>绑定窗口并决定是否显示：macOS 上不显示；
    /// 窗口使用完整系统装饰且未扩展客户区时也不显示。</summary>
    public void Attach(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Unsubscribing the earlier window keeps its property changes from driving this view after
        // a re-attach.
        if (_window is not null)
            _window.PropertyChanged -= OnWindowPropertyChanged;

        _window = window;
        _window.PropertyChanged += OnWindowPropertyChanged;
        IsVisible = ShouldShow(window);
        // Brings the icon and tooltip in line with the new window's current state.
        RenderMaximizeIcon();
    }

    internal static bool ShouldShow(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Hidden on macOS. Elsewhere it is shown when decorations are not Full or the client area
        // extends into them; Full decorations with the hint false hide it.
        return !OperatingSystem.IsMacOS()
               && (window.WindowDecorations != WindowDecorations.Full || window.ExtendClientAreaToDecorationsHint);
    }

    internal ClientIcon MaximizeIcon => _maximizeIcon;
    /// <summary>
    /// Gives the current asset paths in button order; the maximize entry changes with the window
    /// state.
    /// </summary>
    internal IReadOnlyList<string> IconAssetPaths =>
        [_minimizeIcon.AssetPath!, _maximizeIcon.AssetPath!, _closeIcon.AssetPath!];

    private static Button MakeButton(string assetPath, out ClientIcon icon)
    {
        icon = new ClientIcon { AssetPath = assetPath, Size = 10 };
        icon.Bind(ClientIcon.ForegroundProperty, icon.GetResourceObservable("X115.TextMain"));

        var button = new Button { Width = 46, Height = 32, Content = icon };
        button.Classes.Add("toolbarIcon");
        button.Classes.Add("windowButton");
        return button;
    }

    private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Window.WindowStateProperty)
        {
            RenderMaximizeIcon();
        }
        else if (e.Property == Window.WindowDecorationsProperty || e.Property == Window.ExtendClientAreaToDecorationsHintProperty)
        {
            // Only the two settings that ShouldShow reads trigger a visibility recheck.
            if (_window is not null)
                IsVisible = ShouldShow(_window);
        }
    }

    private void RenderMaximizeIcon()
    {
        // With no window attached this is false, so the maximize asset and tip are used.
        var maximized = _window?.WindowState == WindowState.Maximized;
        _maximizeIcon.AssetPath = maximized ? "Win/win/window_windowed" : "Win/win/window_maximize";
        // 悬浮文案随窗口状态变化：最大化态应为"还原"。
        ToolTip.SetTip(_maximize, MaximizeTipValue());
    }

    /// <summary>
    /// Uses the same state test as RenderMaximizeIcon, so the tip gives the restore text only while
    /// the window is maximized.
    /// </summary>
    private string MaximizeTipValue() =>
        _window?.WindowState == WindowState.Maximized ? L.T("还原") : L.T("最大化");

    private void OnMinimize(object? sender, RoutedEventArgs e)
    {
        if (_window is not null)
            _window.WindowState = WindowState.Minimized;
    }

    private void OnMaximize(object? sender, RoutedEventArgs e)
    {
        if (_window is null) return;
        // Only Maximized goes to Normal; any other state, including Minimized, goes to Maximized.
        _window.WindowState = _window.WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void OnClose(object? sender, RoutedEventArgs e)
        => _window?.Close();
}
