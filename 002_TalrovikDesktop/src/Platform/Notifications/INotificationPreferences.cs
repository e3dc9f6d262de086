namespace Talrovik.Desktop.Platform.Notifications;

/// 通知偏好抽象。宿主层从 SettingsStore 读取并注入，Platform 不直接依赖 Features。
public interface INotificationPreferences
{
    /// <summary>
    /// False suppresses every completion notification the planner would build.
    /// </summary>
    bool NotifyDone { get; }
    bool NotifySound { get; }
}
