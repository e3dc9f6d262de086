using Avalonia;
using Avalonia.Controls;

namespace Talrovik.Desktop.Features.Main;

/// <summary>
/// Persists the main window's size, position and maximised state in the settings store.
/// </summary>
internal static class MainWindowGeometry
{
    /// <summary>
    /// The draggable title strip of the main window. A restored position is only accepted
    /// when this strip lands on a monitor, so the window can never restore its title bar
    /// off every display.
    /// </summary>
    private const int TitleStripWidth = 160;
    private const int TitleStripHeight = 40;

    /// <summary>
    /// Wires <paramref name="window"/> to <paramref name="settings"/>: applies the
    /// remembered size and position before the window is first shown, then records every
    /// later move and resize.
    /// </summary>
    public static void Attach(Window window, SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(settings);

        // Restore runs before any handler below is attached, so applying the stored size and
        // position is not itself recorded back as a change.
        Restore(window, settings);

        // Record the position only once the window is open, so nothing records
        // mid-startup geometry.
        var opened = false;
        window.Opened += (_, _) => opened = true;

        window.PositionChanged += (_, args) =>
        {
            // Moves while maximised are skipped, so the stored corner stays the restored window's
            // corner.
            if (opened && window.WindowState == WindowState.Normal)
            {
                RememberPosition(settings, args.Point);
            }
        };
        window.Resized += (_, args) =>
        {
            // Only user drags are stored; resizes from layout, code or maximising leave the
            // remembered size alone.
            if (args.Reason == WindowResizeReason.User && window.WindowState == WindowState.Normal)
            {
                RememberSize(settings, args.ClientSize);
            }
        };
        window.PropertyChanged += (_, args) =>
        {
            if (args.Property == Window.WindowStateProperty)
            {
                // Fires for every state change, minimising included; RememberMaximized ignores
                // that case.
                RememberMaximized(settings, window.WindowState);
            }
        };

        // Flush once more at close, so the last recorded frame is written.
        window.Closing += (_, _) => settings.Flush();
    }

    private static void Restore(Window window, SettingsStore settings)
    {
        // The size is capped to the current monitor, while the position is checked against every
        // monitor.
        if (TryReadSize(settings, WorkingAreaOf(window)) is { } size)
        {
            window.Width = size.Width;
            window.Height = size.Height;
        }
        if (TryReadPosition(settings, WorkingAreasOf(window)) is { } position)
        {
            window.Position = position;
        }
        // Applied after size and position, so those remain the normal-state frame the window
        // returns to when un-maximised.
        if (settings.GetBool("mainWindowMaximized", @default: false))
        {
            window.WindowState = WindowState.Maximized;
        }
    }

    /// <summary>
    /// The remembered size, or null when either axis was never saved (NaN fallback) or is
    /// not a positive finite value. Each axis is raised to at least 1000 x 640 and, when
    /// <paramref name="workingArea"/> is known and larger than that minimum, capped to it.
    /// A null <paramref name="workingArea"/> (unknown geometry) applies no cap.
    /// </summary>
    internal static Size? TryReadSize(SettingsStore settings, Size? workingArea)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // NaN marks an axis never saved; IsUsable rejects it along with zero, negative and
        // infinite values.
        var width = settings.GetDouble("mainWindowWidth", double.NaN);
        var height = settings.GetDouble("mainWindowHeight", double.NaN);
        if (!IsUsable(width) || !IsUsable(height))
        {
            return null;
        }
        // The cap applies only above the minimum because Math.Clamp throws when max is below min.
        // Example: a 1920 x 1040 area and a stored 2500 x 500 give 1920 x 640; an 800-wide area
        // gives no width cap, so width stays at least 1000.
        var maxWidth = workingArea is { Width: > 1000 } ? workingArea.Value.Width : double.MaxValue;
        var maxHeight = workingArea is { Height: > 640 } ? workingArea.Value.Height : double.MaxValue;
        return new Size(Math.Clamp(width, 1000, maxWidth), Math.Clamp(height, 640, maxHeight));
    }

    /// <summary>
    /// Records the window's normal-state client size (never called while maximised, so the
    /// stored frame is always the restored size). Sizes below 1000 x 640 are ignored.
    /// </summary>
    internal static void RememberSize(SettingsStore settings, Size size)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Uses the same 1000 x 640 floor as TryReadSize, so a stored size never needs raising on
        // read.
        if (!IsUsable(size.Width) || !IsUsable(size.Height) || size.Width < 1000 || size.Height < 640)
        {
            return;
        }
        settings.SetDouble("mainWindowWidth", size.Width);
        settings.SetDouble("mainWindowHeight", size.Height);
    }

    /// <summary>
    /// Records whether the window is maximized, so the next launch restores it in its
    /// maximised state. Minimising leaves the stored flag unchanged.
    /// </summary>
    internal static void RememberMaximized(SettingsStore settings, WindowState state)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (state == WindowState.Minimized)
        {
            return;
        }
        settings.SetBool("mainWindowMaximized", state == WindowState.Maximized);
    }

    /// <summary>
    /// The remembered top-left corner, or null when it was never saved or
    /// <paramref name="screenWorkingAreas"/> proves the window's title strip lands on no
    /// monitor. When the monitors are unknown (empty list) the remembered coordinates
    /// are returned as-is.
    /// </summary>
    internal static PixelPoint? TryReadPosition(
        SettingsStore settings,
        IReadOnlyList<PixelRect> screenWorkingAreas)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(screenWorkingAreas);

        // The int.MinValue fallback marks an axis that was never saved.
        var x = settings.GetInt("mainWindowX", int.MinValue);
        var y = settings.GetInt("mainWindowY", int.MinValue);
        if (x == int.MinValue || y == int.MinValue)
        {
            return null;
        }
        if (screenWorkingAreas.Count > 0)
        {
            // Example: a saved corner of (-200, 100) makes a strip spanning x -200 to -40, which
            // misses a monitor starting at x 0, so the position is dropped.
            var titleStrip = new PixelRect(x, y, TitleStripWidth, TitleStripHeight);
            var onScreen = screenWorkingAreas.Any(area => area.Intersects(titleStrip));
            if (!onScreen)
            {
                return null;
            }
        }
        return new PixelPoint(x, y);
    }

    /// <summary>Records the window's normal-state top-left corner.</summary>
    internal static void RememberPosition(SettingsStore settings, PixelPoint position)
    {
        ArgumentNullException.ThrowIfNull(settings);

        settings.SetInt("mainWindowX", position.X);
        settings.SetInt("mainWindowY", position.Y);
    }

    private static bool IsUsable(double value) => double.IsFinite(value) && value > 0;

    /// <summary>
    /// The working area of the window's current monitor (or the primary one), in Avalonia
    /// logical units (the same unit as <see cref="Window.Width"/> and <see cref="Window.Height"/>),
    /// or null when the monitors are unknown. The restore caps the remembered size to it.
    /// </summary>
    private static Size? WorkingAreaOf(Window window)
    {
        // Falls back to the primary monitor when the window's own monitor is not known.
        Avalonia.Platform.Screen? screen = window.Screens?.ScreenFromWindow(window) ?? window.Screens?.Primary;
        if (screen is null)
        {
            return null;
        }
        // A non-positive scaling is treated as 1 to avoid dividing by zero. Example: 2880 x 1750
        // pixels at scaling 2 give 1440 x 875.
        var scale = screen.Scaling > 0 ? screen.Scaling : 1d;
        return new Size(screen.WorkingArea.Width / scale, screen.WorkingArea.Height / scale);
    }

    /// <summary>
    /// Physical pixels, the same unit as Window.Position. With no Screens the list is empty and the
    /// position check is skipped.
    /// </summary>
    private static PixelRect[] WorkingAreasOf(Window window) =>
        window.Screens?.All.Select(static screen => screen.WorkingArea).ToArray()
        ?? [];
}
