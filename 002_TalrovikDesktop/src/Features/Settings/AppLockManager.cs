using System;
using System.Collections.Generic;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Settings;

/// <summary>
/// App-wide lock state: password verification and idle auto-lock activity. Owned by the
/// application shell; the lock overlay and verify dialog are thin views over it.
/// </summary>
public sealed partial class AppLockManager : ObservableObject
{
    readonly SettingsStore _settings;
    readonly Func<DateTime> _now;
    DateTime _lastActivity;
    DispatcherTimer? _idleTimer;
    EventHandler<string>? _settingChangedHandler;
    readonly HashSet<object> _playbackHolds = new();

    /// <param name="now">UTC now provider; injected for deterministic idle tests.</param>
    public AppLockManager(SettingsStore settings, Func<DateTime>? now = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        _now = now ?? (() => DateTime.UtcNow);
        _lastActivity = _now();
    }

    [ObservableProperty] public partial bool IsLocked { get; private set; }

    public bool IsEnabled => _settings.GetBool("appLock", false);
    public bool HasPassword => _settings.GetString("appLockPasswordHash", "") != "";

    /// <summary>Minutes of inactivity before auto-lock; 0 disables (never). Unparseable falls back to 0.</summary>
    public int AutoLockMinutes =>
        int.TryParse(_settings.GetString("autoLock", "never"), out var m) ? m : 0;

    /// <summary>Salted SHA-256 hex digest of the password. Salt+hash only — plaintext is never stored.</summary>
    public static string Digest(string password, string salt)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(salt);
        var bytes = System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(salt + password));
        return Convert.ToHexString(bytes).ToLowerInvariant(); // 64 hex chars
    }

    /// <summary>Sets (or replaces) the password, generating a fresh salt. Caller saves.</summary>
    public void SetPassword(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        // Each call draws a fresh salt, so setting the same password again stores a different
        // hash.
        var salt = Guid.NewGuid().ToString();
        _settings.SetString("appLockPasswordSalt", salt);
        _settings.SetString("appLockPasswordHash", Digest(password, salt));
    }

    /// <summary>True only for a non-empty stored hash compared against the salted digest.</summary>
    public bool VerifyPassword(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        var salt = _settings.GetString("appLockPasswordSalt", "");
        var hash = _settings.GetString("appLockPasswordHash", "");
        // A missing salt or hash never verifies, so a cleared password cannot be matched by any
        // input, including an empty one.
        if (salt.Length == 0 || hash.Length == 0) return false;
        return Digest(password, salt) == hash;
    }

    /// <summary>Removes the stored password; caller turns appLock off afterwards.</summary>
    public void ClearPassword()
    {
        _settings.SetString("appLockPasswordHash", "");
        _settings.SetString("appLockPasswordSalt", "");
    }

    /// <summary>Boot: locks when the lock is enabled and a usable credential exists.</summary>
    public void Bootstrap()
    {
        if (IsEnabled && HasPassword) IsLocked = true;
    }

    /// <summary>Locks on request when the lock is enabled and a credential exists.</summary>
    public void Lock()
    {
        if (!IsEnabled || !HasPassword) return;
        IsLocked = true;
    }

    public bool Unlock(string password)
    {
        if (!VerifyPassword(password)) return false;
        // Refreshing activity after unlocking restarts the idle span; otherwise the next tick
        // would see the old span and lock again at once.
        IsLocked = false;
        RefreshActivity();
        return true;
    }

    /// <summary>
    /// The unlock dialog already verified the active identity's password through its own
    /// path — reopening the global lock does not re-check it. Every success path refreshes activity.
    /// </summary>
    public void UnlockAfterIdentityVerified()
    {
        IsLocked = false;
        RefreshActivity();
    }

    public void RefreshActivity()
    {
        _lastActivity = _now();
    }

    public void SetPlaybackActive(object owner, bool active)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (active)
        {
            // A set of owners, so several players can hold at once and repeated reports from one
            // owner count once.
            _playbackHolds.Add(owner);
            return;
        }

        // Activity is refreshed only when a registered owner leaves and no holds remain. Removing
        // an unknown owner, or one of several, leaves the idle clock as it is.
        if (_playbackHolds.Remove(owner) && _playbackHolds.Count == 0)
            RefreshActivity();
    }

    /// <summary>
    /// Timer-fired idle check: locks only when enabled, a credential exists, a timeout is
    /// configured (> 0) and the elapsed UTC idle span meets the timeout. Active playback keeps
    /// refreshing activity instead of locking.
    /// </summary>
    public void CheckIdle()
    {
        // Already locked means nothing more to do; keeping the check stops repeated setting of
        // IsLocked.
        if (!IsEnabled || !HasPassword || IsLocked) return;
        var minutes = AutoLockMinutes;
        if (minutes <= 0) return;
        // Playing media counts as activity on every tick, so the idle span restarts once the last
        // hold is released instead of locking right away.
        if (_playbackHolds.Count > 0)
        {
            RefreshActivity();
            return;
        }
        // Checked every 20 seconds, so a lock can land up to about 20 seconds after the timeout.
        // With autoLock "5" the threshold is 300 seconds; 310 seconds idle locks on the tick that
        // sees it.
        if ((_now() - _lastActivity).TotalSeconds >= minutes * 60.0)
            IsLocked = true;
    }

    // --- activity monitoring, idle timer and settings-change wiring ---

    /// <summary>
    /// Registers shell-lifetime pointer/key activity handlers (all event instances returned for
    /// exact-instance disposal by StopActivityMonitor), subscribes to SettingChanged and starts
    /// the idle timer.
    /// </summary>
    public void StartActivityMonitor()
    {
        // Clearing first means a second start replaces the handlers, the SettingChanged
        // subscription and the timer rather than adding to them.
        StopActivityMonitor(); // idempotent: never stack duplicate monitors / double idle timers
        _activitySubscriptions =
        [
            InputElement.PointerMovedEvent.AddClassHandler<TopLevel>(OnActivity, RoutingStrategies.Tunnel, true),
            InputElement.KeyDownEvent.AddClassHandler<TopLevel>(OnActivity, RoutingStrategies.Tunnel, true),
            InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(OnActivity, RoutingStrategies.Tunnel, true),
            InputElement.PointerWheelChangedEvent.AddClassHandler<TopLevel>(OnActivity, RoutingStrategies.Tunnel, true),
        ];
        // The delegate is kept so StopActivityMonitor removes exactly the instance that was added.
        _settingChangedHandler = OnSettingChanged;
        _settings.SettingChanged += _settingChangedHandler;
        RefreshIdleMonitor();
    }

    IDisposable[] _activitySubscriptions = [];

    /// <summary>
    /// (Re)creates — or stops — the 20s idle DispatcherTimer from the current policy. Owned by
    /// the manager; called at start and whenever appLock/autoLock changes. appLock:false or
    /// autoLock:never ⇒ no timer at all.
    /// </summary>
    public void RefreshIdleMonitor()
    {
        _idleTimer?.Stop();
        _idleTimer = null;
        // Only a configured timeout with a stored credential gets a timer. Refreshing activity
        // first stops time spent while the timer was off from counting as idle, so enabling
        // auto-lock cannot lock at once on the first tick.
        if (!IsEnabled || !HasPassword || AutoLockMinutes <= 0) return; // zero timers
        RefreshActivity();
        _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _idleTimer.Tick += (_, _) => CheckIdle();
        _idleTimer.Start();
    }

    /// <summary>Detaches the activity handlers and stops the idle timer (shell shutdown).</summary>
    public void StopActivityMonitor()
    {
        foreach (var d in _activitySubscriptions) d.Dispose();
        _activitySubscriptions = [];
        _idleTimer?.Stop();
        _idleTimer = null;
        if (_settingChangedHandler is not null)
        {
            _settings.SettingChanged -= _settingChangedHandler;
            _settingChangedHandler = null;
        }
    }

    // Shell-level input handler signature; sender/e are unused on purpose.
    void OnActivity(TopLevel? sender, RoutedEventArgs e) => RefreshActivity();

    void OnSettingChanged(object? sender, string key)
    {
        // Only keys that change the timer policy rebuild it. A password change does not, so
        // setting a password while the lock is on starts no timer until one of these keys changes
        // or RefreshIdleMonitor is called.
        if (key is "appLock" or "autoLock") RefreshIdleMonitor();
    }
}
