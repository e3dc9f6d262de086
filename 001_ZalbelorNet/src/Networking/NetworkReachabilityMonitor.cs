using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Zalbelor.Net.Networking;

/// <summary>
/// Watches whether the device still has network reachability, and fires <see cref="OnBecameReachable"/> when it comes back after it was lost.
///
/// Detection runs on two layers, both calling the reachability probe:
/// (a) event-driven — the probe runs on every <see cref="NetworkChange.NetworkAvailabilityChanged"/> /
/// <see cref="NetworkChange.NetworkAddressChanged"/>; a falling edge is recorded instantly, and a rising edge waits a debounce
/// window before <see cref="OnBecameReachable"/> fires, and only fires if the path is still connected then;
/// (b) timer fallback — a timer re-probes every poll interval, which also covers platforms where subscribing to
/// NetworkChange throws <see cref="PlatformNotSupportedException"/>.
/// The very first observation after <see cref="Start"/> never fires; a probe that throws counts as disconnected.
///
/// <see cref="NoteUnreachable"/> feeds the outcome of a real request: it marks the path disconnected, so the next rising edge fires again.
/// If a fire already happened since the last outage, each such report widens the re-arm window (<see cref="ReArmBackoff"/>).
/// <see cref="IsConnected"/> reflects the last observed state (initial assumption: connected).
/// </summary>
public sealed class NetworkReachabilityMonitor : IDisposable
{
    private static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(1200);
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Re-arm backoff for a new rising edge, indexed by <see cref="_reArmStreak"/>: the debounce window is
    /// <see cref="_debounce"/> plus the current entry. The streak grows when <see cref="NoteUnreachable"/> reports a failure after a fire,
    /// is capped at the last entry, and resets whenever the probe observes a disconnected path.
    /// </summary>
    private static readonly TimeSpan[] ReArmBackoff =
        [TimeSpan.Zero, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(35), TimeSpan.FromSeconds(60)];

    private static readonly Guid NetworkListManagerClsid = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    private readonly TimeProvider _timeProvider;
    private readonly Func<bool> _probe;
    private readonly TimeSpan _debounce;
    private readonly TimeSpan _pollInterval;
    private readonly object _lock = new();

    // Under _lock
    private bool _isConnected = true;
    private bool _started;
    private bool _disposed;
    private bool _hasInitialPath;
    private bool _reconnectPending;
    private int _reArmStreak;
    private bool _firedSinceLastOutage;
    private bool _eventsSubscribed;
    private ITimer? _pollTimer;
    private ITimer? _debounceTimer;

    /// <summary>
    /// <param name="timeProvider">Clock for the poll and debounce timers; tests inject a drivable fake.</param>
    /// <param name="probe">Reachability probe; null uses <see cref="DefaultProbe"/> (OS network-state query).</param>
    /// <param name="debounce">Base debounce for rising edges; null is 1200ms.</param>
    /// <param name="pollInterval">Fallback poll interval; null is 5s.</param>
    /// </summary>
    public NetworkReachabilityMonitor(TimeProvider? timeProvider = null, Func<bool>? probe = null, TimeSpan? debounce = null, TimeSpan? pollInterval = null)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        _probe = probe ?? DefaultProbe;
        _debounce = debounce ?? DefaultDebounce;
        _pollInterval = pollInterval ?? DefaultPollInterval;
    }

    /// <summary>
    /// Reachability probe: NIC availability (<see cref="NetworkInterface.GetIsNetworkAvailable"/>) combined with an
    /// affirmative-only Windows no-internet signal.
    /// </summary>
    internal static bool DefaultProbe() => ComposeProbe(NetworkInterface.GetIsNetworkAvailable, WindowsInternetConnected);

    /// <summary>
    /// Combines the NIC signal with the affirmative-only no-internet signal: <see langword="true"/> only when the NIC is up AND
    /// the internet signal is not <see langword="false"/>. A <see langword="null"/> internet signal leaves the NIC signal standing.
    /// </summary>
    internal static bool ComposeProbe(Func<bool> nicUp, Func<bool?> internetConnected)
    {
        ArgumentNullException.ThrowIfNull(nicUp);
        ArgumentNullException.ThrowIfNull(internetConnected);
        if (!nicUp()) return false;
        var connected = internetConnected();
        // Only an explicit false vetoes. A null (unknown, or not on Windows) leaves the NIC answer
        // standing, so a missing signal never marks the path down.
        return connected is not false;
    }

    /// <summary>
    /// The Windows Network List Manager's IsConnectedToInternet, late-bound through its CLSID; <see langword="null"/> on
    /// non-Windows platforms or when the manager is unavailable or the query throws.
    /// </summary>
    private static bool? WindowsInternetConnected()
    {
        // Off Windows there is no second signal, and the probe rests on NIC availability alone.
        if (!OperatingSystem.IsWindows()) return null;
        Type? managerType = null;
        object? manager = null;
        try
        {
            managerType = Type.GetTypeFromCLSID(NetworkListManagerClsid);
            if (managerType is null) return null;
            manager = Activator.CreateInstance(managerType);
            if (manager is null) return null;
            // The as-cast turns a non-bool result into null, which ComposeProbe treats as unknown.
            return managerType.InvokeMember(
                "IsConnectedToInternet", System.Reflection.BindingFlags.GetProperty,
                binder: null, target: manager, args: null, culture: System.Globalization.CultureInfo.InvariantCulture) as bool?;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            try
            {
                // The COM object is released on every probe so no instance outlives the call.
                // Errors here are swallowed so they cannot replace the value being returned.
                if (manager is not null && System.Runtime.InteropServices.Marshal.IsComObject(manager))
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(manager);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Snapshot of whether the last observed network path was connected.
    /// </summary>
    public bool IsConnected
    {
        get { lock (_lock) return _isConnected; }
    }

    /// <summary>
    /// Raised, after the debounce window, when the network becomes reachable again following an observed outage.
    /// Handlers are invoked outside the monitor lock.
    /// </summary>
    public event Action? OnBecameReachable;

    /// <summary>
    /// Starts event subscriptions and the fallback poll timer, then probes once. Calling it again while started does nothing.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            // Repeated Start calls return here, so subscriptions and the poll timer are never
            // doubled.
            if (_started) return;
            _started = true;
            try
            {
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
                _eventsSubscribed = true;
            }
            catch (PlatformNotSupportedException)
            {
                // With NetworkChange unavailable, detection rests on the poll timer alone, and
                // Stop then skips unsubscribing.
                _eventsSubscribed = false;
                // The poll timer operates alone.
            }
            _pollTimer = _timeProvider.CreateTimer(state => ((NetworkReachabilityMonitor)state!).Poll(), this, _pollInterval, _pollInterval);
        }
        // The probe runs after the lock is released, so a slow OS query does not block IsConnected
        // or other callbacks. This first result only sets the initial state and never fires.
        Poll();
    }

    /// <summary>
    /// Cancels subscriptions, timers, and the pending reconnect fire. Does not remove <see cref="OnBecameReachable"/> subscribers.
    /// </summary>
    public void Stop()
    {
        ITimer? poll;
        ITimer? debounce;
        lock (_lock)
        {
            if (!_started) return;
            _started = false;
            if (_eventsSubscribed)
            {
                NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
                _eventsSubscribed = false;
            }
            // Timers are detached under the lock so no other path can reuse them, then disposed
            // after the lock is released.
            poll = _pollTimer;
            _pollTimer = null;
            debounce = _debounceTimer;
            _debounceTimer = null;
            // Clearing the pending flag lets the next Start schedule a fresh debounced fire.
            _reconnectPending = false;
        }
        poll?.Dispose();
        debounce?.Dispose();
    }

    /// <summary>
    /// Stops watching.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            // This is set before Stop so that NoteUnreachable is ignored from here on.
            _disposed = true;
        }
        Stop();
    }

    /// <summary>
    /// Reports that a real request failed with a network interruption: marks the path disconnected, so the next
    /// rising edge fires again. Ignored while stopped or disposed.
    /// </summary>
    public void NoteUnreachable()
    {
        lock (_lock)
        {
            if (!_started || _disposed) return;
            // Example: after a fire, a first report raises the streak from 0 to 1, so with
            // defaults the next rising edge waits 1.2s + 5s = 6.2s.
            if (_firedSinceLastOutage)
            {
                // A fire already happened and requests still fail: widen the re-arm window.
                _reArmStreak = Math.Min(_reArmStreak + 1, ReArmBackoff.Length - 1);
                _firedSinceLastOutage = false;
            }
            _isConnected = false;
            // This makes the next connected probe count as a rising edge rather than a silent
            // first observation.
            _hasInitialPath = true; // a request-observed outage counts as a known initial state
        }
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e) => Poll();

    private void OnNetworkAddressChanged(object? sender, EventArgs e) => Poll();

    private void Poll()
    {
        bool satisfied;
        try
        {
            // The probe runs outside the lock. If it throws, the path counts as disconnected.
            satisfied = _probe();
        }
        catch
        {
            satisfied = false;
        }
        HandlePath(satisfied);
    }

    private void HandlePath(bool satisfied)
    {
        ITimer? scheduled = null;
        lock (_lock)
        {
            if (!_started) return;
            // This holds the previous connection state. A rising edge is previous false and
            // current true.
            var priorFired = _isConnected;
            _isConnected = satisfied;
            var first = !_hasInitialPath; _hasInitialPath = true;
            if (!satisfied)
            {
                // A disconnect seen by the probe ends the backoff sequence, so the next recovery
                // starts again from the base window.
                _reArmStreak = 0;
                _firedSinceLastOutage = false;
            }
            if (first || !satisfied || priorFired) return;   // First observation, still disconnected, or no transition
            scheduled = ScheduleReconnectFire();
        }
        // Any previous timer returned here has already fired, since a pending one blocks
        // rescheduling.
        scheduled?.Dispose();                       // The replaced debounce timer is disposed outside the lock.
    }

    // Caller holds _lock: schedules the single outstanding debounced fire and returns the previous timer, if any.
    private ITimer? ScheduleReconnectFire()
    {
        // At most one fire is outstanding. A further rising edge inside the window neither
        // restarts nor extends it.
        if (_reconnectPending) return null;
        _reconnectPending = true;
        var previous = _debounceTimer;
        // Example with defaults at streak 2: 1.2s + 15s = 16.2s. The streak never passes the last
        // index, so the longest window is 61.2s.
        var window = _debounce + ReArmBackoff[_reArmStreak];
        // An infinite period makes the timer one-shot.
        _debounceTimer = _timeProvider.CreateTimer(state => ((NetworkReachabilityMonitor)state!).FireIfStillConnected(), this, window, Timeout.InfiniteTimeSpan);
        return previous;
    }

    private void FireIfStillConnected()
    {
        Action? handlers = null; // Invoked outside _lock to avoid deadlocks with subscribers.
        lock (_lock)
        {
            _reconnectPending = false;
            // A drop during the window leaves _isConnected false and suppresses this fire.
            // _firedSinceLastOutage is set only when the event actually fires.
            if (_isConnected)
            {
                handlers = OnBecameReachable;
                _firedSinceLastOutage = true;
            }
        }
        handlers?.Invoke();
    }

    /// <summary>
    /// Whether an error indicates a network interruption: an <see cref="ApiException"/> of kind Network, an HttpClient
    /// timeout, or anywhere in the inner-exception chain an interruption <see cref="SocketException"/> or an
    /// <see cref="System.Security.Authentication.AuthenticationException"/>.
    /// </summary>
    public static bool IsNetworkInterruption(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);
        // An ApiException is decided by its Kind alone, and its inner exceptions are not examined.
        if (error is ApiException api) return api.Kind == ApiErrorKind.Network;
        // HttpClient.Timeout surfaces as a TaskCanceledException wrapping a TimeoutException. A
        // cancelled token does not, so user cancellation is not an interruption.
        if (error is TaskCanceledException { InnerException: TimeoutException }) return true; // HttpClient.Timeout; user cancellation has no TimeoutException inside.
        for (Exception? current = error; current is not null; current = current.InnerException)
        {
            if (current is SocketException s && IsInterruptionSocketError(s.SocketErrorCode)) return true;
            // A failed TLS handshake anywhere in the chain also counts as an interruption.
            if (current is System.Security.Authentication.AuthenticationException) return true;
        }
        return false;
    }

    private static bool IsInterruptionSocketError(SocketError code) => code switch
    {
        SocketError.NetworkDown or SocketError.NetworkUnreachable
            or SocketError.ConnectionAborted or SocketError.ConnectionReset or SocketError.TimedOut
            or SocketError.ConnectionRefused
            or SocketError.HostDown or SocketError.HostUnreachable or SocketError.HostNotFound
            or SocketError.TryAgain or SocketError.NoData => true,
        _ => false,
    };
}
