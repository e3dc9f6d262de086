/*
 * Turns download, upload and extract completion events into notifications. Each handler asks the
 * planner for a notification, and Dispatch passes any non-null result to the notifier without
 * awaiting it. The planner holds the preferences and falls back to the fixed defaults when none
 * are given. Handlers return before the notification is shown, and errors from the notifier never
 * reach the caller.
 */
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Upload;

namespace Talrovik.Desktop.Platform.Notifications;

/// 传输完成事件适配器。把 task/group completion 映射成平台无关的 SystemNotification，
/// 再交给 ISystemNotifier。任何失败都吞掉，不影响传输。
public sealed class TransferCompletionNotifier
{
    private readonly ISystemNotifier _notifier;

    public TransferCompletionNotifier(ISystemNotifier notifier, INotificationPreferences? preferences = null)
    {
        _notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
        Planner = new TransferNotificationPlanner(preferences ?? DefaultNotificationPreferences.Instance);
    }

    public TransferNotificationPlanner Planner { get; }

    public void HandleDownloadCompleted(DownloadTaskState task)
    {
        ArgumentNullException.ThrowIfNull(task);
        Dispatch(Planner.PlanTaskCompleted(TransferNotificationKind.DownloadCompleted, task.FileName, task.GroupId));
    }

    public void HandleDownloadGroupFinished(DownloadGroupCompletion completion)
    {
        ArgumentNullException.ThrowIfNull(completion);
        // Download groups are always passed as successful, so a finished download group produces a
        // notification whenever notifications are enabled. Upload groups pass their own outcome.
        Dispatch(Planner.PlanGroupFinished(
            TransferNotificationKind.DownloadCompleted,
            completion.GroupId,
            completion.GroupName,
            true));
    }

    public void HandleUploadCompleted(UploadTaskState task)
    {
        ArgumentNullException.ThrowIfNull(task);
        Dispatch(Planner.PlanTaskCompleted(TransferNotificationKind.UploadCompleted, task.FileName, task.GroupId));
    }

    public void HandleUploadGroupFinished(UploadGroupCompletion completion)
    {
        ArgumentNullException.ThrowIfNull(completion);
        Dispatch(Planner.PlanGroupFinished(
            TransferNotificationKind.UploadCompleted,
            completion.GroupId,
            completion.GroupName,
            completion.IsSuccessful));
    }

    public void HandleExtractCompleted(string? fileName)
    {
        Dispatch(Planner.PlanExtractCompleted(fileName));
    }

    private void Dispatch(SystemNotification? notification)
    {
        if (notification is null) return;
        try
        {
            // The continuation runs only when the show task faults. Reading t.Exception marks the
            // fault as observed, so it is not reported as an unobserved task exception. The catch
            // below handles exceptions that ShowAsync throws synchronously.
            _notifier.ShowAsync(notification).ContinueWith(
                static t => t.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled,
                TaskScheduler.Default);
        }
        catch (Exception)
        {
            // 通知失败不影响传输
        }
    }
}
