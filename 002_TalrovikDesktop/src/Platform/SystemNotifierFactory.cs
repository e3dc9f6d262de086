/*
 * Picks the notification backend for the running OS: Windows toasts, the Linux D-Bus notifier, or
 * the shared no-op instance on other systems. The two identity helpers forward to the Windows
 * notifier and, on any other platform, return false without doing anything.
 */
using System;
using Talrovik.Desktop.Platform.Notifications;
using Talrovik.Desktop.Platform.Notifications.Linux;
using Talrovik.Desktop.Platform.Notifications.Windows;

namespace Talrovik.Desktop.Platform;

public static class SystemNotifierFactory
{
    public static ISystemNotifier CreateForCurrentPlatform(string? appUserModelId = null)
    {
        if (OperatingSystem.IsWindows())
            return new WindowsToastNotifier(appUserModelId);
        if (OperatingSystem.IsLinux())
            return new LinuxDBusNotifier();
        return NoOpSystemNotifier.Instance;
    }

    public static bool EnsureAppUserModelId(string? appUserModelId = null)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        return WindowsToastNotifier.EnsureAppUserModelId(appUserModelId);
    }

    public static bool EnsureToastAppIdentity(string? appUserModelId = null)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        return WindowsToastNotifier.EnsureAppIdentity(appUserModelId);
    }
}
