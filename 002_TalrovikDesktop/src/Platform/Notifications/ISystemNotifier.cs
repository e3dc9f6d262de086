/*
 * A system notifier reports whether it is available and shows a notification asynchronously with
 * optional cancellation. It also inherits the authority interface.
 */
using Talrovik.Desktop.Features.Settings;

namespace Talrovik.Desktop.Platform.Notifications;

public interface ISystemNotifier : ISystemNotificationAuthority
{
    bool IsAvailable { get; }
    Task ShowAsync(SystemNotification notification, CancellationToken ct = default);
}
