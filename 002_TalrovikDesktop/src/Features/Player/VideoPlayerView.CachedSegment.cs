using Avalonia.Media;

namespace Talrovik.Desktop.Features.Player;

public partial class VideoPlayerView
{
    private static readonly IBrush CachedSegmentBrush = PlayerColors.White(0.45);
}
