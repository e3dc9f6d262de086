/*
 * Connects one TransferCompletionNotifier to every completion source: the transfer host's events
 * and the download and upload engines' delegate hooks. For the engines, Append chains the notifier
 * after any handler already present instead of replacing it, so earlier subscribers keep running.
 */
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Upload;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Platform.Notifications;

namespace Talrovik.Desktop;

/// <summary>
/// 传输完成通知的接线编排：传输宿主与下载 / 上传引擎的完成钩子都接到同一个
/// <see cref="TransferCompletionNotifier"/>。
/// </summary>
public static class TransferNotificationWiring
{
    /// <summary>
    /// 把 <paramref name="addition"/> 追加到委托的<b>现有</b>值之后（值为 null 时退化为赋值）。
    /// </summary>
    public static Action<T>? Append<T>(Action<T>? existing, Action<T> addition)
    {
        ArgumentNullException.ThrowIfNull(addition);
        // Delegate.Combine keeps invocation order, so with existing handler A and addition B the
        // hook calls A and then B. Each call adds another entry, so attaching the same notifier
        // twice notifies twice.
        return existing is null ? addition : (Action<T>)Delegate.Combine(existing, addition);
    }

    /// <summary>把通知器挂到下载引擎的两个钩子。</summary>
    public static void Attach(TransferCompletionNotifier notifier, DownloadEngine engine)
    {
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(engine);
        // Writing Append's result back to the property is what preserves existing handlers.
        // Assigning the notifier method directly would discard them.
        engine.OnCompleted = Append(engine.OnCompleted, notifier.HandleDownloadCompleted);
        engine.OnGroupFinished = Append(engine.OnGroupFinished, notifier.HandleDownloadGroupFinished);
    }

    /// <summary>把通知器挂到上传引擎的两个钩子。</summary>
    public static void Attach(TransferCompletionNotifier notifier, UploadEngine engine)
    {
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(engine);
        engine.OnCompleted = Append(engine.OnCompleted, notifier.HandleUploadCompleted);
        engine.OnGroupFinished = Append(engine.OnGroupFinished, notifier.HandleUploadGroupFinished);
    }

    /// <summary>把通知器挂到传输宿主的四个事件。</summary>
    public static void Attach(TransferCompletionNotifier notifier, TransferHost host)
    {
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(host);
        // These += subscriptions also append to existing handlers, and nothing here detaches them
        // again.
        host.DownloadCompleted += notifier.HandleDownloadCompleted;
        host.DownloadGroupFinished += notifier.HandleDownloadGroupFinished;
        host.UploadCompleted += notifier.HandleUploadCompleted;
        host.UploadGroupFinished += notifier.HandleUploadGroupFinished;
    }
}
