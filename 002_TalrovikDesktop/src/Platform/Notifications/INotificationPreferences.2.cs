/*
 * Two read-only notification switches: notify on completion, and play sound.
 */
namespace Talrovik.Desktop.Platform.Notifications;

/// <summary>
/// 通知偏好的只读读取点。
/// </summary>
public interface INotificationPreferences
{
    bool NotifyDone { get; }
    bool NotifySound { get; }
}
