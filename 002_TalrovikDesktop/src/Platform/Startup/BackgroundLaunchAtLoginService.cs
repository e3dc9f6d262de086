/*
 * Runs a synchronous launch-at-login service on the thread pool, one operation at a time. A
 * single-slot semaphore serializes GetIsEnabledAsync and ApplyAsync, and both refresh a cached
 * flag that IsEnabled returns without calling the inner service. Register and Unregister start
 * ApplyAsync and discard its outcome. After Dispose, the async calls fault with
 * ObjectDisposedException, which Register and Unregister swallow.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Talrovik.Desktop.Features.Settings;

namespace Talrovik.Desktop.Platform.Startup;

/// <summary>
/// Background-thread adapter that keeps startup registration access off
/// the UI thread for all production reads and writes.
/// </summary>
public sealed class BackgroundLaunchAtLoginService : IAsyncLaunchAtLoginService, ILaunchAtLoginService, IDisposable
{
    private readonly ILaunchAtLoginService _inner;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Holds 1 for enabled and 0 for disabled, so Volatile can read and write it across threads. It
    /// changes only after a completed inner read or write.
    /// </summary>
    private int _lastKnownEnabled;
    private int _disposed;

    public BackgroundLaunchAtLoginService(ILaunchAtLoginService inner, bool initialState = false)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
        _lastKnownEnabled = initialState ? 1 : 0;
    }

    /// <summary>
    /// Last persisted state observed by this adapter. UI must use the async read
    /// before displaying or mutating the checkbox.
    /// </summary>
    public bool IsEnabled => Volatile.Read(ref _lastKnownEnabled) != 0;

    /// <summary>
    /// Returns before the write happens. Any failure is dropped by Observe, so IsEnabled keeps its
    /// previous value.
    /// </summary>
    public void Register() => Observe(ApplyAsync(true));

    public void Unregister() => Observe(ApplyAsync(false));

    public async Task<bool> GetIsEnabledAsync(CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The read runs while the gate is held, so it cannot interleave with a write from
            // ApplyAsync.
            var enabled = await Task.Run(() => _inner.IsEnabled, ct)
                .ConfigureAwait(false);
            Volatile.Write(ref _lastKnownEnabled, enabled ? 1 : 0);
            return enabled;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ApplyAsync(bool enabled, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await Task.Run(() =>
            {
                if (enabled)
                    _inner.Register();
                else
                    _inner.Unregister();
                // This is set only after Register or Unregister returns. If the inner call throws,
                // the cached state is left as it was and the awaiter gets the exception.
                Volatile.Write(ref _lastKnownEnabled, enabled ? 1 : 0);
            }, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        DisposeGateWhenIdleAsync(_gate);
    }

    private static async Task DisposeGateWhenIdleAsync(SemaphoreSlim gate)
    {
        // Taking the gate first lets any in-flight read or write finish before the semaphore is
        // disposed.
        await gate.WaitAsync().ConfigureAwait(false);
        gate.Release();
        gate.Dispose();
    }

    private static void Observe(Task task) => IgnoreFailureAsync(task);
    private static async Task IgnoreFailureAsync(Task task)
    {
        try
        {
            // Awaiting here observes the task's exception, which the empty catch then drops.
            await task.ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }
}
