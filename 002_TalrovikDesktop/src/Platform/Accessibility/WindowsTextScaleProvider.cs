using System.Runtime.InteropServices;
using Avalonia.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Talrovik.Desktop.Platform.Accessibility;

/// <summary>
/// The system's "Text size" setting: a DWORD percent at
/// HKEY_CURRENT_USER\Software\Microsoft\Accessibility\TextScaleFactor, 100 when unset.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsTextScaleProvider : ITextScaleProvider, IDisposable
{
    private const string KeyPath = @"Software\Microsoft\Accessibility";
    private const string ValueName = "TextScaleFactor";
    private const int NotifyChangeLastSet = 0x00000004; // REG_NOTIFY_CHANGE_LAST_SET, value-level change only
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(2);

    private readonly ManualResetEventSlim _stop = new();

    private RegistryKey? _key;
    private Thread? _watcher;
    private int _percent = 100; // last raw percent
    private bool _disposed;

    [DllImport("advapi32.dll")]
    private static extern int RegNotifyChangeKeyValue(
        SafeRegistryHandle hKey,
        [MarshalAs(UnmanagedType.Bool)] bool watchSubtree,
        int notifyFilter,
        SafeWaitHandle hEvent,
        [MarshalAs(UnmanagedType.Bool)] bool asynchronous);

    public double Current => TextScalePercent.ToFactor(Volatile.Read(ref _percent));

    public event EventHandler? Changed;

    public void Start()
    {
        if (_disposed || _watcher != null) return;
        _key = Registry.CurrentUser.OpenSubKey(KeyPath);
        // The percent is read before the key-null check so a missing key still stores 100.
        Volatile.Write(ref _percent, ReadPercent(_key));
        if (_key == null) return; // unset (100%) now; a later create just keeps this 100% until restart
        _watcher = new Thread(WatchLoop) { IsBackground = true, Name = "TextScaleWatcher" };
        _watcher.Start();
    }

    private static int ReadPercent(RegistryKey? key) =>
        key?.GetValue(ValueName) is int dword ? dword : 100;

    private void WatchLoop()
    {
        using var changed = new ManualResetEvent(false);
        var handles = new WaitHandle[] { changed, _stop.WaitHandle };
        while (!_stop.IsSet)
        {
            // The event is manual-reset, so it must be cleared before each re-registration or
            // WaitAny would return at once on the old signal.
            changed.Reset();
            // asynchronous: the call returns at once and the event is signalled on the next change.
            if (RegNotifyChangeKeyValue(_key!.Handle, false, NotifyChangeLastSet, changed.SafeWaitHandle, true) != 0)
                return; // registration failed; the system scale keeps the last value read
            // Index 0 is the change event; any other index means the stop handle fired, ending the
            // loop without reading the key again.
            if (WaitHandle.WaitAny(handles) != 0) return; // stop requested
            var percent = ReadPercent(_key);
            // A notification without a changed percent, such as a rewrite to the same value,
            // raises nothing.
            if (percent == Volatile.Read(ref _percent)) continue;
            Volatile.Write(ref _percent, percent);
            RaiseOnUiThread();
        }
    }

    private void RaiseOnUiThread()
    {
        // Copying the delegate first keeps a handler removed on another thread from turning the
        // call into a null invocation.
        var changed = Changed;
        if (changed == null) return;
        // The watcher runs on a background thread, so handlers are posted to the UI thread rather
        // than called here.
        Dispatcher.UIThread.Post(() => changed(this, EventArgs.Empty));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop.Set();
        var watcher = _watcher;
        // A null watcher means Start never ran or the key was missing, so there is nothing to
        // join.
        var stopped = watcher == null || watcher.Join(StopTimeout); // the wait lasts at most StopTimeout overall
        _watcher = null;
        _key?.Dispose();
        _key = null;
        // The watcher still holds the wait handle if the join timed out; disposing it under the thread
        // would be an ObjectDisposedException there.
        if (stopped) _stop.Dispose();
    }
}
