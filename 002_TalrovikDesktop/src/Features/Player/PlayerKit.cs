/*
 * Shared player helpers: fixed and opacity-adjusted brushes, two static slots for sessions whose
 * progress must be flushed on exit, and conversions for aspect, equalizer and play modes to
 * ratios, names, gains and stored strings. It also checks that a replacement link has the shape
 * its session expects, and turns cache bitmaps into ranges. The global alias lets every file use
 * the classifier's nested failure enum by its short name. The only shared mutable state is the
 * pair of session slots in PlaybackProgressFlush, which any code can set.
 */
global using PlaybackFailureKind = Talrovik.Desktop.Features.Player.PlaybackFailureClassifier.PlaybackFailureKind;
using System.IO;
using Avalonia.Media;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>播放器界面配色。</summary>
public static class PlayerColors
{
    /// <summary>
    /// Kept as Color values rather than only as brushes so BrandAlpha and DefOriginAlpha can
    /// rebuild them at another opacity.
    /// </summary>
    private static readonly Color BrandColor = Color.FromRgb(0x27, 0x77, 0xF8);
    private static readonly Color OriginColor = Color.FromRgb(0xF5, 0xB5, 0x3D);

    /// <summary>
    /// Each of these brushes is created once and shared by every caller, unlike the methods below,
    /// which allocate a new brush per call.
    /// </summary>
    public static IBrush Brand { get; } = new SolidColorBrush(BrandColor);
    public static IBrush DefOrigin { get; } = new SolidColorBrush(OriginColor);
    public static IBrush DefSd { get; } = new SolidColorBrush(Color.FromRgb(0x8E, 0x9B, 0xAE));
    public static IBrush DefHd { get; } = new SolidColorBrush(Color.FromRgb(0x3C, 0xB3, 0x71));
    public static IBrush DefSuperHd { get; } = new SolidColorBrush(Color.FromRgb(0x9B, 0x59, 0xF6));
    public static IBrush AudioPurpleBrush { get; } = new SolidColorBrush(Color.FromRgb(0x7B, 0x4D, 0xE8));
    public static IBrush PopupBg { get; } = new SolidColorBrush(Color.FromArgb(0xF2, 0x26, 0x26, 0x2A));
    public static IBrush SheetBg { get; } = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x22));
    public static IBrush CardBg { get; } = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF));
    public static IBrush UpgradeCardBg { get; } = new SolidColorBrush(Color.FromArgb(0x33, 0xF5, 0xB5, 0x3D));
    public static IBrush DrawerBase { get; } = new SolidColorBrush(Color.FromArgb(0xE6, 0x14, 0x14, 0x18));
    public static IBrush DrawerTint { get; } = new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
    public static IBrush EqUnderline { get; } = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF));
    public static IBrush Delete { get; } = new SolidColorBrush(Color.FromRgb(0xF0, 0x4B, 0x4B));
    public static IBrush Warning { get; } = new SolidColorBrush(Color.FromRgb(0xFF, 0x9F, 0x0A));
    public static IBrush Star { get; } = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07));
    public static IBrush SwatchWhite { get; } = new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2));

    public static IBrush White(double opacity = 1) => Alpha(Colors.White, opacity);
    public static IBrush Black(double opacity = 1) => Alpha(Colors.Black, opacity);
    public static IBrush BrandAlpha(double opacity) => Alpha(BrandColor, opacity);
    public static IBrush DefOriginAlpha(double opacity) => Alpha(OriginColor, opacity);

    /// <summary>
    /// Opacity is clamped to 0..1, scaled to 255 and rounded with Math.Round's default to-even
    /// rule; for example 0.5 gives 127.5, which rounds to 128, and 2.0 clamps to 255.
    /// </summary>
    private static IBrush Alpha(Color c, double opacity) =>
        new SolidColorBrush(Color.FromArgb((byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255), c.R, c.G, c.B));
}

/// <summary>退出时需冲刷播放进度的当前视频/音频会话。</summary>
public static class PlaybackProgressFlush
{
    /// <summary>
    /// Static, so at most one video and one audio session are tracked; setting a slot replaces
    /// whatever was there.
    /// </summary>
    public static IPlaybackProgressFlushable? Video { get; set; }
    public static IPlaybackProgressFlushable? Audio { get; set; }

    public static bool HasPendingSession => Video != null || Audio != null;

    /// <summary>
    /// Null slots are skipped, so with neither session set this returns an already completed task;
    /// with both set, it completes when both flushes finish.
    /// </summary>
    public static Task FlushAllAsync() =>
        Task.WhenAll(new[] { Video, Audio }.Where(s => s != null).Select(s => s!.FlushProgressForTerminationAsync()));
}

public static class AspectModeExtensions
{
    /// <summary>适应模式保持原比例；指定比例时画面按视图给出的比例框拉伸。</summary>
    public static PlayerVideoGravity Gravity(AspectMode mode) =>
        mode == AspectMode.Fit ? PlayerVideoGravity.Aspect : PlayerVideoGravity.Stretch;

    /// <summary>
    /// Fit and any value not listed give null.
    /// </summary>
    public static double? Ratio(this AspectMode mode) => mode switch
    {
        AspectMode.Ratio16X9 => 16.0 / 9,
        AspectMode.Ratio16X10 => 16.0 / 10,
        AspectMode.Ratio4X3 => 4.0 / 3,
        AspectMode.Ratio21X9 => 21.0 / 9,
        AspectMode.Ratio5X4 => 5.0 / 4,
        AspectMode.Ratio2X1 => 2.0,
        AspectMode.Ratio1X1 => 1.0,
        _ => null,
    };

    /// <summary>
    /// Only Fit is localized; the fallback arm covers Ratio1X1 and any other value, so an unknown
    /// mode still shows "1:1".
    /// </summary>
    public static string DisplayName(AspectMode mode) => mode switch
    {
        AspectMode.Fit => L.T("原始比例"),
        AspectMode.Ratio16X9 => "16:9",
        AspectMode.Ratio16X10 => "16:10",
        AspectMode.Ratio4X3 => "4:3",
        AspectMode.Ratio21X9 => "21:9",
        AspectMode.Ratio5X4 => "5:4",
        AspectMode.Ratio2X1 => "2:1",
        _ => "1:1",
    };
}

public static class AudioEQPresetExtensions
{
    /// <summary>
    /// Ten gains per preset, one per band; Off is a zero-filled array.
    /// </summary>
    private static readonly Dictionary<AudioEQPreset, float[]> Table = new()
    {
        [AudioEQPreset.Off] = new float[10],
        [AudioEQPreset.Bass] = [6, 5, 4, 2, 0, 0, 0, 0, 0, 0],
        [AudioEQPreset.Treble] = [0, 0, 0, 0, 0, 1, 3, 5, 6, 6],
        [AudioEQPreset.Vocal] = [-2, -1, 0, 2, 4, 4, 3, 1, 0, -1],
        [AudioEQPreset.Cinema] = [4, 3, 1, 0, 0, 1, 2, 2, 3, 3],
        [AudioEQPreset.Acoustic] = [4, 4, 3, 1, 2, 2, 3, 3, 3, 2],
        [AudioEQPreset.Classical] = [0, 0, 0, 0, 0, 0, -4, -4, -4, -6],
        [AudioEQPreset.Dance] = [0, 4, 8, -3, -2, 1, 2, 1, 1, 0],
        [AudioEQPreset.Deep] = [4, 3, 2, 1, 3, 2, 1, -2, -3, -4],
        [AudioEQPreset.Electronic] = [5, 4, 0, -3, -2, 0, 3, 4, 5, 5],
        [AudioEQPreset.HipHop] = [5, 4, 2, 1, 2, 2, 1, 0, 1, 2],
        [AudioEQPreset.BassBooster] = [8, 7, 6, 3, 1, 0, 0, 0, 0, 0],
        [AudioEQPreset.Latin] = [4, 2, 0, 0, -1, -1, -1, 0, 3, 4],
        [AudioEQPreset.Loudness] = [6, 4, 0, 0, -2, 0, -1, -4, 5, 1],
        [AudioEQPreset.Lounge] = [-3, -1, 0, 1, 4, 1, 0, -1, 2, 1],
        [AudioEQPreset.Piano] = [3, 2, 0, 2, 3, 1, 3, 4, 3, 3],
        [AudioEQPreset.Pop] = [-1, 1, 3, 4, 4, 2, 0, -1, -1, -1],
        [AudioEQPreset.Rnb] = [3, 7, 6, 1, -2, -1, 2, 3, 3, 4],
        [AudioEQPreset.BassReducer] = [-6, -5, -4, -2, 0, 0, 0, 0, 0, 0],
        [AudioEQPreset.TrebleReducer] = [0, 0, 0, 0, 0, -1, -3, -5, -6, -6],
        [AudioEQPreset.Rock] = [5, 3, -1, -2, 1, 2, 3, 4, 4, 4],
        [AudioEQPreset.SmallSpeakers] = [6, 5, 4, 2, 1, 0, -1, -2, -3, -4],
        [AudioEQPreset.SpokenWord] = [-3, -1, 0, 2, 4, 4, 3, 1, 0, -2],
    };

    /// <summary>
    /// Returns a clone so a caller that casts and edits the array cannot change the shared table; a
    /// preset missing from the table gives ten zeros.
    /// </summary>
    public static IReadOnlyList<float> Gains(AudioEQPreset preset) =>
        Table.TryGetValue(preset, out var g) ? (float[])g.Clone() : new float[10];

    public static string ToRawValue(AudioEQPreset preset) => preset.ToString();

    /// <summary>
    /// Parsing is case-sensitive, and null gives null; a numeric string such as "999" parses, but
    /// Enum.IsDefined rejects it, so only defined members come back.
    /// </summary>
    public static AudioEQPreset? FromRawValue(string? raw) =>
        Enum.TryParse<AudioEQPreset>(raw, ignoreCase: false, out var p) && Enum.IsDefined(p) ? p : null;
}

public static class PlayModeExtensions
{
    public static string ToRawValue(PlayMode mode) => mode.ToString();

    public static PlayMode? FromRawValue(string? raw) =>
        Enum.TryParse<PlayMode>(raw, ignoreCase: false, out var m) && Enum.IsDefined(m) ? m : null;
}

/// <summary>换链时核对链接形态：HLS 会话只接 m3u8，原文件会话不接 m3u8。</summary>
internal static class PlaybackLinkShape
{
    public static bool Matches(PlaybackKind kind, string url)
    {
        bool m3u8 = Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase);
        // An HLS session accepts only m3u8 links; any other kind accepts only links that are not
        // m3u8.
        return kind == PlaybackKind.Hls ? m3u8 : !m3u8;
    }
}

/// <summary>
/// 缓存区间：分片缓存的位图合并为区间；核侧文件缓存的 .map（每字节 8 块、块按顺序均分全长）读为区间。
/// </summary>
internal static class McioCacheMapReader
{
    /// <summary>
    /// Each run of consecutive set bits becomes one range from start(first) to end(last); for bits
    /// F,T,T,F,T this gives (start(1), end(2)) and (start(4), end(4)).
    /// </summary>
    public static IReadOnlyList<CachedRange> MergeBits(bool[] bits, Func<long, double> start, Func<long, double> end)
    {
        var ranges = new List<CachedRange>();
        for (long i = 0; i < bits.Length; i++)
        {
            if (!bits[i]) continue;
            long j = i;
            while (j + 1 < bits.Length && bits[j + 1]) j++;
            ranges.Add(new CachedRange(start(i), end(j)));
            // Jumping to the run's end means the loop's increment resumes after it, so no bit is
            // visited twice.
            i = j;
        }
        return ranges;
    }

    public static IReadOnlyList<CachedRange>? TryReadNormalizedRanges(string mapPath)
    {
        try
        {
            // A missing, empty or unreadable file gives null, while a file with no set bits gives
            // an empty list, so callers can tell "no map" from "nothing cached".
            if (!File.Exists(mapPath)) return null;
            byte[] map = File.ReadAllBytes(mapPath);
            if (map.Length == 0) return null;
            long blocks = map.Length * 8L;
            var bits = new bool[blocks];
            // Bits are read least significant first: block i is bit i%8 of byte i/8.
            for (long i = 0; i < blocks; i++) bits[i] = (map[i / 8] & (1 << (int)(i % 8))) != 0;
            // Ranges are fractions of the whole length; a single byte 0x03 gives eight blocks with
            // blocks 0 and 1 set, so one range from 0/8 to 2/8.
            return MergeBits(bits, i => (double)i / blocks, i => (double)(i + 1) / blocks);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
