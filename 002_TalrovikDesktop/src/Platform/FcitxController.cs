namespace Talrovik.Desktop.Platform;

using System.Collections.Generic;
using System.Linq;
using Talrovik.Desktop.Platform.DBus;
using Tmds.DBus.Protocol;

/// <summary>
/// Fcitx5 Controller1 (fcitx5's internal D-Bus controller, served on the main bus).
/// fcitx5 creates a new input context only for its best-matching focus group — x11 groups
/// for normal X11 clients, wayland groups for Wayland clients — and the match is decided by
/// the display hint at context creation time. A client that is X11 in practice (compositors
/// serving Xwayland) can be rejected on a wayland-only hint; asking the controller to attach
/// one of its displays to an existing real focus group restores the match.
/// </summary>
internal static class FcitxController
{
    public const string ServiceName = "org.fcitx.Fcitx5";
    public const string ObjectPath = "/controller";

    // One focus group per DebugInfo entry, rendered as `Group [x11:<display>]: ...`
    // (fcitx5/src/controller/controller1.cpp).
    private const string GroupLinePrefix = "Group [";
    private const string X11DisplayPrefix = "x11:";

    /// <summary>
    /// Null covers every failure, including fcitx not running, so callers cannot tell an
    /// unreachable controller from a failed call.
    /// </summary>
    public static async Task<string?> DebugInfoAsync(DBusConnection connection)
    {
        try
        {
            var controller = new Controller1(connection, ServiceName, ObjectPath);
            return await controller.DebugInfoAsync();
        }
        catch (Exception)
        {
            // Older fcitx5 without the Controller1 interface, or fcitx not running at all.
            return null;
        }
    }

    /// <summary>Create and attach an x11 input method context for `display` (controller1.cpp OpenX11Connection).</summary>
    public static async Task<(bool Opened, string? Error)> OpenX11ConnectionAsync(DBusConnection connection, string display)
    {
        try
        {
            var controller = new Controller1(connection, ServiceName, ObjectPath);
            await controller.OpenX11ConnectionAsync(display);
            return (true, null);
        }
        catch (Exception ex)
        {
            // Failures come back as a value instead of throwing; the caller only logs the error
            // and then re-reads the focus groups.
            return (false, Summarize(ex));
        }
    }

    private static string Summarize(Exception ex)
    {
        // Line breaks are flattened so the error fits on one diagnostic line; a blank message
        // falls back to the exception type name.
        var message = ex.Message.Replace('\n', ' ').Replace('\r', ' ').Trim();
        return message.Length > 0 ? message : ex.GetType().Name;
    }

    /// <summary>True when any focus group is an x11 group ("x11:&lt;display&gt;").</summary>
    internal static bool HasX11FocusGroup(string debugInfo) =>
        EnumerateGroupDisplays(debugInfo).Any(d => d.StartsWith(X11DisplayPrefix, StringComparison.Ordinal));

    /// <summary>One-line summary of the focus groups fcitx reported, for the diagnostic log.</summary>
    internal static string SummarizeGroups(string debugInfo)
    {
        var displays = EnumerateGroupDisplays(debugInfo).ToList();
        return displays.Count == 0 ? "groups=(none)" : "groups=" + string.Join(",", displays);
    }

    private static IEnumerable<string> EnumerateGroupDisplays(string debugInfo)
    {
        // Null or empty input yields no displays, so HasX11FocusGroup is false and SummarizeGroups
        // gives "groups=(none)".
        if (string.IsNullOrEmpty(debugInfo))
        {
            yield break;
        }

        foreach (var rawLine in debugInfo.Split('\n'))
        {
            // Lines are trimmed first, so indented group lines still match the prefix.
            var line = rawLine.Trim();
            if (!line.StartsWith(GroupLinePrefix, StringComparison.Ordinal))
            {
                continue;
            }

            var close = line.IndexOf(']', GroupLinePrefix.Length);
            // Skips lines with no ']' (IndexOf gives -1) and empty brackets; "Group [x11::0]: ..."
            // yields "x11::0".
            if (close > GroupLinePrefix.Length)
            {
                yield return line[GroupLinePrefix.Length..close];
            }
        }
    }
}
