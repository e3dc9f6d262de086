/*
 * Detects desktop-wide file drags by polling on a timer every 150 ms. A subclass answers
 * IsDragging for its platform, and the base raises onChange only when that answer flips. The X11
 * variant checks who owns the XdndSelection selection. The Windows variant requires the left mouse
 * button to be held while a SysDragImage window exists. Polls run on timer threads.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Talrovik.Desktop.Platform.DragDrop;

/// <summary>
/// Polls whether a file drag is in progress anywhere on the desktop and reports each change once.
/// </summary>
public abstract class PollingFileDragWatcher(Action<bool> onChange) : IFileDragWatcher
{
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(150);
    private Timer? _timer;
    private bool _active;

    protected abstract bool IsDragging();

    /// <summary>
    /// The ??= makes a second start a no-op; a due time of zero runs the first poll at once.
    /// </summary>
    public void StartWatching() =>
        _timer ??= new Timer(_ => Poll(), null, TimeSpan.Zero, Interval);

    /// <summary>
    /// If a drag was being reported, it sends a final false so listeners are not left in the
    /// dragging state.
    /// </summary>
    public void StopWatching()
    {
        _timer?.Dispose();
        _timer = null;
        if (_active) { _active = false; onChange(false); }
    }

    private void Poll()
    {
        bool now;
        // Any exception from the platform check counts as not dragging.
        try { now = IsDragging(); }
        catch (Exception) { now = false; }
        // Repeated identical readings are swallowed, so each transition is reported exactly once.
        if (now == _active) return;
        _active = now;
        onChange(now);
    }

    public virtual void Dispose() => StopWatching();
}

/// <summary>X11: a drag is in progress while some client owns the XdndSelection selection.</summary>
[SupportedOSPlatform("linux")]
public sealed class X11FileDragWatcher(Action<bool> onChange) : PollingFileDragWatcher(onChange)
{
    private IntPtr _display;
    private IntPtr _xdndSelection;

    protected override bool IsDragging()
    {
        // The display is opened on the first poll; if opening fails, it is retried on the next
        // poll.
        if (_display == IntPtr.Zero)
        {
            _display = XOpenDisplay(IntPtr.Zero);
            if (_display == IntPtr.Zero) return false;
            _xdndSelection = XInternAtom(_display, "XdndSelection", false);
        }
        return XGetSelectionOwner(_display, _xdndSelection) != IntPtr.Zero;
    }

    /// <summary>
    /// The base stops the timer before the display is closed.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        if (_display != IntPtr.Zero) XCloseDisplay(_display);
        _display = IntPtr.Zero;
    }

    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern int XCloseDisplay(IntPtr display);
    [DllImport("libX11.so.6")] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] private static extern IntPtr XGetSelectionOwner(IntPtr display, IntPtr selection);
}

/// <summary>Windows: the shell shows its "SysDragImage" window while an Explorer drag is in progress.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsFileDragWatcher(Action<bool> onChange) : PollingFileDragWatcher(onChange)
{
    /// <summary>
    /// 0x01 is the left mouse button, and 0x8000 is its currently-down bit.
    /// </summary>
    protected override bool IsDragging() =>
        (GetAsyncKeyState(0x01) & 0x8000) != 0 && FindWindowW("SysDragImage", null) != IntPtr.Zero;

    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindowW(string? cls, string? title);
}
