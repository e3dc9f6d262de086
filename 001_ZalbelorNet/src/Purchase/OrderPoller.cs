using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Purchase;

// Order status polling with backoff.
//
// Cadence: 3s x3 (fast) -> 5s, with a server "charge pending" answer doubling the wait up to a 15s cap.
//   - 1002 (not found / transient on a fresh id) retries on the current cadence, 3 times.
//   - network failures retry on the current cadence and stop at 10 in a row.
//
// Counters: the network-failure count is a public, live reading of NetworkFailures;
// it resets to 0 only when a poll gets through. Anything else neither resets nor ticks
// it — in particular, a 1004 (charge pending) answer is neither a failure nor a
// success, so it leaves the count alone.
public sealed class OrderPoller
{
    public static readonly TimeSpan FastInterval = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan SlowInterval = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan MaxInterval = TimeSpan.FromSeconds(15);

    public const int FastAttempts = 3;           // fast attempts before stepping up
    public const int NotFoundTolerance = 3;
    public const int NetworkFailureLimit = 10;
    public const int NetworkHintThreshold = 5;

    // fetch(appId, orderId, ct) returns a state: 0 pending, 1 done, -1 expired, 2 failed.
    // sleep(delay, ct) is injected so tests never wait in real time.
    private readonly Func<int, long, CancellationToken, Task<int>> _fetch;
    private readonly Func<TimeSpan, CancellationToken, Task> _sleep;
    private readonly Func<DateTime> _now;

    public OrderPoller(Func<int, long, CancellationToken, Task<int>> fetch,
                       Func<TimeSpan, CancellationToken, Task>? sleep = null,
                       Func<DateTime>? now = null)
    {
        _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
        _sleep = sleep ?? ((d, token) => Task.Delay(d, token));
        _now = now ?? (() => DateTime.UtcNow);
    }

    // Running total of consecutive network failures this run. Reset to 0 by a poll
    // that produced an answer; left alone by one that is neither a failure nor a success.
    public int NetworkFailures { get; private set; }

    private readonly object _gate = new();
    private CancellationTokenSource? _sleeper;
    private volatile bool _cancelled;
    private volatile bool _nudged;

    // Called when the waiting page regains the foreground. The in-flight sleep is cut
    // short and no sleep is taken before the next poll; the ladder keeps its current rung.
    // Safe to call from any thread, including before the loop exists.
    public void Nudge()
    {
        _nudged = true;
        CancelSleeper();
    }

    // Called when the user dismisses the poll. Cancels the in-flight sleep and stops the loop.
    public void Cancel()
    {
        _cancelled = true;
        CancelSleeper();
    }

    private void CancelSleeper()
    {
        lock (_gate)
        {
            // Cancelling under the gate keeps it in step with the swap and clear in PauseAsync.
            try { _sleeper?.Cancel(); }
            catch (ObjectDisposedException) { /* Cancel raced a sleeper that just finished. */ }
        }
    }

    // onTick is invoked after each poll so the UI can show elapsed time and a network warning.
    public async Task<OrderPollResult> RunAsync(
        int appId, long orderId, TimeSpan timeout,
        Action<OrderPollState, int>? onTick = null,
        CancellationToken ct = default)
    {
        DateTime started = _now.Invoke();
        int attempts = 0;
        int notFound = 0;
        // A 1004 answer doubles from whatever rung is current: 3s -> 6s -> 12s -> 15s. A doubled
        // interval is never pulled back down to SlowInterval, because the step-up only raises
        // intervals below 5s.
        TimeSpan interval = FastInterval;

        // The counter is an observable of this run, not of any earlier one.
        NetworkFailures = 0;
        while (!_cancelled && !ct.IsCancellationRequested)
        {
            // The deadline is checked only before each poll. A fetch started just before it may
            // finish after it, and its answer still counts.
            if (_now.Invoke() - started >= timeout)
                return new OrderPollResult(OrderPollState.Expired, null);

            try
            {
                int status = await _fetch.Invoke(appId, orderId, ct).ConfigureAwait(false);
                // Any answer, even "pending", ends both streaks. The 1002 count therefore only
                // trips on consecutive not-founds.
                notFound = 0;
                NetworkFailures = 0;
                switch (status)
                {
                    case 1:  return new OrderPollResult(OrderPollState.Paid, null);
                    case 2:  return new OrderPollResult(OrderPollState.ChargeFailed, null);
                    case -1: return new OrderPollResult(OrderPollState.Expired, null);
                    default: break; // pending, keep polling
                }
            }
            catch (ApiException e) when (e.IsSessionExpired)
            {
                return new OrderPollResult(OrderPollState.Failed, e.LocalizedMessage);
            }
            catch (ApiException e) when (e.IsCancelled)
            {
                return new OrderPollResult(OrderPollState.Cancelled, null);
            }
            catch (ApiException e) when (e.Kind == ApiErrorKind.Server && e.Code == 1002)
            {
                // Transient on a fresh order id: retry a few times.
                if (++notFound >= NotFoundTolerance)
                    return new OrderPollResult(OrderPollState.NotFound, null);
            }
            catch (ApiException e) when (e.Kind == ApiErrorKind.Server && e.Code == 1004)
            {
                // Server reports the charge is still pending: back off, up to 15s.
                interval = interval * 2 > MaxInterval ? MaxInterval : interval * 2;
            }
            catch (ApiException e)
            {
                // This catch gets any API error not matched above, and it counts toward the same
                // limit as a dropped connection.
                if (++NetworkFailures >= NetworkFailureLimit)
                    return new OrderPollResult(OrderPollState.Failed, e.LocalizedMessage);
            }
            catch (OperationCanceledException)
            {
                // Raised when ct cancels an in-flight fetch.
                return new OrderPollResult(OrderPollState.Cancelled, null);
            }
            catch (Exception e)
            {
                // Exceptions that are not API errors tick the same counter and use the same limit.
                if (++NetworkFailures >= NetworkFailureLimit)
                    return new OrderPollResult(OrderPollState.Failed, e.Message);
            }

            // The count reported here is the live streak. A 1004 answer reports it unchanged.
            onTick?.Invoke(OrderPollState.Waiting, NetworkFailures);

            // Step up to the slow cadence only after the fast cadence has run dry.
            if (++attempts > FastAttempts && interval < SlowInterval) interval = SlowInterval;

            // Cancel() may land during the fetch or the tick. Checking here stops the loop before
            // another sleep starts.
            if (_cancelled) break;
            await PauseAsync(interval, ct).ConfigureAwait(false);
        }

        // Reached only through the cancel flag or the token. Timeouts and final states return from
        // inside the loop.
        return new OrderPollResult(OrderPollState.Cancelled, null);
    }

    // A nudge that arrives while the sleep is open cuts it short and the loop polls at
    // once; one that arrives while the poll is in flight is held for the next pause.
    // Either way the nudge is spent there.
    private async Task PauseAsync(TimeSpan interval, CancellationToken ct)
    {
        // A nudge that arrived while the poll was in flight found no sleeper to cancel, so it is
        // honoured here by skipping the sleep entirely.
        if (_nudged) { _nudged = false; return; }

        CancellationTokenSource cts;
        // Assigned under the gate so CancelSleeper sees either no sleeper or this one. Linking to
        // ct lets the caller's token end the sleep too.
        lock (_gate) { cts = _sleeper = CancellationTokenSource.CreateLinkedTokenSource(ct); }

        try
        {
            await _sleep.Invoke(interval, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* cancelled by Cancel() or Nudge(): the loop re-checks the flags */ }
        finally
        {
            // Clear the field only if it still holds this source, so a later pause's sleeper is
            // never dropped by an earlier pause finishing.
            lock (_gate) { if (ReferenceEquals(_sleeper, cts)) _sleeper = null; }
            cts.Dispose();
            // Spend here any nudge that cut this sleep short, so it cannot also skip the following
            // pause.
            _nudged = false;
        }
    }
}
