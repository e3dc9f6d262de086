using System.Collections.Generic;
using System.Linq;

namespace Talrovik.Desktop.Features.Files;

/// <summary>Backend settings driving the Files tab's paging mode.</summary>
/// <remarks>
/// Browsing is either vertical scrolling or paged, where a fixed number of albums is loaded
/// per page. Both the mode and the page size live in the shared <see cref="SettingsStore"/>.
/// </remarks>
public static class FilesPagingSettings
{
    /// <summary>Settings key holding the Files browsing mode (scroll or paged).</summary>
    public const string ModeKey = "filesPagingMode";

    /// <summary>Settings key holding the number of albums per page in paged mode.</summary>
    public const string SizeKey = "filesPageSize";

    /// <summary>Mode value for vertical scrolling.</summary>
    public const string ScrollMode = "scroll";

    /// <summary>Mode value for paged browsing (the default).</summary>
    public const string PagedMode = "paged";

    /// <summary>The available page-size choices, smallest first.</summary>
    public static readonly IReadOnlyList<int> SizeOptions = [30, 50, 115, 200, 1150];

    /// <summary>The page size used when no valid size is stored.</summary>
    public const int DefaultSize = 200;

    /// <summary>Whether paged browsing is the active mode; paging is the default.</summary>
    public static bool IsPaged(SettingsStore settings) =>
        settings.GetString(ModeKey, PagedMode) == PagedMode;

    /// <summary>The number of albums per page; the default when the stored value is not a known option.</summary>
    public static int PageSize(SettingsStore settings)
    {
        var stored = settings.GetInt(SizeKey, DefaultSize);
        // A stored value outside SizeOptions, such as 100, reads as DefaultSize (200), so callers
        // only ever get a listed size; the stored value itself is left as it is.
        return SizeOptions.Contains(stored) ? stored : DefaultSize;
    }

    /// <summary>Stores the paging mode; <paramref name="paged"/> selects paged browsing.</summary>
    public static void SetMode(SettingsStore settings, bool paged) =>
        settings.SetString(ModeKey, paged ? PagedMode : ScrollMode);

    /// <summary>Stores the page size; unknown values are ignored so the stored option stays valid.</summary>
    public static void SetPageSize(SettingsStore settings, int size)
    {
        // An unlisted size like 100 is dropped without an error and leaves the previous choice in
        // place. This keeps what PageSize reads back equal to what was last accepted here.
        if (!SizeOptions.Contains(size)) return;
        settings.SetInt(SizeKey, size);
    }

    /// <summary>Whether a settings key holds paging state.</summary>
    public static bool IsPagingKey(string key) => key == ModeKey || key == SizeKey;
}
