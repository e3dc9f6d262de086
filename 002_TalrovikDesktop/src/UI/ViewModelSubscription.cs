using System.ComponentModel;

namespace Talrovik.Desktop.UI;

/// <summary>
/// Keeps one INotifyPropertyChanged subscription on the current target
/// ViewModel while attached; the handler follows the target when it changes.
///
/// Attach/Detach are idempotent and a re-target to the same ViewModel is a no-op.
/// </summary>
internal sealed class ViewModelSubscription
{
    private readonly PropertyChangedEventHandler _handler;
    private INotifyPropertyChanged? _target;
    private bool _attached;
    private bool _hooked;

    public ViewModelSubscription(PropertyChangedEventHandler handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _handler = handler;
    }

    /// <summary>Point the subscription at a new ViewModel; the handler follows
    /// automatically while attached.</summary>
    public void Retarget(INotifyPropertyChanged target)
    {
        // The same instance returns early, so the handler is never removed and re-added.
        if (ReferenceEquals(_target, target))
        {
            return;
        }
        // Unhook must run before _target changes, because it removes the handler from the current
        // target.
        Unhook();
        _target = target;
        Sync();
    }

    public void Attach()
    {
        _attached = true;
        Sync();
    }

    public void Detach()
    {
        _attached = false;
        Unhook();
    }

    private void Sync()
    {
        // _hooked prevents a double subscription when Attach is called repeatedly.
        if (_attached && !_hooked && _target is not null)
        {
            _target.PropertyChanged += _handler;
            _hooked = true;
        }
    }

    private void Unhook()
    {
        if (_hooked && _target is not null)
        {
            _target.PropertyChanged -= _handler;
        }
        // Cleared even when _target is null, so a later Sync can hook the next target.
        _hooked = false;
    }
}
