/*
 * Supplies the notify-done and notify-sound switches, either read from the settings store or
 * fixed. Both sources use the same defaults: done on, sound off.
 */
namespace Talrovik.Desktop.Platform.Notifications;

/// 生产环境的偏好实现：从设置存储读取，避免 Platform 依赖 Features。
public sealed class SettingsNotificationPreferences : INotificationPreferences
{
    private readonly SettingsStore _settings;

    public SettingsNotificationPreferences(SettingsStore settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// The store is read on every access rather than cached, so a changed setting applies to the
    /// next notification without rebuilding the planner.
    /// </summary>
    public bool NotifyDone => _settings.GetBool("notifyDone", true);
    public bool NotifySound => _settings.GetBool("notifySound", false);
}

public sealed class DefaultNotificationPreferences : INotificationPreferences
{
    public static DefaultNotificationPreferences Instance { get; } = new();
    public bool NotifyDone => true;
    public bool NotifySound => false;
}
