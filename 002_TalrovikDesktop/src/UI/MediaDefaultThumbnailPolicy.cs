/*
 * Separates listen and watch defaults and names ten aspect shapes for default thumbnails.
 */
namespace Talrovik.Desktop.UI;

internal enum MediaDefaultThumbnailKind
{
    Listen,
    Watch
}

internal enum MediaDefaultThumbnailAspect
{
    Horizontal16By9,
    Vertical9By16,
    Square1By1,
    SmallSquare1By1,
    Horizontal3By2,
    Vertical2By3,
    Horizontal4By3,
    Vertical3By4,
    Horizontal7By5,
    Vertical5By7
}
