/*
 * Holds one subtitle cue with its time span in seconds, as text or, when IsBitmap is set, as a
 * bitmap with its size and stride.
 */
namespace Talrovik.Desktop.Features.Player;

public sealed class SubtitleCueData
{
    public double StartSec { get; init; }

    public double EndSec { get; init; }

    public string Text { get; init; } = string.Empty;

    public bool IsBitmap { get; init; }

    public byte[]? Bitmap { get; init; }

    public int BitmapWidth { get; init; }

    public int BitmapHeight { get; init; }

    public int BitmapStride { get; init; }
}
