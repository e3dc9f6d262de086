using Avalonia.Controls;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// The video frame's aspect mode.
/// </summary>
public enum AspectMode
{
    /// <summary>Scales preserving the source ratio.</summary>
    Fit,
    /// <summary>
    /// Fixed ratios force the frame to the named width:height; for example, 16X9 letterboxes a 4:3
    /// source.
    /// </summary>
    Ratio16X9,
    Ratio16X10,
    Ratio4X3,
    Ratio21X9,
    Ratio5X4,
    Ratio2X1,
    Ratio1X1,
}

/// <summary>
/// How the video fills its surface: keep the aspect ratio or stretch.
/// </summary>
public enum PlayerVideoGravity
{
    /// <summary>
    /// Aspect keeps proportions; Stretch fills the surface and may distort the image.
    /// </summary>
    Aspect,
    Stretch,
}
