/*
 * Maps each cache-clear scope to localized confirm-dialog strings, looked up by key through
 * L10n.Instance.
 */
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Settings;

/// <summary>Confirm-dialog copy for <see cref="CacheClearScope"/> (presentation).</summary>
public static class CacheClearScopeText
{
    /// <summary>
    /// Video, Web and Tmp have their own keys; any other value, including undefined ones, falls
    /// back to the all-caches title.
    /// </summary>
    public static string ConfirmTitle(this CacheClearScope scope) =>
        scope switch
        {
            CacheClearScope.Video => L10n.Instance["Settings_Cache_VideoTitle"],
            CacheClearScope.Web => L10n.Instance["Settings_Cache_WebTitle"],
            CacheClearScope.Tmp => L10n.Instance["Settings_Cache_TempTitle"],
            _ => L10n.Instance["Settings_Cache_AllTitle"],
        };

    /// <summary>
    /// Mirrors the title mapping key for key, so both switches must change together when a scope is
    /// added.
    /// </summary>
    public static string ConfirmMessage(this CacheClearScope scope) =>
        scope switch
        {
            CacheClearScope.Video => L10n.Instance["Settings_Cache_VideoMessage"],
            CacheClearScope.Web => L10n.Instance["Settings_Cache_WebMessage"],
            CacheClearScope.Tmp => L10n.Instance["Settings_Cache_TempMessage"],
            _ => L10n.Instance["Settings_Cache_AllMessage"],
        };
}
