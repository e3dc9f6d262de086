/*
 * Runs association operations one after another. With deferral off, Enqueue calls the action
 * inline on the caller's thread. With deferral on, each action is chained onto the previous task
 * on the thread pool, so actions run in the order they were queued. An exception in one action is
 * swallowed, so the chain is never broken.
 */
namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 串行化文件/协议关联操作：生产实现把磁盘与注册表 I/O 排到后台，UI 线程永不等待；
/// 测试（<c>deferOperations: false</c>）保持同步，注册器在调用返回时即可观察。
/// 后台失败被忽略，由下一次登记状态刷新负责做出真实判定。
/// </summary>
internal sealed class DeferredOperationQueue
{
    private readonly bool _deferOperations;
    private readonly Lock _gate = new();

    /// <summary>Task.ContinueWith 保证续接按入队顺序串行执行。</summary>
    private Task _pending = Task.CompletedTask;

    public DeferredOperationQueue(bool deferOperations)
    {
        _deferOperations = deferOperations;
    }

    internal void Enqueue(Action operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (!_deferOperations)
        {
            operation();
            return;
        }

        var start = static (Task _, object? state) =>
        {
            try
            {
                ((Action)state!)();
            }
            catch
            {
                // 桌面集成是 best-effort：系统关联真实状态交给下一次集成状态刷新报告。
            }
        };

        lock (_gate)
        {
            // Reassigning _pending under the lock makes each new continuation wait for the most
            // recent one. The operation is passed as state, so the static lambda captures nothing.
            _pending = _pending.ContinueWith(
                start,
                operation,
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default);
        }
    }
}
