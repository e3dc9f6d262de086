/*
 * Awaits a UI task and hands any exception to CrashLog under the given area name instead of
 * rethrowing it.
 */
using System;
using System.Threading.Tasks;

namespace Talrovik.Desktop.Platform;

internal static class UiAsyncGuard
{
    public static async Task RunAsync(string area, Func<Task> action)
    {
        try
        {
            await action().ConfigureAwait(true);
        }
        catch (Exception e)
        {
            CrashLog.Record(area, e);
        }
    }
}
