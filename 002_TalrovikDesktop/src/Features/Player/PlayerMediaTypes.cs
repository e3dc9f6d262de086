global using VideoChapter = Talrovik.Desktop.Features.Player.EngineChapter;
global using DetailShareContext = Talrovik.Desktop.Features.Watch.WatchDetailShareContext;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Player;

/// <summary>画面色彩调节（亮度/对比度/饱和度/色调/伽马，各 0 为不调整），由核侧 set_color_eq 应用。</summary>
public readonly record struct ColorEQ(int Brightness, int Contrast, int Saturation, int Hue, int Gamma)
{
    public static readonly ColorEQ Zero = default;

    public bool IsZero => this == Zero;
}

/// <summary>播放速率档位与钳制。</summary>
public static class PlayerRate
{
    public static readonly IReadOnlyList<float> Options = [0.5f, 0.75f, 1f, 1.25f, 1.5f, 2f, 3f];

    public static float Clamp(float rate) =>
        float.IsFinite(rate) ? Math.Clamp(rate, Options[0], Options[^1]) : 1f;
}

/// <summary>直链探测结果：HTTP 状态码（0 = 无响应）与响应体片段。</summary>
public sealed record DirectLinkProbeResult(int StatusCode, string? Body)
{
    public static readonly DirectLinkProbeResult TransportFailure = new(0, null);
}

/// <summary>音频播放器的高频播放状态（进度与当前歌词行），单独通知以免整页 VM 频繁刷新。</summary>
public sealed partial class PlaybackClock : ObservableObject
{
    [ObservableProperty] private double _currentTime;
    [ObservableProperty] private int _currentLyricIndex = -1;
}
