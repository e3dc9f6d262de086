using System;
using Talrovik.Desktop.Platform.DragDrop;

namespace Talrovik.Desktop.Platform;

/// <summary>
/// Chooses the drag watcher by platform: Windows always gets one, Linux only under an X11 session,
/// and every other case gets none.
/// </summary>
public static class FileDragWatchers
{
    public static bool SupportsCurrentPlatform =>
        OperatingSystem.IsWindows() || IsLinuxX11Session;

    public static IFileDragWatcher? Create(Action<bool> onChange)
    {
        ArgumentNullException.ThrowIfNull(onChange);

        if (OperatingSystem.IsWindows())
            return new WindowsFileDragWatcher(onChange);
        // Wayland and other non-X11 sessions return null, so callers must handle a missing
        // watcher.
        if (!IsLinuxX11Session)
            return null;
        return new X11FileDragWatcher(onChange);
    }

    // Judged once, when the app first asks at start-up: a web window later starts GTK, and Avalonia
    // then puts a fake WAYLAND_DISPLAY into this process's environment.
    private static readonly bool IsLinuxX11Session =
        OperatingSystem.IsLinux() &&
        IsX11Session(
            Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"),
            Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"),
            Environment.GetEnvironmentVariable("DISPLAY"));

    internal static bool IsX11Session(string? sessionType, string? waylandDisplay, string? display)
    {
        // DISPLAY is the X11 client precondition.
        if (string.IsNullOrEmpty(display))
            return false;
        // A set WAYLAND_DISPLAY means an XWayland session even when DISPLAY is present, so it
        // counts as not X11.
        if (!string.IsNullOrEmpty(waylandDisplay))
            return false;

        // A null or unknown session type still counts as X11 once DISPLAY is set and
        // WAYLAND_DISPLAY is empty.
        return !string.Equals(
            sessionType,
            "wayland",
            StringComparison.OrdinalIgnoreCase);
    }
}
