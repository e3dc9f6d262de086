using System.ComponentModel;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Talrovik.Desktop.Features.Settings;

/// <summary>
/// Visually locks an already-open desktop while the app is in app-lock mode.
///
/// Every visible top-level window owned (directly or through a chain) by the
/// main window, dialogs included, is hidden while locked and re-shown at its
/// previous position on unlock. The main window itself is left untouched.
/// </summary>
internal sealed class AppLockWindowConcealer : IDisposable
{
    /// <summary>
    /// Narrow native surface used to hide, show and enable windows.
    /// </summary>
    internal interface INativeOps
    {
        bool Hide(Window window);
        void Show(Window window, bool activate, bool isDialog);
        void SetEnabled(Window window, bool enabled);
    }

    /// <summary>Real native operations behind a type-safe private reflection cache (resolved once).</summary>
    internal sealed class PlatformOps : INativeOps
    {
        public static readonly PlatformOps Instance = new();
        public PlatformOps()
        {
        }

        /// <summary>
        /// True only when all three native methods were found by reflection.
        /// </summary>
        internal static bool Resolved => HideMethod != null && ShowMethod != null && SetEnabledMethod != null;

        public bool Hide(Window window)
        {
            // Reports success only when both Hide and Show resolved, so a window is never hidden
            // without a way to show it again; on false the caller does not record the window.
            if (HideMethod is not null && ShowMethod is not null
                    && window.PlatformImpl is { } impl)
            {
                HideMethod.Invoke(impl, null);
                return true;
            }
            return false;
        }

        public void Show(Window window, bool activate, bool isDialog)
        {
            if (window.PlatformImpl is { } impl)
                ShowMethod?.Invoke(impl, [activate, isDialog]);
        }

        public void SetEnabled(Window window, bool enabled)
        {
            if (window.PlatformImpl is { } impl)
                SetEnabledMethod?.Invoke(impl, [enabled]);
        }

        private static readonly MethodInfo? HideMethod =
            typeof(IWindowBaseImpl).GetMethod("Hide",
                Type.EmptyTypes);
        private static readonly MethodInfo? ShowMethod =
            typeof(IWindowBaseImpl).GetMethod("Show",
                [typeof(bool), typeof(bool)]);
        private static readonly MethodInfo? SetEnabledMethod =
            typeof(IWindowImpl).GetMethod("SetEnabled",
                [typeof(bool)]);
    }

    private readonly AppLockManager _lock;
    private readonly Window _main;
    private readonly Func<IEnumerable<Window>> _windows;
    private readonly INativeOps _ops;
    private readonly List<Concealed> _concealed = [];
    private readonly IDisposable _closedSubscription;
    private bool _disposed;

    internal IReadOnlyList<Window> ConcealedWindows => [.. _concealed.Select(c => c.Window)];

    internal AppLockWindowConcealer(
            AppLockManager appLock,
            Window main,
            Func<IEnumerable<Window>> windows,
            INativeOps? ops = null)
    {
        ArgumentNullException.ThrowIfNull(appLock);
        ArgumentNullException.ThrowIfNull(main);
        ArgumentNullException.ThrowIfNull(windows);
        _lock = appLock;
        _main = main;
        _windows = windows;
        // Without injected operations the shared reflection-based platform implementation is used.
        _ops = ops ?? PlatformOps.Instance;
        _lock.PropertyChanged += OnLockChanged;
        // Registered for every Window, so closing any window, not just concealed ones, reaches
        // OnAnyWindowClosed.
        _closedSubscription = Window.WindowClosedEvent.AddClassHandler<Window>(
                OnAnyWindowClosed, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Already locked when created: conceal the windows that are open now.
        if (_lock.IsLocked)
            Conceal();
    }

    private void OnLockChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppLockManager.IsLocked) || _disposed)
            return;

        if (_lock.IsLocked)
            Conceal();
        else
            Reveal();
    }

    /// <summary>
    /// Hides every visible window owned by the main window that is not
    /// concealed yet and remembers its dialog flag and position.
    /// </summary>
    private void Conceal()
    {
        foreach (var window in _windows()
                .Where(w => w != _main
                            && w.IsVisible
                            && IsOwnedByMain(w)
                            && _concealed.All(c => c.Window != w))
                .ToList())
        {
            if (_ops.Hide(window))
            {
                _concealed.Add(new(window, window.IsDialog, window.Position));
            }
        }

        // Runs after every window is hidden, so owners shared by several hidden dialogs are
        // enabled once each.
        ReleaseOwnersOfConcealedDialogs();
    }

    /// <summary>
    /// Shows the concealed windows again, activating only the last one,
    /// restores their positions and disables the owners of revealed dialogs.
    /// </summary>
    private void Reveal()
    {
        if (_concealed.Count == 0)
            return;

        // The list is copied and cleared before any window is shown, so _concealed is already
        // empty while Show and the position setter run.
        var list = _concealed.ToList();
        _concealed.Clear();

        for (var i = 0; i < list.Count; i++)
        {
            var (window, isDialog, position) = list[i];
            // Only the last concealed window is activated, so exactly one window takes focus after
            // unlock instead of each Show stealing it in turn.
            _ops.Show(window, i == list.Count - 1, isDialog);

            // Showing again can place the window elsewhere, so the position recorded at conceal
            // time is written back when it differs.
            if (window.Position != position)
                window.Position = position;

            // Restores the modal state that ReleaseOwnersOfConcealedDialogs lifted while locked:
            // the owner of a revealed dialog is disabled again.
            if (isDialog &&
                    window.Owner is Window owner)
            {
                _ops.SetEnabled(owner, false);
            }
        }
    }

    /// <summary>
    /// Re-enables the owners of concealed dialogs so they stay usable while
    /// their dialog is hidden.
    /// </summary>
    private void ReleaseOwnersOfConcealedDialogs()
    {
        foreach (var owner in _concealed
                .Where(static c => c.IsDialog && c.Window.Owner is Window)
                .Select(static c => (Window)c.Window.Owner!)
                .Distinct())
        {
            _ops.SetEnabled(owner, true);
        }
    }

    private void OnAnyWindowClosed(Window window, RoutedEventArgs e)
    {
        if (_disposed)
            return;

        // A closed window must not be shown again on unlock, so it is dropped from the record.
        _concealed.RemoveAll(c => c.Window == window);

        if (_lock.IsLocked && _concealed.Count > 0)
        {
            // Deferred to the UI dispatcher so it runs after the current close notification has
            // been handled; it is skipped if the concealer was disposed or the app unlocked in the
            // meantime.
            Dispatcher.UIThread.Post(() =>
            {
                if (!_disposed && _lock.IsLocked)
                    ReleaseOwnersOfConcealedDialogs();
            });
        }
    }

    /// <summary>
    /// Walks the whole owner chain. Avalonia chains can be deeper than one
    /// level (pop-out &#8594; settings &#8594; main); capped at 16 hops against
    /// pathological cycles.
    /// </summary>
    private bool IsOwnedByMain(Window window)
    {
        WindowBase? owner = window.Owner;
        // Stops at a missing owner, at an owner that is not a Window, or after 16 hops; a cycle
        // that never reaches the main window therefore returns false.
        for (var hops = 0; owner is not null && hops < 16; hops++)
        {
            if (owner == (WindowBase)_main)
                return true;
            owner = (owner as Window)?.Owner;
        }
        return false;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Set before unsubscribing so handlers already queued see the disposed state and return.
        _disposed = true;
        _lock.PropertyChanged -= OnLockChanged;
        _closedSubscription.Dispose();
    }

    private sealed record Concealed(Window Window, bool IsDialog, PixelPoint Position);
}
