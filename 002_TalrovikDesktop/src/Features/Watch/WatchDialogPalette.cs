/*
 * Bundles six resource key names that the watch dialog's styling uses.
 */
namespace Talrovik.Desktop.Features.Watch;

internal sealed record WatchDialogPalette(
    string BrandKey, string TextMainKey, string TextSubKey,
    string TextMutedKey, string InputBorderKey, string SurfaceElevatedKey);
