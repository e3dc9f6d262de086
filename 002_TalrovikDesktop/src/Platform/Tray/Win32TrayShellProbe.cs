/*
 * Tests on Windows whether the shell accepts a notification-area icon. It adds and immediately
 * deletes one from a hidden window on a dedicated STA thread. TryProbe waits for that thread with
 * a timeout and reports a timeout, an exception or a refused add as unavailable. Once a result is
 * stored in LastResult, every later call returns it without starting another thread. Non-Windows
 * calls report true without probing.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace Talrovik.Desktop.Platform.Tray;

/// <summary>
/// Windows 托盘 shell 预检：在**独立 STA 线程**建临时窗口与通知区图标并立即删除，带超时；
/// 失败/超时则调用方禁用托盘、回退 taskbar minimize。
///
/// `Shell_NotifyIconW(NIM_ADD)` 在部分机器上可能**原生永久阻塞**（无 managed 异常），因此直接
/// P/Invoke shell32 并带整线程 watchdog，结果进程内缓存。
///
/// 非 Windows：不探测，直接视为可用。
/// </summary>
[SupportedOSPlatform("windows")]
internal static class Win32TrayShellProbe
{
    /// <summary>
    /// Shell_NotifyIcon values: the add and delete commands, and flags marking which of the
    /// callback message, icon and tip fields are filled in.
    /// </summary>
    private const uint NimAdd = 0x0;
    private const uint NimDelete = 0x2;
    private const uint NifMessage = 0x1;
    private const uint NifIcon = 0x2;
    private const uint NifTip = 0x4;

    /// <summary>
    /// Uses sequential Unicode layout with a 128-character inline tip. cbSize is taken from
    /// Marshal.SizeOf, so the shell is told the size of exactly this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
    }

    private delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    private const int WsExToolwindow = 0x00000080;
    /// <summary>
    /// 0x80000000 does not fit in an int, so unchecked reinterprets it as int.MinValue.
    /// </summary>
    private const int WsPopup = unchecked((int)0x80000000);

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", SetLastError = true)]
    private static extern bool Shell_NotifyIcon(uint dwMessage, ref NotifyIconData lpData);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx([In] ref WndClassEx lpwcx);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(
        int dwExStyle,
        string lpClassName,
        string lpWindowName,
        int dwStyle,
        int x,
        int y,
        int nWidth,
        int nHeight,
        nint hWndParent,
        nint hMenu,
        nint hInstance,
        nint lpParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(nint hIcon);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint LoadIcon(nint hInstance, nint lpIconName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? lpModuleName);

    /// <summary>静态持有窗口过程委托，防止 GC 回收回调导致原生崩溃。</summary>
    private static readonly WndProc s_wndProc = DefWindowProc;

    /// <summary>探测结果：null=未探测 true=可用 false=不可用（本进程缓存）。</summary>
    internal static bool? LastResult { get; private set; }

    public static bool TryProbe(TimeSpan timeout)
    {
        // A stored result, true or false, short-circuits the call. This includes a false recorded
        // after an earlier timeout.
        if (LastResult is { } cached)
            return cached;

        if (!OperatingSystem.IsWindows())
        {
            LastResult = true;
            return true;
        }

        Exception? workerError = null;
        // The worker writes this, and it is read only after the event is set. On timeout it is
        // ignored.
        var result = false;
        using var done = new ManualResetEventSlim(initialState: false);
        var thread = new Thread(() =>
        {
            try
            {
                result = ProbeOnStaThread();
            }
            catch (Exception ex)
            {
                // 捕获全部异常，避免线程静默崩溃；记录错误供诊断，result 保持 false → 走回退路径。
                workerError = ex;
                result = false;
            }
            finally
            {
                try
                {
                    done.Set(); // 超时后事件可能已释放，Set() 抛出也不能逃逸
                }
                catch { }
            }
        })
        {
            // The thread is a background thread, so one still stuck in the shell call does not
            // keep the process from exiting.
            IsBackground = true,
            Name = "l115-tray-shell-probe",
        };
        // The probe window belongs to this thread, so a hang in the shell call blocks only this
        // thread and not the caller.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // On timeout the worker keeps running. A late finish changes only the local result, never
        // LastResult, so the stored value stays false.
        if (!done.Wait(timeout))
        {
            StartupDiag.Line(
                $"Win32TrayShellProbe: timeout after {(int)timeout.TotalMilliseconds}ms (shell likely wedged)");
            LastResult = false;
            return false;
        }

        // The catch has already set result to false, so the exception is only logged here.
        if (workerError is not null)
            StartupDiag.Line(
                $"Win32TrayShellProbe: worker threw {workerError.GetType().Name}: {workerError.Message}");

        StartupDiag.Line($"Win32TrayShellProbe: result={result}");
        LastResult = result;
        return result;
    }

    private static bool ProbeOnStaThread()
    {
        var wndProc = s_wndProc;
        const string className = "TalrovikTrayShellProbe";

        var cls = new WndClassEx
        {
            cbSize = (uint)Marshal.SizeOf<WndClassEx>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(wndProc),
            hInstance = GetModuleHandle(null),
            lpszClassName = className,
        };

        // A zero return means failure. An already registered class (1410) is reused, while any
        // other error throws, and TryProbe turns that into false.
        if (RegisterClassEx(ref cls) == 0)
        {
            var err = Marshal.GetLastWin32Error();
            if (err != 1410) // ERROR_CLASS_ALREADY_EXISTS
                throw new Win32Exception(err, "RegisterClassEx failed");
        }

        // This zero-size tool-window popup has no parent and is never shown. It exists only to own
        // the notify icon.
        var hwnd = CreateWindowEx(
            WsExToolwindow,
            className,
            "Talrovik tray probe",
            WsPopup,
            0, 0, 0, 0,
            nint.Zero,
            nint.Zero,
            cls.hInstance,
            nint.Zero);

        if (hwnd == nint.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateWindowEx failed");

        var iconHandle = CreatePlaceholderIcon();
        try
        {
            // uID and uCallbackMessage are fixed identifiers. The delete below finds the icon by
            // the same hWnd and uID.
            var data = new NotifyIconData
            {
                cbSize = (uint)Marshal.SizeOf<NotifyIconData>(),
                hWnd = hwnd,
                uID = 0x115115,
                uFlags = NifMessage | NifIcon | NifTip,
                uCallbackMessage = 0x8000,
                hIcon = iconHandle,
                szTip = "Talrovik probe",
            };

            // This is the call that can block. A false return means the shell refused the icon,
            // which TryProbe reports as unavailable.
            if (!Shell_NotifyIcon(NimAdd, ref data))
            {
                var err = Marshal.GetLastWin32Error();
                StartupDiag.Line($"Win32TrayShellProbe: NIM_ADD failed win32={err}");
                return false;
            }

            // Delete needs only hWnd and uID, so the flags are cleared. Its result is ignored
            // because the add already showed the tray works.
            data.uFlags = 0;
            _ = Shell_NotifyIcon(NimDelete, ref data);
            return true;
        }
        finally
        {
            // This runs on every path once the window exists, including a refused add, so the icon
            // handle and the window are released.
            if (iconHandle != nint.Zero)
                _ = DestroyIcon(iconHandle);

            _ = DestroyWindow(hwnd);
        }
    }

    private static nint CreatePlaceholderIcon()
    {
        // 32512 is IDI_APPLICATION, the stock application icon, loaded with no module handle.
        const nint IdiApplication = 32512;
        return LoadIcon(nint.Zero, IdiApplication);
    }
}
