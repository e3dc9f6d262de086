/*
 * Stands in for both the notifier and the authority where system notifications are not available.
 * Showing a notification does nothing, while the settings and authorization calls report success,
 * so callers never prompt the user or see errors.
 */
using Talrovik.Desktop.Features.Settings;

namespace Talrovik.Desktop.Platform.Notifications;

/// ISystemNotifier / ISystemNotificationAuthority 的两侧兜底实现。
public sealed class NoOpSystemNotifier : ISystemNotifier, ISystemNotificationAuthority
{
    public static NoOpSystemNotifier Instance { get; } = new();

    public bool IsAvailable => false;

    public Task ShowAsync(SystemNotification notification, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Reports Authorized with both flags true, so any check against these settings passes even
    /// though IsAvailable is false.
    /// </summary>
    public Task<SystemNotificationSettings> GetSettingsAsync(CancellationToken ct = default) =>
        Task.FromResult(new SystemNotificationSettings(SystemNotificationAuthorization.Authorized, true, true));

    public Task<bool> RequestAuthorizationAsync(CancellationToken ct = default) => Task.FromResult(true);

    public void OpenSystemNotificationSettings()
    {
    }
}
