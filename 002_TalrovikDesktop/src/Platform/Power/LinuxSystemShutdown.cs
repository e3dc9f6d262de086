/*
 * Requests power-off by starting systemctl with the poweroff argument directly, without a shell.
 */
using System.Diagnostics;

namespace Talrovik.Desktop.Platform.Power;

/// Linux 实现：通过 systemd 的 systemctl 关机。
/// 失败时返回 false。
internal sealed class LinuxSystemShutdown : ISystemShutdown
{
    public bool RequestShutdown()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "systemctl",
                UseShellExecute = false,
                RedirectStandardError = true
            };
            psi.ArgumentList.Add("poweroff");
            using var proc = Process.Start(psi);
            if (proc is null) return false;
            // Waits at most 5 seconds. The result is true only if the process exited within that
            // time with code 0, so a slow or failing command counts as failure. Start errors are
            // written to stderr and also return false.
            proc.WaitForExit(5_000);
            return proc.HasExited && proc.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[shutdown] systemctl poweroff 失败：{ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
