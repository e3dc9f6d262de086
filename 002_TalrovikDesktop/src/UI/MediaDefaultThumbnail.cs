/*
 * Maps a media kind and aspect ratio to a default thumbnail asset path, and builds a ColorIcon
 * showing that asset at a given size, scaled to fill it and cropped.
 */
using Avalonia.Media;

namespace Talrovik.Desktop.UI;

internal static class MediaDefaultThumbnail
{
    internal static string AssetPath(MediaDefaultThumbnailKind kind, MediaDefaultThumbnailAspect aspect)
    {
        var group = kind switch
        {
            MediaDefaultThumbnailKind.Listen => "my_listen",
            MediaDefaultThumbnailKind.Watch => "my_watch",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };

        // Some aspects share an image: 4:3 uses the 3:2 asset and 3:4 the 2:3 asset. Unlisted
        // values throw, as unlisted kinds do above.
        var suffix = aspect switch
        {
            MediaDefaultThumbnailAspect.Horizontal16By9 => "horizontal_16_9",
            MediaDefaultThumbnailAspect.Vertical9By16 => "vertical_9_16",
            MediaDefaultThumbnailAspect.Square1By1 => "1_1",
            MediaDefaultThumbnailAspect.SmallSquare1By1 => "s_1_1",
            MediaDefaultThumbnailAspect.Horizontal3By2 or MediaDefaultThumbnailAspect.Horizontal4By3 => "horizontal_3_2",
            MediaDefaultThumbnailAspect.Vertical2By3 or MediaDefaultThumbnailAspect.Vertical3By4 => "vertical_2_3",
            MediaDefaultThumbnailAspect.Horizontal7By5 => "horizontal_7_5",
            MediaDefaultThumbnailAspect.Vertical5By7 => "vertical_5_7",
            _ => throw new ArgumentOutOfRangeException(nameof(aspect), aspect, null)
        };

        // Example: Watch with Vertical3By4 gives
        // Client/my_watch/my_watch_default_thumbnail_vertical_2_3, with no file extension added
        // here.
        return $"Client/{group}/{group}_default_thumbnail_{suffix}";
    }

    /// <summary>
    /// The explicit width and height take precedence over the Stretch alignments, so the icon keeps
    /// the requested size.
    /// </summary>
    internal static ColorIcon Create(MediaDefaultThumbnailKind kind, MediaDefaultThumbnailAspect aspect, double width, double height) => new()
    {
        Width = width,
        Height = height,
        AssetPath = AssetPath(kind, aspect),
        Stretch = Stretch.UniformToFill,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Stretch
    };
}
