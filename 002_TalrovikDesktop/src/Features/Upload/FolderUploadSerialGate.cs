namespace Talrovik.Desktop.Features.Upload;

/// <summary>
/// Single, group-level serial gate for folder-upload directory resolution:
/// at most <see cref="MaxConcurrentOrchestrations"/> orchestration runs
/// folder I/O at a time, FIFO. It is orthogonal to the file pipeline's
/// upload-slot scheduler — once folder I/O finishes, the items still upload
/// in parallel up to the configured limit. A waiter's cancellation token
/// lets group cancellation unblock a wait without holding the gate.
/// </summary>
public sealed class FolderUploadSerialGate
{
    /// <summary>
    /// The SDD 6.3 limit: the folder upload does not add folder-I/O
    /// concurrency on top of the file-upload limit.
    /// </summary>
    public const int MaxConcurrentOrchestrations = 1;

    private readonly Lock _sync = new();
    /// <summary>
    /// Waiters are served in the order they arrive; each one is completed at most once, either with
    /// the gate or as cancelled.
    /// </summary>
    private readonly Queue<TaskCompletionSource> _waiters = [];
    private bool _occupied;

    /// <summary>
    /// Run <paramref name="job"/> while holding the gate, releasing it when
    /// the job finishes or faults. A waiter cancelled via
    /// <paramref name="ct"/> propagates <see cref="OperationCanceledException"/>
    /// and never holds the gate.
    /// </summary>
    public async Task<T> RunAsync<T>(
        Func<Task<T>> job, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(job);
        await AcquireAsync(ct).ConfigureAwait(false);
        try
        {
            return await job().ConfigureAwait(false);
        }
        finally
        {
            Release();
        }
    }

    private async Task AcquireAsync(CancellationToken ct)
    {
        TaskCompletionSource waiter;
        using (_sync.EnterScope())
        {
            if (!_occupied)
            {
                _occupied = true;
                return;
            }
            // Continuations run asynchronously, so the job that receives the gate does not run
            // inside Release while the lock is held.
            waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiters.Enqueue(waiter);
        }
        try
        {
            await waiter.Task.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancelled waiter that still received the gate passes it on.
            if (!waiter.TrySetCanceled(ct)) Release();
            throw;
        }
    }

    private void Release()
    {
        using var _ = _sync.EnterScope();
        // Waiters that were already cancelled fail TrySetResult and are skipped, so the gate goes
        // to the next live waiter.
        while (_waiters.TryDequeue(out var waiter))
        {
            if (waiter.TrySetResult()) return; // gate handed to the waiter
        }
        // The gate becomes free only when no live waiter is left to take it over.
        _occupied = false;
    }
}
