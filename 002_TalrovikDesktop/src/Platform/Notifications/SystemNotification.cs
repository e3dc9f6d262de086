namespace Talrovik.Desktop.Platform.Notifications;

/// 平台无关通知模型。
public sealed record SystemNotification(
    TransferNotificationKind Kind,
    string Title,
    string Body,
    bool PlaySound,
    string? LaunchUri = null,
    string? IconName = null);
