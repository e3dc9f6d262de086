/*
 * Holds the app user model id and the registry key paths and value names used for toast identity.
 * Both path builders append the id returned by Resolve, so a missing id always points at the
 * default.
 */
namespace Talrovik.Desktop.Platform.Notifications.Windows;

public static class ToastAppIdentity
{
    public const string DefaultAppUserModelId = "115.Talrovik.Desktop";
    public const string DisplayName = "115生活";
    public const string DisplayNameValueName = "DisplayName";
    public const string IconUriValueName = "IconUri";
    public const string KeyPathPrefix = @"Software\Classes\AppUserModelId\";

    /// <summary>
    /// A null or empty id falls back to DefaultAppUserModelId, e.g. KeyPath() gives
    /// Software\Classes\AppUserModelId\115.Talrovik.Desktop.
    /// </summary>
    public static string KeyPath(string appUserModelId = null)
        => KeyPathPrefix + Resolve(appUserModelId);

    public const string PlatformCacheKeyPathPrefix
        = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings\";

    /// <summary>
    /// Builds the key under the Windows notification settings branch for the same id; for example,
    /// an id "X" gives ...\Notifications\Settings\X.
    /// </summary>
    public static string PlatformCacheKeyPath(string appUserModelId = null)
        => PlatformCacheKeyPathPrefix + Resolve(appUserModelId);

    private static string Resolve(string appUserModelId)
        => string.IsNullOrEmpty(appUserModelId) ? DefaultAppUserModelId : appUserModelId;
}
