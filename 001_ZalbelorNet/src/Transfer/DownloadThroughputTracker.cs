/*
 * Measures download throughput over a sliding window of about four seconds. Bytes written and
 * active requests integrated over time build up as running totals. Measure compares these totals
 * with the oldest retained sample to give bytes per second and bytes per request-second, then adds
 * a new sample at most every 250 ms. Call SetConcurrency whenever the active count changes, or the
 * integral goes stale.
 */
using System;
using System.Collections.Generic;

namespace Zalbelor.Net.Transfer;

/// <summary>维护下载速率和大致并发请求数。</summary>
internal sealed class DownloadThroughputTracker
{
    private const double WindowSeconds = 4;
    private readonly List<Sample> _samples;
    private DateTime _lastTime;
    private long _bytes;
    private double _requestSeconds;
    private int _concurrency;
    private bool _hasResponseTime;
    /// <summary>创建下载速率跟踪器。</summary>
    public DownloadThroughputTracker(DateTime startedAt)
    {
        _samples = [new Sample(startedAt, 0, 0)];
        _lastTime = startedAt;
        StartedAt = startedAt;
        ResponseSeconds = 0.25;
    }
    /// <summary>
    /// 开始时间。
    /// </summary>
    public DateTime StartedAt { get; }

    public double ResponseSeconds { get; private set; }
    /// <summary>记录一次实际落盘写入的字节数。</summary>
    public void AddBytes(int count)
    {
        _bytes += count;
    }
    /// <summary>记录响应或消息等待耗时。</summary>
    public void ObserveResponse(TimeSpan duration)
    {
        double seconds = Math.Max(0, duration.TotalSeconds);
        // Moving average that gives the new value a 25% weight, e.g. 0.4 then 0.8 gives 0.5; the
        // first observation replaces the 0.25 default.
        ResponseSeconds = _hasResponseTime
            ? ResponseSeconds * 0.75 + seconds * 0.25
            : seconds;
        _hasResponseTime = true;
    }
    /// <summary>更新当前活动请求数，并把它积分为请求占用时间。</summary>
    public void SetConcurrency(int count, DateTime now)
    {
        Advance(now);
        _concurrency = Math.Max(0, count);
    }
    /// <summary>
    /// 计算最近区间的下载速率和单个请求的平均速率。
    /// </summary>
    public (long Speed, long Concurrent) Measure(DateTime now)
    {
        Advance(now);
        // Use the clamped time so a backwards clock can't give a negative elapsed time.
        now = _lastTime;

        DateTime cutoff = now.AddSeconds(-WindowSeconds);
        // Drop the oldest sample only while the next one is also past the cutoff, so the window
        // starts at or before the cutoff and one sample always remains.
        while (_samples.Count > 1 && _samples[1].Time <= cutoff)
        {
            _samples.RemoveAt(0);
        }

        Sample first = _samples[0];
        double elapsedSeconds = (now - first.Time).TotalSeconds;
        double requestSeconds = _requestSeconds - first.RequestSeconds;
        long byteDelta = _bytes - first.Bytes;
        long totalSpeed = elapsedSeconds > 0 ? (long)(byteDelta / elapsedSeconds) : 0;
        long concurrent = requestSeconds > 0 ? (long)(byteDelta / requestSeconds) : 0;
        if ((now - _samples[^1].Time).TotalMilliseconds >= 250)
        {
            _samples.Add(new Sample(now, _bytes, _requestSeconds));
        }

        return (totalSpeed, concurrent);
    }
    /// <summary>按当前活动请求数积分请求占用时间。</summary>
    private void Advance(DateTime now)
    {
        if (now <= _lastTime)
        {
            return;
        }

        // For example, 2 active requests for 1.5 s adds 3.0 request-seconds.
        _requestSeconds += (now - _lastTime).TotalSeconds * _concurrency;
        _lastTime = now;
    }
    /// <summary>记录某一时刻的累计字节数和请求并发秒数。</summary>
    private readonly record struct Sample(DateTime Time, long Bytes, double RequestSeconds);
}
