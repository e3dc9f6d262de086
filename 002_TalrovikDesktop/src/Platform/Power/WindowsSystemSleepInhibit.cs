/*
 * Picks a sleep inhibitor for the platform: on Windows, one that calls SetThreadExecutionState;
 * elsewhere, a shared instance that ignores every call.
 */
using System.Runtime.InteropServices;

namespace Talrovik.Desktop.Platform.Power;

public static class SystemSleepInhibitor
{
    public static ISystemSleepInhibitor Create()
    {
        if (OperatingSystem.IsWindows()) return new WindowsSystemSleepInhibitor();
        return NoOpSystemSleepInhibitor.Instance;
    }
}

public sealed class NoOpSystemSleepInhibitor : ISystemSleepInhibitor
{
    public static readonly NoOpSystemSleepInhibitor Instance = new();

    private NoOpSystemSleepInhibitor()
    {
    }

    public void SetActive(bool active)
    {
    }
}

internal sealed class WindowsSystemSleepInhibitor : ISystemSleepInhibitor, IDisposable
{
    private bool _active;

    public void SetActive(bool active)
    {
        // A call that repeats the current state returns at once, without calling the API.
        if (_active == active) return;

        // Active keeps both the system and the display awake until the state changes again.
        // Inactive passes Continuous alone, which clears the earlier requirements.
        ExecutionState state = active
            ? ExecutionState.Continuous | ExecutionState.SystemRequired | ExecutionState.DisplayRequired
            : ExecutionState.Continuous;
        // The API returns 0 on failure. _active is updated only after a successful call, so a
        // failed call keeps the old value and can be repeated.
        if (SetThreadExecutionState(state) == 0)
        {
            throw new InvalidOperationException($"SetThreadExecutionState failed: {Marshal.GetLastWin32Error()}");
        }

        _active = active;
    }

    public void Dispose()
    {
        SetActive(false);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);

    [Flags]
    private enum ExecutionState : uint
    {
        SystemRequired = 0x00000001,
        DisplayRequired = 0x00000002,
        Continuous = 0x80000000
    }
}
