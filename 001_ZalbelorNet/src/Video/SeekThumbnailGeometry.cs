namespace Zalbelor.Net.Video;

/// <summary>
/// Seek-bar thumbnails are taken per bucket: the timeline is cut into equal buckets (about 100,
/// at least 2 s each) and one thumbnail stands for each.
/// </summary>
public static class SeekThumbnailGeometry
{
    private const int MaxBuckets = 100;
    private const double MinBucketSeconds = 2;

    private static double BucketSeconds(double duration) => Math.Max(MinBucketSeconds, duration / MaxBuckets);

    /// <summary>The bucket of a time, or null when the duration is unknown or the time is outside it.</summary>
    public static int? BucketIndex(double seconds, double duration)
    {
        if (!(duration > 0) || !double.IsFinite(seconds) || seconds < 0 || seconds > duration) return null;
        int last = (int)Math.Ceiling(duration / BucketSeconds(duration)) - 1;
        return Math.Min((int)(seconds / BucketSeconds(duration)), Math.Max(0, last));
    }

    /// <summary>The time a bucket's thumbnail is taken at: the bucket's middle, inside the media.</summary>
    public static double BucketTime(int bucket, double duration)
    {
        double size = BucketSeconds(duration);
        return Math.Clamp((bucket + 0.5) * size, 0, Math.Max(0, duration - 0.1));
    }

    /// <summary>Centre of an overlay of <paramref name="width"/> over x, kept inside the bar.</summary>
    public static double ClampedOverlayCenterX(double x, double barWidth, double width)
    {
        double half = width / 2;
        return barWidth <= width ? barWidth / 2 : Math.Clamp(x, half, barWidth - half);
    }
}
