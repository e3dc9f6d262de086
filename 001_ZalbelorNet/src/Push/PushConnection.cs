using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Support;

namespace Zalbelor.Net.Push;

/// <summary>
/// Owns the long-lived push WebSocket: connect, receive/parse loop,
/// 10-second heartbeat, and reconnect with capped exponential backoff.
/// </summary>
/// <remarks>
/// <para>
/// Concurrency model: a private <see cref="SemaphoreSlim"/> guards <c>_running</c>, <c>_socket</c>,
/// <c>_heartbeatCts</c> and the reconnect-backoff state. The heartbeat task and the receive loop each
/// grab the lock briefly, snapshot the bits they need, release the lock, do IO, then start the next
/// iteration. Cancellation is cooperative via the per-task <see cref="CancellationToken"/> plus an
/// internal <see cref="CancellationTokenSource"/> on the connection.
/// </para>
/// <para>
/// Lifecycle: <see cref="Start"/> kicks off an async connect pipeline and returns immediately — its
/// caller does not await it, and a stopped connection (<c>_running</c> false) makes the
/// pipeline a silent no-op. <see cref="OnShouldRecheckLogin"/> and <see cref="OnUserProfileChanged"/>
/// are invoked outside <c>_gate</c> at every call site, so a reaction that re-enters
/// <see cref="Start"/> on this instance cannot deadlock against a held <c>_gate</c>. The receive loop
/// stops on the parent token, <see cref="StopAsync"/>, or a close/error. Synchronous
/// <see cref="Dispose"/> tears the semaphore down without awaiting close.
/// </para>
/// </remarks>
public sealed class PushConnection : IDisposable
{
    /// <summary>Verbatim heartbeat frame sent every heartbeat interval.</summary>
    public const string Heartbeat = "{\"cmd_key\":2,\"sequence_id\":2001,\"body\":\"\"}";

    private readonly PushService _pushService;
    private readonly ClientInfo _clientInfo;
    private readonly Func<string?> _cookieHeader;
    private readonly Func<IPushSocket> _socketFactory;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly TimeSpan _heartbeatInterval;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private IPushSocket? _socket;
    private bool _running;
    private TimeSpan _reconnectDelay = TimeSpan.FromSeconds(2);
    private int _sequenceId = 1001;
    private int _pullSequenceId = 3000;
    private string? _maxId;
    private bool _didInitMaxId;
    private bool _hasConnectedBefore;
    private CancellationTokenSource? _runCts;
    private CancellationTokenSource? _heartbeatCts;

    /// <param name="pushService">Resolves the push WebSocket host.</param>
    /// <param name="clientInfo">Client identification used for the connect URL and headers.</param>
    /// <param name="cookieHeader">Possibly-null cookie string — <c>null</c> means "no cookie configured"
    /// and the connection stays idle.</param>
    /// <param name="socketFactory">Returns a fresh socket per connect attempt. Tests inject a fake that
    /// supplies a scripted frame sequence without touching the network.</param>
    /// <param name="delay">Backoff delay; defaults to <see cref="Task.Delay(TimeSpan, CancellationToken)"/>.</param>
    /// <param name="heartbeatInterval">Send interval; defaults to 10 seconds.</param>
    public PushConnection(
        PushService pushService,
        ClientInfo clientInfo,
        Func<string?> cookieHeader,
        Func<IPushSocket> socketFactory,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeSpan? heartbeatInterval = null)
    {
        ArgumentNullException.ThrowIfNull(pushService);
        ArgumentNullException.ThrowIfNull(clientInfo);
        ArgumentNullException.ThrowIfNull(cookieHeader);
        ArgumentNullException.ThrowIfNull(socketFactory);

        _pushService = pushService;
        _clientInfo = clientInfo;
        _cookieHeader = cookieHeader;
        _socketFactory = socketFactory;
        _delay = delay ?? ((span, ct) => Task.Delay(span, ct));
        _heartbeatInterval = heartbeatInterval ?? TimeSpan.FromSeconds(10);
    }

    /// <summary>
    /// Invoked from <see cref="ScheduleReconnectAsync"/> (a failure path), on a state-0 push body,
    /// on a type-116 frame and on a type-149 pull event; always outside <c>_gate</c>.
    /// </summary>
    public Action? OnShouldRecheckLogin { get; set; }

    /// <summary>
    /// Invoked outside <c>_gate</c> on the first <c>MaxId</c> after a reconnect and for each
    /// type-138 pull event.
    /// </summary>
    public Action? OnUserProfileChanged { get; set; }

    /// <summary>
    /// Invoked from <c>HandlePullDataAsync</c> for each purchase-QR event surfaced by
    /// <see cref="PushPullParser"/> on a pull response.
    /// Fires after <c>OnShouldRecheckLogin</c> / <c>OnUserProfileChanged</c> on the same push so a
    /// host can order browser-session lifecycle events predictably.
    /// </summary>
    public Action<PushPurchaseQrEvent>? OnPurchaseQrCodeEvent { get; set; }

    /// <summary>
    /// Starts the connection: marks it running and dispatches the connect pipeline without awaiting it.
    /// </summary>
    public void Start()
    {
        // A second Start while running returns false and launches no second pipeline.
        var (shouldConnect, token) = MarkRunningLocked();
        if (shouldConnect)
        {
            // The task is discarded; ConnectAsync catches its own failures and routes them to a
            // reconnect.
            _ = ConnectAsync(token);
        }
    }

    /// <summary>
    /// Stops the connection: cancels heartbeat + receive loop, closes the socket.
    /// </summary>
    public async Task StopAsync()
    {
        // CancellationToken.None guarantees Stop always gets the gate and cannot be cancelled
        // partway.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        IPushSocket? socketToClose;
        try
        {
            _running = false;
            StopHeartbeatLocked();
            socketToClose = _socket;
            _socket = null;
        }
        finally
        {
            _gate.Release();
        }

        // Cancel the run-cts so an in-flight ScheduleReconnectAsync
        // wakes from its delay and short-circuits via _running.
        _runCts?.Cancel();

        if (socketToClose is null)
        {
            return;
        }

        try
        {
            await socketToClose.CloseAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Best-effort close; the connection is being torn down.
        }
        await socketToClose.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous best-effort teardown for callers (e.g. tests) that cannot <c>await</c>.
    /// </summary>
    /// <remarks>
    /// Disposes the semaphore and both cancellation sources without closing the socket — callers that
    /// need a graceful socket close should <see cref="StopAsync"/> first then Dispose. In-flight awaits
    /// will surface <see cref="ObjectDisposedException"/>.
    /// </remarks>
    public void Dispose()
    {
        _gate.Dispose();
        _runCts?.Dispose();
        _heartbeatCts?.Dispose();
    }

    /// <summary>Test-only seam: marks <c>_running = true</c> and issues a token without dispatching <see cref="ConnectAsync"/>.</summary>
    internal CancellationToken StartForTests() => MarkRunningLocked().Token;

    private (bool ShouldConnect, CancellationToken Token) MarkRunningLocked()
    {
        _gate.Wait();
        try
        {
            if (_running)
            {
                // _runCts is always set while _running is true, because both are assigned together
                // below.
                return (false, _runCts!.Token);
            }

            _running = true;
            // Each run gets a fresh token source, so the cancelled token from an earlier Stop
            // cannot cancel the new run.
            _runCts?.Dispose();
            _runCts = new CancellationTokenSource();
            return (true, _runCts.Token);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Connects once and, on success, starts the heartbeat and receive loops; failures schedule a reconnect.</summary>
    internal async Task ConnectAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        string? cookie;
        bool running;
        try
        {
            running = _running;
            // The cookie is read on every attempt, so a reconnect picks up a refreshed cookie. A
            // null cookie returns without scheduling a reconnect.
            cookie = _cookieHeader();
        }
        finally
        {
            _gate.Release();
        }

        if (!running || cookie is null)
        {
            return;
        }

        try
        {
            // A failed host lookup lands in the outer catch and schedules a reconnect.
            var host = await _pushService.GetWebSocketHostAsync(ct).ConfigureAwait(false);

            // Capture the current sequence id under the lock so this attempt keeps a stable id.
            await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            int sequenceNumber;
            try
            {
                running = _running;
                sequenceNumber = _sequenceId;
            }
            finally
            {
                _gate.Release();
            }

            // StopAsync may have run during the host lookup.
            if (!running)
            {
                return;
            }

            var connectUrl = BuildConnectUrl(host, _clientInfo, sequenceNumber);
            var headers = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["Cookie"] = cookie,
                ["User-Agent"] = _clientInfo.UserAgent,
            };

            var socket = _socketFactory();
            await socket.ConnectAsync(connectUrl, headers, ct).ConfigureAwait(false);

            await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            bool stillRunning;
            try
            {
                // Stop may have run during the handshake; a socket that arrives after Stop is
                // closed below instead of stored.
                stillRunning = _running;
                if (stillRunning)
                {
                    _socket = socket;
                    _reconnectDelay = TimeSpan.FromSeconds(2);
                    // Cleared so the first pull response on this socket seeds the cursor again.
                    _didInitMaxId = false;
                    _maxId = null;
                    // The previous connection's heartbeat is cancelled before a new one starts, so
                    // only one heartbeat loop sends at a time.
                    _heartbeatCts?.Cancel();
                    _heartbeatCts = new CancellationTokenSource();

                    // Heartbeat + receive loops are fire-and-forget tasks owned by this attempt;
                    // their termination wakes the connection-level retry through the gate.
                    _ = HeartbeatLoopAsync(_heartbeatCts.Token);
                    // The receive loop takes the run token, not the heartbeat token, so cancelling
                    // a heartbeat does not end receiving.
                    _ = ReceiveLoopAsync(socket, ct);
                }
            }
            finally
            {
                _gate.Release();
            }

            if (!stillRunning)
            {
                try
                {
                    await socket.CloseAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }

                await socket.DisposeAsync().ConfigureAwait(false);
            }
        }
        catch
        {
            // OperationCanceledException is also caught here; ScheduleReconnectAsync returns at
            // once when the connection is no longer running.
            await ScheduleReconnectAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds the push WebSocket connect URL: host plus seven percent-encoded query parameters.
    /// </summary>
    internal static Uri BuildConnectUrl(
        WebSocketHost host,
        ClientInfo clientInfo,
        int sequenceId)
    {
        var queryParameters = new (string Key, string Value)[]
        {
            ("uid", host.UserId.ToString(CultureInfo.InvariantCulture)),
            ("client_version", clientInfo.ClientVersion),
            ("client_type", "5"),
            ("sequence_id", sequenceId.ToString(CultureInfo.InvariantCulture)),
            ("session", host.SessionId),
            ("device_id", clientInfo.DeviceId),
            ("source", clientInfo.ClientType),
        };

        // Every key and value is percent-encoded, and the parameters always appear in the order
        // listed.
        var url = host.WsUrl + "?" + string.Join("&", queryParameters.Select(pair =>
            FormEncoder.PercentEncode(pair.Key) + "=" + FormEncoder.PercentEncode(pair.Value)));

        // A malformed WsUrl throws here, and inside ConnectAsync that becomes a reconnect.
        return new Uri(url);
    }

    /// <summary>
    /// Schedules a reconnect with capped exponential backoff; the delay doubles up to 60 seconds.
    /// A failure reported for a socket that is no longer current (another path already reconnects)
    /// is ignored.
    /// </summary>
    internal async Task ScheduleReconnectAsync(CancellationToken ct, IPushSocket? failed = null)
    {
        TimeSpan delayTime;
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (!_running || failed is not null && !ReferenceEquals(failed, _socket))
            {
                return;
            }

            // Clearing _socket before the delay turns heartbeat and pull sends into no-ops while
            // disconnected.
            StopHeartbeatLocked();
            _socket = null;

            delayTime = _reconnectDelay;
            // Backoff runs 2, 4, 8, 16, 32, 60, 60… seconds and returns to 2 only after a connect
            // succeeds.
            _reconnectDelay = TimeSpan.FromSeconds(Math.Min(_reconnectDelay.TotalSeconds * 2, 60));
        }
        finally
        {
            _gate.Release();
        }

        // Invoke OUTSIDE the gate so a callback re-entering Start() or StopAsync()
        // on this instance cannot deadlock.
        OnShouldRecheckLogin?.Invoke();

        try
        {
            // StopAsync cancels the run token, so a pending backoff ends here without
            // reconnecting.
            await _delay(delayTime, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Stop may have run during the delay, so _running is checked again before connecting.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        bool running;
        try
        {
            running = _running;
        }
        finally
        {
            _gate.Release();
        }

        if (running)
        {
            await ConnectAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Heartbeat loop — sends <see cref="Heartbeat"/> every interval until cancelled.
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        // PeriodicTimer first ticks one full interval after connect, so the first heartbeat goes
        // out about 10 seconds in.
        using var timer = new PeriodicTimer(_heartbeatInterval);
        try
        {
            // Cancelling the token makes WaitForNextTickAsync throw OperationCanceledException,
            // which ends the loop.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                await SendHeartbeatOnceAsync(ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on StopAsync.
        }
    }

    internal async Task SendHeartbeatOnceAsync(CancellationToken ct)
    {
        // Keep the gate window short: snapshot the socket under the gate and release before the
        // network send.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        IPushSocket? socket;
        CancellationToken runToken;
        try
        {
            socket = _socket;
            runToken = _runCts?.Token ?? CancellationToken.None;
        }
        finally
        {
            _gate.Release();
        }

        if (socket is null)
        {
            return;
        }

        try
        {
            await socket.SendTextAsync(Heartbeat, ct).ConfigureAwait(false);
        }
        catch
        {
            await ScheduleReconnectAsync(runToken, socket).ConfigureAwait(false);
        }
    }

    private void StopHeartbeatLocked()
    {
        _heartbeatCts?.Cancel();
        _heartbeatCts = null;
    }

    internal async Task ReceiveLoopAsync(IPushSocket socket, CancellationToken ct)
    {
        while (true)
        {
            // _running is checked on every iteration so StopAsync ends the loop even when it takes
            // the socket away between receives.
            await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            bool running;
            try
            {
                running = _running;
            }
            finally
            {
                _gate.Release();
            }

            if (!running)
            {
                return;
            }

            string? message;
            try
            {
                // A StopAsync mid-receive cancels ct and surfaces here as OperationCanceledException;
                // the catch path then re-checks _running before scheduling a reconnect.
                message = await socket.ReceiveTextAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                await ScheduleReconnectAsync(ct, socket).ConfigureAwait(false);
                return;
            }

            // Null means the peer sent a close frame; it is handled like a receive failure.
            if (message is null)
            {
                await ScheduleReconnectAsync(ct, socket).ConfigureAwait(false);
                return;
            }

            // Frames are handled one at a time on the receive loop, so a slow callback delays the
            // next receive.
            await HandleAsync(message, ct).ConfigureAwait(false);
        }
    }

    internal async Task HandleAsync(string text, CancellationToken ct)
    {
        JsonDocument doc;
        try
        {
            // Text that is not valid JSON is dropped without affecting the connection.
            doc = JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            return;
        }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            // A missing or non-integer "type" becomes 0.
            var type = TryGetInt(root, "type", out var typeValue) ? typeValue : 0;

            // Only type 511 and type 116 frames are acted on; type 0 (missing or non-integer) and
            // every other type fall through.
            if (type == 511
                && root.TryGetProperty("body", out var body)
                && body.ValueKind == JsonValueKind.String)
            {
                var raw = body.GetString() ?? string.Empty;

                // A body that parses as pull data is a pull response and skips the state check
                // below.
                if (PushPullParser.ParsePullData(raw) is { } pull)
                {
                    await HandlePullDataAsync(pull, ct).ConfigureAwait(false);
                    return;
                }

                int? state = null;
                try
                {
                    using var inner = JsonDocument.Parse(raw);
                    if (inner.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        // A body object without an integer "state" counts as 1, so it never
                        // triggers a login recheck. A body that is not an object leaves state null
                        // and is ignored.
                        state = TryGetInt(inner.RootElement, "state", out var stateValue) ? stateValue : 1;
                    }
                }
                catch (JsonException)
                {
                    return;
                }

                if (state is null)
                {
                    return;
                }

                if (state == 0)
                {
                    OnShouldRecheckLogin?.Invoke();
                    return;
                }

                await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                bool needMaxIdPull;
                try
                {
                    needMaxIdPull = !_didInitMaxId;
                }
                finally
                {
                    _gate.Release();
                }

                // A push arriving before this connection's cursor is seeded sends a "0" pull to
                // seed it.
                if (needMaxIdPull)
                {
                    await SendPullAsync("0", ct).ConfigureAwait(false);
                }
            }
            else if (type == 116)
            {
                OnShouldRecheckLogin?.Invoke();

                await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                bool didInit;
                string? currentMaxId;
                try
                {
                    didInit = _didInitMaxId;
                    currentMaxId = _maxId;
                }
                finally
                {
                    _gate.Release();
                }

                // Before seeding, a 116 frame only triggers the login recheck and no pull is sent.
                if (didInit)
                {
                    // The cursor can still be null after seeding if the response carried no MaxId,
                    // so "0" is used.
                    await SendPullAsync(currentMaxId ?? "0", ct).ConfigureAwait(false);
                }
            }
        }

        // Frames of any other type drop silently.
    }

    /// <summary>
    /// Builds the pull-request frame for one poll. <paramref name="pullSequenceId"/> is the
    /// per-connection counter; <paramref name="id"/> is the cursor (<c>MaxId</c> from the pull
    /// response, <c>"0"</c> to seed from the current watermark).
    /// </summary>
    /// <param name="pullSequenceId">Per-connection sequence id for this frame.</param>
    /// <param name="id">Cursor: <c>"0"</c> from a fresh connection, <c>MaxId</c> thereafter.</param>
    public static string BuildPullFrame(int pullSequenceId, string id)
    {
        // The id is inserted as-is, then the whole inner object is escaped so it becomes a JSON
        // string value. Backslashes are escaped before quotes; the other order would double the
        // escapes added for the quotes.
        var rawInner = "{\"id\":\"" + id + "\",\"type\":115}";
        var escapedInner = rawInner
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);

        // BuildPullFrame(3001, "0") gives
        // {"cmd_key":16781314,"sequence_id":3001,"body":"{\"id\":\"0\",\"type\":115}"}.
        return $"{{\"cmd_key\":16781314,\"sequence_id\":{pullSequenceId},\"body\":\"{escapedInner}\"}}";
    }

    private async Task SendPullAsync(string id, CancellationToken ct)
    {
        int sequenceId = 0;

        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        IPushSocket? socket;
        try
        {
            socket = _socket;
            if (socket is not null)
            {
                // Reserve the sequence id under the lock so a concurrent send observes a
                // monotonically increasing counter.
                _pullSequenceId++;
                sequenceId = _pullSequenceId;
            }
        }
        finally
        {
            _gate.Release();
        }

        if (socket is null)
        {
            // Between connections there is no socket, so the pull is dropped and no sequence id is
            // used.
            return;
        }

        var frame = BuildPullFrame(sequenceId, id);
        try
        {
            await socket.SendTextAsync(frame, ct).ConfigureAwait(false);
        }
        catch
        {
            // Send failure leaves the socket broken; reconnect will replace it.
        }
    }

    private async Task HandlePullDataAsync(PushPullData pull, CancellationToken ct)
    {
        // OnUserProfileChanged + dispatched event-type callbacks are invoked
        // AFTER we release _gate.
        bool fireProfileChanged = false;
        var eventsToDispatch = new List<int>();
        var qrEventsToDispatch = new List<PushPurchaseQrEvent>();
        bool shouldContinuePull = false;
        string? continueMaxId = null;

        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // A response without MaxId keeps the previous cursor.
            if (pull.MaxId is { } newMaxId)
            {
                _maxId = newMaxId;
            }

            // _didInitMaxId resets on every successful connect, so the first pull response of each
            // connection only seeds the cursor. _hasConnectedBefore persists across reconnects and
            // Stop/Start, so the very first connection signals nothing.
            var firstInit = !_didInitMaxId;
            _didInitMaxId = true;

            if (firstInit)
            {
                // The first MaxId of a connection only seeds the cursor; its events are not
                // dispatched. After a reconnect, a profile change is signalled once so the host
                // can catch up on anything missed while disconnected.
                if (_hasConnectedBefore)
                {
                    fireProfileChanged = true;
                }
                _hasConnectedBefore = true;
            }
            else
            {
                // After init, every event flows to the callbacks.
                eventsToDispatch.AddRange(pull.EventTypes);
                qrEventsToDispatch.AddRange(pull.PurchaseQrEvents);
            }

            // A pull response reporting more queued events triggers another pull from the updated
            // cursor. This repeats until IsLeft is 0, and that includes the seeding response.
            if (pull.IsLeft > 0)
            {
                shouldContinuePull = true;
                continueMaxId = _maxId;
            }
        }
        finally
        {
            _gate.Release();
        }

        // Callbacks run in a fixed order after the gate is released: profile change, then event
        // codes in arrival order, then purchase-QR events.
        if (fireProfileChanged)
        {
            OnUserProfileChanged?.Invoke();
        }

        foreach (var type in eventsToDispatch)
        {
            DispatchPush(type);
        }

        foreach (var event_ in qrEventsToDispatch)
        {
            OnPurchaseQrCodeEvent?.Invoke(event_);
        }

        if (shouldContinuePull)
        {
            await SendPullAsync(continueMaxId ?? "0", ct).ConfigureAwait(false);
        }
    }

    private void DispatchPush(int type)
    {
        switch (type)
        {
            // Codes other than 138 and 149 are ignored.
            case 138: OnUserProfileChanged?.Invoke(); break;
            case 149: OnShouldRecheckLogin?.Invoke(); break;
        }
    }

    private static bool TryGetInt(JsonElement obj, string propertyName, out int value)
    {
        // Strings, fractions and values outside the Int32 range all return false with value 0;
        // "511" as a string does not match.
        if (obj.TryGetProperty(propertyName, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt32(out value))
        {
            return true;
        }

        value = 0;
        return false;
    }
}

/// <summary>
/// One parsed push-message body from a WebSocket "pull" frame. When
/// <see cref="MaxId"/> is non-null the message is the response to a pull
/// request; <see cref="IsLeft"/> &gt; 0 means the server expects another pull to
/// drain the queue.
/// </summary>
/// <param name="MaxId">Cursor for the next pull request. Null when absent.</param>
/// <param name="IsLeft">Number of additional pending events. 0 = drained.</param>
/// <param name="EventTypes">Event codes carried in the <c>"data"</c> array of this pull.</param>
/// <param name="PurchaseQrEvents">
/// Typed view of <c>"data"</c> elements with <c>dataType</c> in
/// <c>{dpm_qrcode_success, dpm_qrcode_pay_success}</c>.
/// </param>
public sealed record PushPullData(
    string? MaxId,
    int IsLeft,
    IReadOnlyList<int> EventTypes,
    IReadOnlyList<PushPurchaseQrEvent>? PurchaseQrEvents = null)
{
    /// <summary>Typed view of <c>"data"</c>; defaults to empty when no purchase-QR event arrived.</summary>
    public IReadOnlyList<PushPurchaseQrEvent> PurchaseQrEvents { get; init; } =
        PurchaseQrEvents ?? System.Array.Empty<PushPurchaseQrEvent>();

    public bool Equals(PushPullData? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // List properties are compared by content, because the record's generated equality would
        // compare list references.
        return MaxId == other.MaxId
            && IsLeft == other.IsLeft
            && EventTypes.SequenceEqual(other.EventTypes)
            && PurchaseQrEvents.SequenceEqual(other.PurchaseQrEvents);
    }

    public override int GetHashCode()
    {
        // Purchase-QR events are left out of the hash; records that are equal still hash equally
        // because Equals checks more fields than the hash uses.
        var hash = new HashCode();
        hash.Add(MaxId);
        hash.Add(IsLeft);
        foreach (var eventType in EventTypes)
        {
            hash.Add(eventType);
        }

        return hash.ToHashCode();
    }
}

/// <summary>
/// Typed view of a <c>"data"</c> element with <c>dataType</c> in
/// <c>{dpm_qrcode_success, dpm_qrcode_pay_success}</c>. Event codes carry no <c>dataType</c> and
/// are surfaced via <see cref="PushPullData.EventTypes"/> instead.
/// </summary>
public sealed record PushPurchaseQrEvent(string DataType, string ProductId)
{
    public const string Scanned = "dpm_qrcode_success";

    public const string Paid = "dpm_qrcode_pay_success";

    /// <summary>
    /// An ordinal comparison, so only the exact lowercase dataType matches.
    /// </summary>
    public bool IsScanned => DataType == Scanned;

    public bool IsPaid => DataType == Paid;
}
