namespace Zalbelor.Net.Networking;

/// <summary>
/// Per-request throttle controller with a global entry key (<see cref="GlobalKey"/>) and a per-URL key (host+path),
/// so one throttled endpoint does not stop requests to other endpoints beyond the shorter global cooldown.
///
/// Lifecycle: before each request, <see cref="WaitAsync"/> waits out the remaining cooldown of the key and of the global entry;
/// after a throttling response, <see cref="NoteRateLimited"/> adds a strike to the key (exponential backoff, capped) and to the
/// global entry; after a success, <see cref="NoteSuccess"/> clears the strikes of both keys.
/// </summary>
public sealed class RequestThrottle
{
    /// <summary>The key of the global entry.</summary>
    public const string GlobalKey = "*";

    // Waits are stretched by up to 25% of random jitter so that retries do not move in lockstep.
    private const double JitterFraction = 0.25;

    private readonly Func<DateTime> _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<double> _jitter;
    /// <summary>
    /// System.Threading.Lock; EnterScope releases it when the using scope ends.
    /// </summary>
    private readonly Lock _sync = new();
    private readonly Dictionary<string, State> _states = new(StringComparer.Ordinal);

    /// <summary>
    /// State is a struct, so a copy taken from the dictionary must be written back for a change to
    /// stick.
    /// </summary>
    private struct State
    {
        public DateTime Until;
        public int Strikes;
    }

    /// <summary>
    /// <param name="baseCooldown">Base cooldown of a per-URL key; the default is 2s.</param>
    /// <param name="globalBaseCooldown">Base cooldown for the global entry; the default is 1s.</param>
    /// <param name="maxCooldown">Cap on a single cooldown; the default is 30s, and it is never below the base cooldown.</param>
    /// <param name="maxHold">Cap on the total wait of one <see cref="WaitAsync"/> call; the default is 60s.</param>
    /// <param name="clock">UTC clock provider; defaults to DateTime.UtcNow. Tests inject a controllable clock.</param>
    /// <param name="delay">Wait primitive; defaults to Task.Delay. Tests inject a virtual wait (returns immediately, advances the clock).</param>
    /// <param name="jitter">Random sample in [0,1]; defaults to Random.NextDouble. Tests inject a fixed value to make waits deterministic.</param>
    /// </summary>
    public RequestThrottle(
        TimeSpan? baseCooldown = null,
        TimeSpan? globalBaseCooldown = null,
        TimeSpan? maxCooldown = null,
        TimeSpan? maxHold = null,
        Func<DateTime>? clock = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<double>? jitter = null)
    {
        BaseCooldown = baseCooldown ?? TimeSpan.FromSeconds(2);
        GlobalBaseCooldown = globalBaseCooldown ?? TimeSpan.FromSeconds(1);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(BaseCooldown, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(GlobalBaseCooldown, TimeSpan.Zero);
        var requestedCap = maxCooldown ?? TimeSpan.FromSeconds(30);
        // Example: a base of 2s with a requested cap of 1s yields a cap of 2s.
        MaxCooldown = requestedCap > BaseCooldown ? requestedCap : BaseCooldown;
        MaxHold = maxHold ?? TimeSpan.FromSeconds(60);
        _clock = clock ?? (() => DateTime.UtcNow);
        _delay = delay ?? ((span, ct) => Task.Delay(span, ct));
        _jitter = jitter ?? (() => Random.Shared.NextDouble());
    }

    /// <summary>Base cooldown of a per-URL key: the n-th strike gives BaseCooldown * 2^(n-1), capped at MaxCooldown.</summary>
    public TimeSpan BaseCooldown { get; }

    /// <summary>Base cooldown of the global key.</summary>
    public TimeSpan GlobalBaseCooldown { get; }

    /// <summary>The cap on a single cooldown.</summary>
    public TimeSpan MaxCooldown { get; }

    /// <summary>The cap on the total time one <see cref="WaitAsync"/> call waits.</summary>
    public TimeSpan MaxHold { get; }

    /// <summary>
    /// Resolves a URL to its per-URL key: host + path for an absolute URL, "?" + the URL text otherwise, "-" for null.
    /// </summary>
    public static string KeyFor(Uri url)
        => url is null ? "-" : (url.IsAbsoluteUri ? url.Host : "?") + (url.IsAbsoluteUri ? url.AbsolutePath : url.ToString());

    /// <summary>
    /// Waits until the combined cooldown (<see cref="GlobalKey"/> and <paramref name="key"/>) has expired, adding jitter to each
    /// wait and re-checking afterwards; the total wait of one call is capped at <see cref="MaxHold"/>.
    /// </summary>
    public async Task WaitAsync(string key, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(key);
        var held = TimeSpan.Zero;
        // Once held reaches MaxHold, the call returns even if a cooldown remains.
        while (held < MaxHold)
        {
            var remaining = CombinedRemainingCooldown(key);
            if (remaining is not { } cooldown) return; // no active cooldown
            // Example: 4s remaining and jitter of 0.5 give 4 + 4 × 0.125 = 4.5s.
            var withJitter = cooldown + (cooldown * (JitterFraction * ClampedJitter()));
            // The last slice is trimmed to the hold left: with MaxHold 60s and 55s already held,
            // at most 5s more.
            var slice = withJitter < MaxHold - held ? withJitter : MaxHold - held;
            if (slice <= TimeSpan.Zero) return;
            held += slice;
            // The cooldown is re-checked after each slice because NoteRateLimited may extend it
            // during the wait.
            await _delay(slice, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Records a throttling response: adds a strike to <paramref name="key"/> (and to <see cref="GlobalKey"/> with its own base)
    /// and returns the key's new cooldown. A cooldown end time never moves earlier.
    /// </summary>
    public TimeSpan NoteRateLimited(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        var cooldown = Strike(key, BaseCooldown);
        // The global key itself gets only one strike, at BaseCooldown, not a second one at
        // GlobalBaseCooldown.
        if (!string.Equals(key, GlobalKey, StringComparison.Ordinal)) Strike(GlobalKey, GlobalBaseCooldown);
        return cooldown;
    }

    /// <summary>
    /// Records a success: clears the strikes of <paramref name="key"/> and of <see cref="GlobalKey"/>. A cooldown that is still
    /// running is kept until it expires.
    /// </summary>
    public void NoteSuccess(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        ClearStrikes(key);
        if (!string.Equals(key, GlobalKey, StringComparison.Ordinal)) ClearStrikes(GlobalKey);
    }

    /// <summary>Remaining cooldown for <paramref name="key"/>, or null if there is none (or it has expired).</summary>
    public TimeSpan? RemainingCooldown(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        lock (_sync) return RemainingCooldownLocked(key);
    }

    // Caller holds _sync.
    private TimeSpan? RemainingCooldownLocked(string key)
    {
        if (!_states.TryGetValue(key, out var state)) return null;
        var remaining = state.Until - _clock();
        return remaining > TimeSpan.Zero ? remaining : null;
    }

    // The longer of the key's and the global entry's remaining cooldowns, or null if neither has one.
    private TimeSpan? CombinedRemainingCooldown(string key)
    {
        using var lifetime = _sync.EnterScope();
        var keyed = RemainingCooldownLocked(key);
        // For the global key, only its own entry applies.
        if (string.Equals(key, GlobalKey, StringComparison.Ordinal)) return keyed;
        var global = RemainingCooldownLocked(GlobalKey);
        return (keyed, global) switch
        {
            (null, null) => null,
            (not null, not null) => keyed!.Value > global!.Value ? keyed.Value : global.Value,
            (null, not null) => global,
            _ => keyed,
        };
    }

    private TimeSpan Strike(string key, TimeSpan baseCooldown)
    {
        using var lifetime = _sync.EnterScope();
        State state = _states.TryGetValue(key, out var existing)
            ? existing
            : new State();
        // A new key starts with zero strikes and Until at DateTime.MinValue, so its first strike
        // lands at one base cooldown.
        state.Strikes += 1;
        // The exponent is capped at 32 so the multiplier stays finite; MaxCooldown caps the result.
        double multiplier = Math.Pow(2, Math.Min(state.Strikes - 1, 32));
        var exponential = baseCooldown * multiplier;
        var cooldown = exponential < MaxCooldown ? exponential : MaxCooldown;
        var candidate = _clock() + cooldown;
        // A shorter new cooldown never cuts a running one short.
        state.Until = candidate > state.Until ? candidate : state.Until;
        _states[key] = state;
        return cooldown;
    }

    private void ClearStrikes(string key)
    {
        using var lifetime = _sync.EnterScope();
        // An unknown key, or one without strikes, is left alone.
        if (!_states.TryGetValue(key, out var state) || state.Strikes <= 0) return;
        state.Strikes = 0;
        // Expired entries are removed. A running cooldown stays so that WaitAsync still honours
        // it.
        if (state.Until <= _clock()) _states.Remove(key);
        else _states[key] = state;
    }

    private double ClampedJitter()
    {
        return Math.Clamp(_jitter(), 0, 1);
    }
}
