/*
 * Builds a SettingsViewModel from the managers and the service container, and passes the
 * container's Settings and SettingsHost separately. Unless a dispatch callback is supplied, work
 * is posted to the Avalonia UI thread queue.
 */
using Avalonia.Threading;
using Talrovik.Desktop.Features.Settings;

namespace Talrovik.Desktop;

internal static class SettingsViewModelFactory
{
    public static SettingsViewModel Create(
        ThemeManager theme,
        LocalizationManager localization,
        AppLockManager appLock,
        AppServices services,
        Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        return new(
            theme,
            localization,
            appLock,
            services,
            services.Settings,
            services.SettingsHost,
            dispatch ?? (action => Dispatcher.UIThread.Post(action)));
    }
}
