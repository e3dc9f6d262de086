using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 외부 자막 엔진 <see cref="IExternalSubtitleSession"/>을 30 fps 틱으로 구동하고, BGRA 프레임을
/// <see cref="WriteableBitmap"/>으로 푸시하는
/// <see cref="IExternalSubtitleRenderer"/>입니다(네이티브 ASS, 비트맵 PGS, VobSub에 모두 사용됩니다).
/// 시각은 <see cref="UpdateClock"/>으로 마지막 플레이어 시각에서 extrapolate합니다.
/// </summary>
public sealed class ExternalSubtitleBitmapRenderer : IExternalSubtitleRenderer
{
    internal const int TickMilliseconds = 33; // ~30 fps

    /// <summary>캔버스 최대 폭입니다. 더 넓은 비디오는 종횡비를 유지한 채 이 폭으로 줄입니다.</summary>
    internal const int MaxCanvasWidth = 1920;

    private readonly IExternalSubtitleSession _session;
    private readonly Func<double> _hostClockSeconds;
    private Timer? _timer;
    private bool _disposed;

    // 단조 호스트 시계에 고정된 최근 플레이어 시각 샘플입니다.
    private double _anchorMediaTime;
    private double _anchorHostTime;
    private double _anchorRate;

    private readonly object _gate = new();

    public ExternalSubtitleBitmapRenderer(
        IExternalSubtitleSession session,
        Func<double>? hostClockSeconds = null,
        bool startTimer = true)
    {
        ArgumentNullException.ThrowIfNull(session);
        _session = session;
        _hostClockSeconds = hostClockSeconds
            ?? (() => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
        if (startTimer)
        {
            // Due time 0 renders at once. Later ticks arrive every 33 ms on a thread-pool thread,
            // so RenderTick can overlap with UpdateClock.
            _timer = new Timer(_ => RenderTick(), null, 0, TickMilliseconds);
        }
    }

    /// <summary>렌더링된 비트맵(그릴 것이 없으면 null)을 받는 콜백입니다.</summary>
    public Action<object?>? OnImage { get; set; }

    // 시계 갱신 직후 프레임 하나를 바로 렌더링해 시킹/일시정지 때 다음 틱을 기다리지 않게 합니다.
    public void UpdateClock(double mediaTime, double rate)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _anchorMediaTime = mediaTime;
            // Host time is sampled under the gate together with media time and rate, so a tick
            // never mixes an old anchor with a new one.
            _anchorHostTime = _hostClockSeconds();
            _anchorRate = rate;
        }
        RenderTick();
    }

    // 플레이어 종료: 타이머와 세션을 해제합니다.
    public void StopRendering() => Dispose();

    // 현재 추정 시각의 프레임을 세션에서 받아 비트맵으로 넘깁니다.
    internal void RenderTick()
    {
        // An overlapping call is dropped, not queued; the next 33 ms tick catches up.
        if (!Monitor.TryEnter(_gate))
        {
            return; // 다른 호출(쓰레드)이 틱을 진행 중입니다.
        }
        try
        {
            if (_disposed)
            {
                return;
            }

            var mediaTime = _anchorMediaTime;
            if (_anchorRate > 0) // 일시정지/버퍼링 중에는 선행시키지 않습니다.
            {
                // Example: anchor 10.0 s at host 100.0 s, rate 1.5, host now 100.2 s gives 10.0 +
                // 0.2 × 1.5 = 10.3 s.
                mediaTime += (_hostClockSeconds() - _anchorHostTime) * _anchorRate;
            }
            if (mediaTime < 0)
            {
                return;
            }

            // Seconds are truncated to whole milliseconds, e.g. 10.3004 s becomes 10300.
            if (!_session.TryRender((long)(mediaTime * 1000), out var frame))
            {
                return; // 이 시각에 새로 그릴 프레임이 없습니다.
            }

            var handler = OnImage;
            if (handler is null)
            {
                return;
            }
            // The handler runs while the gate is held, so it must return without waiting on a
            // thread that calls UpdateClock or Dispose.
            handler(ToBitmap(frame)); // UI 쓰레드로의 전달은 핸들러 몫입니다.
        }
        finally
        {
            Monitor.Exit(_gate);
        }
    }

    /// <summary>BGRA 프레임을 <see cref="WriteableBitmap"/>으로 풉니다.</summary>
    private static WriteableBitmap? ToBitmap(ExternalSubtitleFrame? frame)
    {
        var bgra = frame?.Bgra;
        // An empty or zero-size frame becomes null, which tells the handler there is nothing to
        // draw.
        if (bgra is not { Length: > 0 } || frame!.Width <= 0 || frame.Height <= 0)
        {
            return null;
        }

        var dpi = new Avalonia.Vector(96, 96);
        var bmp = new WriteableBitmap(
            new Avalonia.PixelSize(frame.Width, frame.Height), dpi, PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var fb = bmp.Lock();
        var rowSource = frame.Width * 4;
        // 행 폭이 같으면 한 번에, 아니면(행 패딩이 있으면) 한 줄씩 복사합니다.
        if (fb.RowBytes == rowSource)
        {
            // The single copy expects bgra to hold exactly Width × Height × 4 bytes, e.g.
            // 1920×1080 gives 8,294,400.
            Marshal.Copy(bgra, 0, fb.Address, bgra.Length);
        }
        else
        {
            for (var y = 0; y < frame.Height; y++)
            {
                Marshal.Copy(bgra, y * rowSource, fb.Address + (y * fb.RowBytes), rowSource);
            }
        }
        return bmp;
    }

    public void Dispose()
    {
        Timer? timer;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // Setting _disposed under the gate waits for any tick in progress, and later ticks
            // return early, so the session is not rendered after it is disposed below.
            timer = _timer;
            _timer = null;
        }
        timer?.Dispose();
        _session.Dispose();
    }

    /// <summary>
    /// <paramref name="videoSize"/>에 맞는 캔버스를 고릅니다. 알 수 없는 크기는 1920×1080으로 둡니다.
    /// <see cref="MaxCanvasWidth"/>를 넘는 폭은 같은 종횡비를 유지하도록 비례해서 줄입니다.
    /// </summary>
    internal static (int Width, int Height) CanvasSize(PixelSize videoSize)
    {
        // Each unknown dimension defaults on its own, e.g. 0×720 becomes 1920×720.
        var width = videoSize.Width > 0 ? (int)videoSize.Width : MaxCanvasWidth;
        var height = videoSize.Height > 0 ? (int)videoSize.Height : 1080;
        if (width > MaxCanvasWidth)
        {
            // Height scales with the original width before width is clamped: 3840×2160 gives 2160
            // × 1920 / 3840 = 1080. Integer division truncates, and Max keeps at least 1.
            height = height * MaxCanvasWidth / width;
            width = MaxCanvasWidth;
        }

        return (width, Math.Max(height, 1));
    }
}
