/*
 * Four completion events a transfer notification can announce: download, upload, extract,
 * purchase.
 */
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Platform.Notifications;

public enum TransferNotificationKind
{
    DownloadCompleted,
    UploadCompleted,
    ExtractCompleted,
    PurchaseCompleted
}
