/*
 * Raises the Windows timer resolution to 1 ms in Enter and releases it in Exit; each Enter should
 * be paired with an Exit, and both do nothing on other platforms.
 */
using System.Runtime.InteropServices;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Requests 1 ms periodic timer resolution on Windows.
/// </summary>
internal static class MediaTimerResolution
{
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod")]
    private static extern uint timeBeginPeriod(uint uMilliseconds);

    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod")]
    private static extern uint timeEndPeriod(uint uMilliseconds);

    public static void Enter()
    {
        if (!OperatingSystem.IsWindows()) return;
        // Any exception from the native call is swallowed and its return code ignored.
        try { timeBeginPeriod(1); }
        catch (Exception) { }
    }

    public static void Exit()
    {
        if (!OperatingSystem.IsWindows()) return;
        try { timeEndPeriod(1); }
        catch (Exception) { }
    }
}
