namespace Zalbelor.Net.Networking;

/// <summary>
/// Sliding-window rate limiter: at most <see cref="Permits"/> requests every <see cref="Window"/>;
/// admits when the window has headroom, otherwise waits. After <see cref="NotifyRateLimited"/>, admission is held off
/// until the cooldown has expired.
/// </summary>
/// <remarks>
/// The limiter is process-local: it only counts requests admitted through this instance.
/// </remarks>
public sealed class RequestRateLimiter : IDisposable
{
    private readonly Func<DateTime> _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<double> _jitter;
    /// <summary>
    /// Admission runs one caller at a time, which is what lets _grants go without a lock: only the
    /// holder of this semaphore reads or changes it.
    /// </summary>
    private readonly SemaphoreSlim _admission = new(1, 1);
    private readonly Queue<DateTime> _grants = new();
    private readonly object _sync = new();
    private DateTime _cooldownUntil = DateTime.MinValue;

    // The cooldown is stretched by up to 50% of random jitter.
    private const double JitterFraction = 0.5;

    /// <summary>
    /// <param name="permits">Maximum requests admitted within any <paramref name="window"/> (>= 1).</param>
    /// <param name="window">Sliding window length (> <see cref="TimeSpan.Zero"/>).</param>
    /// <param name="cooldown">Hold-off after <see cref="NotifyRateLimited"/>; null means one <paramref name="window"/>.</param>
    /// <param name="clock">UTC clock; defaults to DateTime.UtcNow. Tests inject a controllable clock.</param>
    /// <param name="delay">Wait primitive; defaults to Task.Delay. Tests replace it with a virtual wait that returns immediately but advances the clock.</param>
    /// <param name="jitter">Random sample in [0,1]; defaults to Random.NextDouble. Tests inject a fixed value to make the cooldown deterministic.</param>
    /// </summary>
    public RequestRateLimiter(
        int permits,
        TimeSpan window,
        TimeSpan? cooldown = null,
        Func<DateTime>? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<double>? jitter = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(permits, 1);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(window, TimeSpan.Zero);
        Permits = permits;
        Window = window;
        Cooldown = cooldown ?? window;
        _clock = clock ?? (() => DateTime.UtcNow);
        _delay = delay ?? ((span, ct) => Task.Delay(span, ct));
        _jitter = jitter ?? (() => Random.Shared.NextDouble());
    }

    /// <summary>Maximum requests admitted within one <see cref="Window"/>.</summary>
    public int Permits { get; }

    /// <summary>Sliding window length; a grant leaves the window Window after its grant time.</summary>
    public TimeSpan Window { get; }

    /// <summary>The base hold-off after rate-limiting; the jitter scales it up by up to 50%. The default equals <see cref="Window"/>.</summary>
    public TimeSpan Cooldown { get; }

    /// <summary>
    /// Waits until a request is admitted: (1) the cooldown set by <see cref="NotifyRateLimited"/> has expired and
    /// (2) a permit is free in the window. The cooldown is waited out first, then the window quota is checked.
    /// </summary>
    /// <remarks>
    /// Admission is serialized through <see cref="_admission"/>, held while waiting.
    /// </remarks>
    public async Task AcquireAsync(CancellationToken ct = default)
    {
        await _admission.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            while (true)
            {
                // Grants at least Window old are dropped first, so one exactly Window old no
                // longer counts.
                var now = _clock();
                while (_grants.Count > 0 && now - _grants.Peek() >= Window) _grants.Dequeue();

                DateTime cooldownUntil;
                lock (_sync) cooldownUntil = _cooldownUntil;
                // Example: 2 permits per 10s with grants at t=0 and t=3. At t=4 the wait is 0 + 10
                // - 4 = 6s.
                var wait = TimeSpan.Zero;
                if (cooldownUntil > now) wait = cooldownUntil - now;
                else if (_grants.Count >= Permits) wait = _grants.Peek() + Window - now;
                if (wait <= TimeSpan.Zero)
                {
                    _grants.Enqueue(now);
                    return;
                }
                // After waiting, the loop re-reads the clock and the cooldown, since
                // NotifyRateLimited may have pushed the cooldown further in the meantime.
                await _delay(wait, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            // The semaphore is released on cancellation too, so a cancelled waiter does not block
            // later callers.
            _admission.Release();
        }
    }

    /// <summary>Disposes the internal admission semaphore.</summary>
    public void Dispose() => _admission.Dispose();

    /// <summary>
    /// Reports that the server throttled a request: sets the cooldown to now + <see cref="Cooldown"/> scaled by
    /// 1 + up to 50% jitter. An earlier-ending cooldown never shortens an existing one.
    /// </summary>
    public void NotifyRateLimited()
    {
        // Example: a Cooldown of 10s and jitter of 0.4 give 10 × 1.2 = 12s. Clamping keeps the
        // result between 10s and 15s.
        var scaled = Cooldown * (1 + (JitterFraction * Math.Clamp(_jitter(), 0, 1)));
        var until = _clock() + scaled;
        lock (_sync)
        {
            // Only a later end time replaces the current one.
            if (until > _cooldownUntil) _cooldownUntil = until;
        }
    }
}
