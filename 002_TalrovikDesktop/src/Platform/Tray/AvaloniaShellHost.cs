using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Talrovik.Desktop.Platform.Tray;

/// <summary>The main window and app lifetime behind the close-action and tray commands.</summary>
public sealed class AvaloniaShellHost : IShellHost
{
    private readonly Window _mainWindow;
    private readonly IClassicDesktopStyleApplicationLifetime _lifetime;
    private readonly Func<Window?> _presentCurrentRoot;

    public AvaloniaShellHost(Window mainWindow, IClassicDesktopStyleApplicationLifetime lifetime, Func<Window?> presentCurrentRoot)
    {
        _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
        _lifetime = lifetime ?? throw new ArgumentNullException(nameof(lifetime));
        _presentCurrentRoot = presentCurrentRoot ?? throw new ArgumentNullException(nameof(presentCurrentRoot));
    }

    /// <summary>
    /// The lifetime's main window can be replaced after startup. The window given to the
    /// constructor is only the fallback.
    /// </summary>
    private Window Current => _lifetime.MainWindow ?? _mainWindow;

    public void HideToTray() => Current.Hide();

    public void MinimizeToTaskbar() => Current.WindowState = WindowState.Minimized;

    public void ShowAndActivate()
    {
        // presentCurrentRoot may return null, and then the current main window is shown instead.
        var window = _presentCurrentRoot() ?? Current;
        if (!window.IsVisible) window.Show();
        // Show does not restore a minimized window, so the state is reset before Activate.
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    public void Quit() => _lifetime.Shutdown();
}
