/*
 * Converts floating upload ball display modes to and from their stored strings, and picks the
 * default mode and the offered choices from whether drag watching is supported on this platform.
 * That support flag comes from FileDragWatchers unless overridden for the current async flow
 * through a disposable scope that restores the earlier override. FromStorage turns WhileDragging
 * into Off when dragging is unsupported, so an unusable mode is never returned. The migration
 * derives the mode string from the older boolean setting, but only when the new key is absent.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Talrovik.Desktop.Platform;

namespace Talrovik.Desktop.Features.Transfer;

public static class FloatingBallDisplayModes
{
    private const string DragValue = "drag";
    private const string AlwaysValue = "always";
    private const string OffValue = "off";
    /// <summary>
    /// AsyncLocal confines an override to the current async flow and its children; null means no
    /// override is active.
    /// </summary>
    private static readonly AsyncLocal<bool?> SupportsWhileDraggingOverride = new();

    public static bool SupportsWhileDragging => SupportsWhileDraggingOverride.Value ?? FileDragWatchers.SupportsCurrentPlatform;

    /// <summary>
    /// Each scope restores the value it saw when created, so nested overrides must be disposed in
    /// reverse order to unwind correctly.
    /// </summary>
    internal static IDisposable OverrideWhileDraggingSupport(bool supported)
    {
        var previous = SupportsWhileDraggingOverride.Value;
        SupportsWhileDraggingOverride.Value = supported;
        return new SupportOverrideScope(previous);
    }

    public static IReadOnlyList<FloatingBallDisplayMode> Available => SupportsWhileDragging
        ? new[] { FloatingBallDisplayMode.WhileDragging, FloatingBallDisplayMode.Always, FloatingBallDisplayMode.Off }
        : new[] { FloatingBallDisplayMode.Always, FloatingBallDisplayMode.Off };

    public static FloatingBallDisplayMode DefaultMode =>
        SupportsWhileDragging ? FloatingBallDisplayMode.WhileDragging : FloatingBallDisplayMode.Off;

    public static string ToStorage(FloatingBallDisplayMode mode) => mode switch
    {
        FloatingBallDisplayMode.WhileDragging => DragValue,
        FloatingBallDisplayMode.Always => AlwaysValue,
        _ => OffValue
    };

    public static FloatingBallDisplayMode FromStorage(string? raw)
    {
        // Null, empty or unknown strings fall back to DefaultMode rather than throwing.
        FloatingBallDisplayMode parsed = raw switch
        {
            DragValue => FloatingBallDisplayMode.WhileDragging,
            AlwaysValue => FloatingBallDisplayMode.Always,
            OffValue => FloatingBallDisplayMode.Off,
            _ => DefaultMode
        };
        // For example, a stored "drag" read where dragging is unsupported yields Off.
        return parsed == FloatingBallDisplayMode.WhileDragging && !SupportsWhileDragging
            ? FloatingBallDisplayMode.Off
            : parsed;
    }

    /// <summary>
    /// A missing key defaults to "drag", which FromStorage then turns into Off when dragging is
    /// unsupported.
    /// </summary>
    public static FloatingBallDisplayMode Current(SettingsStore settings) =>
        FromStorage(settings.GetString("floatingUploadBallMode", DragValue));

    /// <summary>
    /// Any mode other than the first two gets the Off key, matching the fallback in ToStorage.
    /// </summary>
    public static string LocalizationKey(FloatingBallDisplayMode mode) => mode switch
    {
        FloatingBallDisplayMode.WhileDragging => "Settings_Transfer_FloatingBallWhileDragging",
        FloatingBallDisplayMode.Always => "Settings_Transfer_FloatingBallAlways",
        _ => "Settings_Transfer_FloatingBallOff"
    };

    private sealed class SupportOverrideScope : IDisposable
    {
        private readonly bool? previous;

        public SupportOverrideScope(bool? previous) => this.previous = previous;

        public void Dispose() => SupportsWhileDraggingOverride.Value = previous;
    }
}

public static class FloatingBallModeMigration
{
    public static void RunIfNeeded(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // An existing mode key always wins, and without the old key there is nothing to migrate;
        // the old key is left in place.
        if (settings.ContainsKey("floatingUploadBallMode")) return;
        if (!settings.ContainsKey("floatingUploadBallEnabled")) return;
        FloatingBallDisplayMode mode = settings.GetBool("floatingUploadBallEnabled", false)
            ? FloatingBallDisplayMode.WhileDragging
            : FloatingBallDisplayMode.Off;
        settings.SetString("floatingUploadBallMode", FloatingBallDisplayModes.ToStorage(mode));
    }
}
