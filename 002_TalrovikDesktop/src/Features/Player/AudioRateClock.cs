using System;
using System.Collections.Generic;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Playback position clock with rate-segment mapping.
/// Raw positions are converted to media seconds, and rate changes are applied at scheduled raw boundaries.
/// </summary>
/// <remarks>
/// <see cref="ScheduleRateChangeAt"/> queues a rate-change segment. <see cref="ToMedia"/> walks
/// the queue as raw crosses each boundary. For each boundary it adds the media time of the
/// earlier segment: <c>anchorMedia += (next − anchorRaw) × rate</c>.
/// Thread-safe.
/// </remarks>
public sealed class AudioRateClock
{
    private readonly object _gate = new();

    // ---- Raw -> Media mapping ----

    private double _anchorRaw = double.NaN;
    private double _anchorMedia;
    private float _segmentRate = 1f;
    private readonly Queue<(double RawStart, float Rate)> _segments = new();

    /// <summary>The rate of the segment currently in effect.</summary>
    public float CurrentRate
    {
        get
        {
            lock (_gate)
                return _segmentRate;
        }
    }

    /// <summary>Drops the anchor and all queued segments and continues at <paramref name="currentRate"/>.</summary>
    public void Reset(float currentRate)
    {
        lock (_gate)
        {
            _anchorRaw = double.NaN;
            _anchorMedia = 0d;
            _segmentRate = currentRate;
            _segments.Clear();
        }
    }

    /// <summary>Queues a rate-change segment at <paramref name="boundaryRaw"/>.</summary>
    public void ScheduleRateChangeAt(double rawNow, double boundaryRaw, float newRate)
    {
        // With no finite position an anchor cannot be placed, so the clock restarts at the new
        // rate.
        if (double.IsNaN(rawNow) || double.IsInfinity(rawNow))
        {
            Reset(newRate);
            return;
        }

        if (double.IsNaN(boundaryRaw) || double.IsInfinity(boundaryRaw))
            return;

        lock (_gate)
            ScheduleLocked(rawNow, boundaryRaw, newRate);
    }

    /// <summary>
    /// Converts a raw position to media seconds.
    /// </summary>
    public double ToMedia(double raw)
    {
        // Non-finite input is returned unchanged and never sets the anchor.
        if (double.IsNaN(raw) || double.IsInfinity(raw))
            return raw;

        lock (_gate)
            return ToMediaLocked(raw);
    }

    private void ScheduleLocked(double rawNow, double boundaryRaw, float newRate)
    {
        EnsureAnchor(rawNow);
        // Clamping to the anchor and to every queued start keeps the queue ascending, which the
        // Peek loop in ToMediaLocked relies on. With anchor 10 and a queued start of 12, a
        // boundary of 11 becomes 12.
        var start = Math.Max(boundaryRaw, _anchorRaw); // monotone: never before the current anchor
        foreach (var (s, _) in _segments)
            start = Math.Max(start, s);
        _segments.Enqueue((start, newRate));
    }

    private double ToMediaLocked(double raw)
    {
        EnsureAnchor(raw);

        while (_segments.Count > 0 && raw >= _segments.Peek().RawStart)
        {
            var (start, newRate) = _segments.Dequeue();
            // Close the finished segment at its old rate before switching. With anchor raw 10,
            // media 10, rate 1 and a boundary at 14 with rate 2, media becomes 14, and raw 16 then
            // maps to 18.
            _anchorMedia += (start - _anchorRaw) * _segmentRate;
            _anchorRaw = start;
            _segmentRate = newRate;
        }

        return _anchorMedia + (raw - _anchorRaw) * _segmentRate;
    }

    private void EnsureAnchor(double raw)
    {
        if (!double.IsNaN(_anchorRaw))
            return;

        // The first position seen becomes the anchor, and media equals raw there.
        _anchorRaw = raw;
        _anchorMedia = raw;
    }
}
