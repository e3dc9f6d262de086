/*
 * Decides whether a completion event becomes a notification and builds it. A task that belongs to
 * a group is skipped so that only the group's notification appears, and unsuccessful groups are
 * skipped too. Nothing is produced when the done switch is off. Compose picks the title, launch
 * URI and icon for each kind and copies the sound switch.
 */
namespace Talrovik.Desktop.Platform.Notifications;

/// 完成语义纯计划器。决定哪些传输事件应该弹通知。
public sealed class TransferNotificationPlanner
{
    private readonly INotificationPreferences _preferences;

    public TransferNotificationPlanner(INotificationPreferences preferences)
    {
        _preferences = preferences ?? throw new ArgumentNullException(nameof(preferences));
    }

    public static string DownloadTitle => Localization.L.T("下载完成");
    public static string UploadTitle => Localization.L.T("上传完成");
    public static string ExtractTitle => Localization.L.T("云解压完成");

    public SystemNotification? PlanTaskCompleted(TransferNotificationKind kind, string fileName, string? groupId)
    {
        // A task with a group id is left to PlanGroupFinished, which avoids one notification per
        // file in a folder transfer.
        if (groupId is not null) return null;
        return Compose(kind, fileName, isFolder: false);
    }

    public SystemNotification? PlanGroupFinished(TransferNotificationKind kind, string groupId, string groupName, bool isSuccessful)
    {
        // A null or empty group id throws before success is checked, so even a failed group must
        // carry an id.
        ArgumentException.ThrowIfNullOrEmpty(groupId);
        if (!isSuccessful) return null;
        return Compose(kind, groupName, isFolder: true);
    }

    public SystemNotification? PlanExtractCompleted(string fileName) =>
        Compose(TransferNotificationKind.ExtractCompleted, fileName, isFolder: false);

    private SystemNotification? Compose(TransferNotificationKind kind, string body, bool isFolder)
    {
        if (!_preferences.NotifyDone) return null;

        (string title, string launch) = kind switch
        {
            TransferNotificationKind.DownloadCompleted => (DownloadTitle, "talrovik://notify?target=transfer"),
            TransferNotificationKind.UploadCompleted => (UploadTitle, "talrovik://notify?target=transfer"),
            TransferNotificationKind.ExtractCompleted => (ExtractTitle, "talrovik://notify?target=main"),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
        // Folders get a folder icon based on the group name. Files get an icon chosen from the
        // extension that ExtOf takes from the name.
        string iconName = isFolder
            ? UI.FileTypeIcon.FolderIconName(false, body)
            : UI.FileTypeIcon.IconName(false, UI.FileTypeIcon.ExtOf(body));
        return new SystemNotification(
            kind,
            title,
            body ?? "",
            _preferences.NotifySound,
            LaunchUri: launch,
            IconName: iconName);
    }
}
