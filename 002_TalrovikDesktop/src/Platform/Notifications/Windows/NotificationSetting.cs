/*
 * Mirrors WinRT toast settings: enabled, or disabled by app, user, policy or manifest.
 */
namespace Talrovik.Desktop.Platform.Notifications.Windows;

internal enum NotificationSetting
{
    Enabled,
    DisabledForApplication,
    DisabledForUser,
    DisabledByGroupPolicy,
    DisabledByManifest
}
