/*
 * Asks Windows to power off immediately by running the shutdown command with no window. It returns
 * true only if the process exits with code 0 within five seconds.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace Talrovik.Desktop.Platform.Power;

/// <summary>Windows 关机：调用系统 <c>shutdown /s /t 0</c>。</summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsSystemShutdown : ISystemShutdown
{
    public bool RequestShutdown()
    {
        try
        {
            var psi = new ProcessStartInfo { FileName = "shutdown", UseShellExecute = false, CreateNoWindow = true };
            psi.ArgumentList.Add("/s");
            psi.ArgumentList.Add("/t");
            psi.ArgumentList.Add("0");
            using var proc = Process.Start(psi);
            if (proc is null) return false;
            // If the process is still running after 5 000 ms, HasExited is false and the result is
            // false.
            proc.WaitForExit(5_000);
            return proc.HasExited && proc.ExitCode == 0;
        }
        catch (Exception ex)
        {
            // Start failures are written to stderr and reported as false rather than thrown.
            Console.Error.WriteLine($"[shutdown] shutdown /s 失败：{ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
