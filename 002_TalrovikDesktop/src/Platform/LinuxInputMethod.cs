/*
 * Decides at Linux start-up whether Avalonia should use XIM rather than a D-Bus input method, and
 * logs the result to stderr. ForceXimIfNeeded edits environment variables, so it has effect only
 * if it runs before they are read. It may blank GTK_IM_MODULE and keep the old value for
 * RestoreBorrowedEnvironment. ApplyFcitxDisplayHint needs the Avalonia locator in place; it
 * inspects the bound X11 input-method factory by reflection and writes one summary line. The
 * decision helpers read no environment and take every input as an argument.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.FreeDesktop;
using Avalonia.FreeDesktop.DBusIme;
using Avalonia.FreeDesktop.DBusIme.Fcitx;
using Tmds.DBus.Protocol;

namespace Talrovik.Desktop.Platform;

public static class LinuxInputMethod
{
    /// <summary>
    /// Only "xim" (any case) enables forcing XIM; "dbus" or "xim" also turns off the display-hint
    /// check.
    /// </summary>
    public const string ModeEnvVar = "L115_X11_IME";
    private const string AvaloniaImModuleVar = "AVALONIA_IM_MODULE";
    private const string QtImModuleVar = "QT_IM_MODULE";
    private const string GtkImModuleVar = "GTK_IM_MODULE";
    /// <summary>
    /// Holds the GTK_IM_MODULE value that ForceXimIfNeeded blanked; null when nothing was blanked
    /// or after the restore.
    /// </summary>
    private static string? _borrowedGtkImModule;
    private const BindingFlags LocatorStatics = BindingFlags.Public | BindingFlags.Static;

    public static bool ForcedXim { get; private set; }

    // Avalonia 12 keeps its D-Bus input-method types internal, so they are found by name.
    internal static Type? StockFcitxFactoryType =>
        FreeDesktopType("DBusInputMethodFactory`1")?.MakeGenericType(FreeDesktopType("FcitxX11TextInputMethod")!);

    /// <summary>
    /// Returns the first type in Avalonia.FreeDesktop whose simple name matches, ignoring
    /// namespace, or null. Every call enumerates the assembly's types again.
    /// </summary>
    private static Type? FreeDesktopType(string name) =>
        Assembly.Load("Avalonia.FreeDesktop").GetTypes().FirstOrDefault(t => t.Name == name);

    /// <summary>
    /// On non-Linux, or when ShouldForceXim declines, returns false and changes nothing. Otherwise
    /// it switches Avalonia to XIM, sets Qt's module to none, and returns true.
    /// </summary>
    public static bool ForceXimIfNeeded()
    {
        if (!OperatingSystem.IsLinux())
            return false;
        var mode = Environment.GetEnvironmentVariable(ModeEnvVar);
        if (!ShouldForceXim(
                mode,
                Environment.GetEnvironmentVariable("DISPLAY"),
                Environment.GetEnvironmentVariable("XMODIFIERS"),
                Environment.GetEnvironmentVariable(AvaloniaImModuleVar),
                HasXimServer))
            return false;

        // The match against the known D-Bus names is exact and case-sensitive. Any other value,
        // including "Fcitx", is left in place.
        var gtk = Environment.GetEnvironmentVariable(GtkImModuleVar);
        if (gtk != null && Array.IndexOf(DbusKnownImeNames, gtk) >= 0)
        {
            _borrowedGtkImModule = gtk;
            Environment.SetEnvironmentVariable(GtkImModuleVar, string.Empty);
        }

        // Once AVALONIA_IM_MODULE is set, a second call returns false, because ShouldForceXim
        // refuses when that variable is non-empty.
        Environment.SetEnvironmentVariable(AvaloniaImModuleVar, "xim");
        Environment.SetEnvironmentVariable(QtImModuleVar, "none");
        ForcedXim = true;
        return true;
    }

    /// <summary>
    /// Restores the value once and clears it, so later calls do nothing. AVALONIA_IM_MODULE and
    /// QT_IM_MODULE keep the values ForceXimIfNeeded gave them.
    /// </summary>
    public static void RestoreBorrowedEnvironment()
    {
        if (_borrowedGtkImModule == null)
            return;
        Environment.SetEnvironmentVariable(GtkImModuleVar, _borrowedGtkImModule);
        _borrowedGtkImModule = null;
    }

    public static void ApplyFcitxDisplayHint()
    {
        if (!OperatingSystem.IsLinux())
            return;
        var mode = Environment.GetEnvironmentVariable(ModeEnvVar);
        Type? currentFactoryType = null;
        var fcitxHintApplied = false;
        try
        {
            // If the locator or its GetService method can't be found, this throws. The catch logs
            // it, currentFactoryType stays null, and the summary prints "(none)".
            currentFactoryType = ResolveFromLocator(FreeDesktopType("IX11InputMethodFactory")!)?.GetType();
            if (ShouldApplyFcitxDisplayHint(mode, currentFactoryType))
            {
                // FcitxDisplayHintInputMethod derives from FcitxX11TextInputMethod, which Avalonia 12
                // keeps internal, so it is not built; the stock factory stays bound.
                Console.Error.WriteLine("[ime] display hint unavailable: Fcitx input method type is internal");
            }
        }
        catch (Exception e)
        {
            // A failed reflection rebind must not block startup: the stock
            // input-method pair stays in place and the X11 engine still runs.
            Console.Error.WriteLine($"[ime] display hint not applied: {e.GetType().Name}: {e.Message}");
        }
        // GTK_IM_MODULE shows the value from before blanking when ForceXimIfNeeded removed it.
        Console.Error.WriteLine(
            $"[ime] session={Environment.GetEnvironmentVariable("XDG_SESSION_TYPE")}" +
            $" wayland={Environment.GetEnvironmentVariable("WAYLAND_DISPLAY")}" +
            $" display={Environment.GetEnvironmentVariable("DISPLAY")}" +
            $" XMODIFIERS={Environment.GetEnvironmentVariable("XMODIFIERS")}" +
            $" GTK_IM_MODULE={_borrowedGtkImModule ?? Environment.GetEnvironmentVariable(GtkImModuleVar)}" +
            $" QT_IM_MODULE={Environment.GetEnvironmentVariable(QtImModuleVar)}" +
            $" AVALONIA_IM_MODULE={Environment.GetEnvironmentVariable(AvaloniaImModuleVar)}" +
            $" {ModeEnvVar}={mode}" +
            $" xim={ForcedXim}" +
            $" factory={currentFactoryType?.Name ?? "(none)"}" +
            $" displayHint={fcitxHintApplied}");
    }

    /// <summary>
    /// Calls AvaloniaLocator.Current.GetService(Type) by reflection. It throws
    /// InvalidOperationException when either member is missing; otherwise it returns the resolver's
    /// answer, which may be null.
    /// </summary>
    private static object? ResolveFromLocator(Type service)
    {
        var current = typeof(AvaloniaLocator)
            .GetProperty("Current", LocatorStatics)?.GetValue(null)
            ?? throw new InvalidOperationException("AvaloniaLocator.Current 取不到");
        var getService = current.GetType().GetMethod("GetService", new[] { typeof(Type) })
            ?? throw new InvalidOperationException("IAvaloniaDependencyResolver.GetService(Type) 取不到");
        return getService.Invoke(current, new object[] { service });
    }

    /// <summary>
    /// Goes through AvaloniaLocator.CurrentMutable: it closes the parameterless Bind over service,
    /// then calls ToConstant, closed over the instance's runtime type, on the registration that
    /// comes back.
    /// </summary>
    private static void BindConstantInLocator(Type service, object instance)
    {
        var mutable = typeof(AvaloniaLocator)
            .GetProperty("CurrentMutable", LocatorStatics)?.GetValue(null)
            ?? throw new InvalidOperationException("AvaloniaLocator.CurrentMutable 取不到");
        var bindMethod = typeof(AvaloniaLocator)
            .GetMethod("Bind", BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes)
            ?? throw new InvalidOperationException("AvaloniaLocator.Bind<T>() 取不到");
        var registration = bindMethod.MakeGenericMethod(service).Invoke(mutable, null)
            ?? throw new InvalidOperationException("AvaloniaLocator.Bind<T>() 返回 null");
        var toConstant = registration.GetType()
            .GetMethod("ToConstant", BindingFlags.Public | BindingFlags.Instance)
            ?? throw new InvalidOperationException("RegistrationHelper.ToConstant 取不到");
        toConstant.MakeGenericMethod(instance.GetType()).Invoke(registration, new object[] { instance });
    }

    /// <summary>
    /// Any mode other than dbus or xim counts, including null. Two nulls compare equal, so when
    /// neither factory type is found this is true for an unset mode.
    /// </summary>
    internal static bool ShouldApplyFcitxDisplayHint(string? mode, Type? currentFactoryType) =>
        !string.Equals(mode, "dbus", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(mode, "xim", StringComparison.OrdinalIgnoreCase) &&
        currentFactoryType == StockFcitxFactoryType;

    internal static bool ShouldForceXim(
        string? mode, string? display, string? xmodifiers, string? avaloniaImModule,
        Func<string, bool> hasXimServer)
    {
        ArgumentNullException.ThrowIfNull(hasXimServer);

        if (!string.Equals(mode, "xim", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.IsNullOrEmpty(avaloniaImModule))
            return false;
        if (string.IsNullOrEmpty(display))
            return false;
        var name = ParseImName(xmodifiers);
        if (string.IsNullOrEmpty(name))
            return false;
        return hasXimServer(name);
    }

    /// <summary>
    /// A non-empty WAYLAND_DISPLAY wins whatever the session type is; otherwise only a session type
    /// of "wayland" (any case) counts.
    /// </summary>
    internal static bool IsWaylandSession(string? sessionType, string? waylandDisplay)
    {
        if (!string.IsNullOrEmpty(waylandDisplay))
            return true;
        return string.Equals(sessionType, "wayland", StringComparison.OrdinalIgnoreCase);
    }

    internal static string? ParseImName(string? xmodifiers)
    {
        if (string.IsNullOrEmpty(xmodifiers))
            return null;
        var i = xmodifiers.IndexOf("@im=", StringComparison.Ordinal);
        if (i < 0)
            return null;
        i += "@im=".Length;
        var end = xmodifiers.IndexOf('@', i);
        var name = end >= 0 ? xmodifiers[i..end] : xmodifiers[i..];
        return name.Length == 0 ? null : name;
    }

    private static readonly string[] DbusKnownImeNames = { "fcitx", "fcitx5", "ibus" };

    private static bool HasXimServer(string imName)
    {
        var display = IntPtr.Zero;
        try
        {
            display = XOpenDisplay(IntPtr.Zero);
            if (display == IntPtr.Zero)
                return false;
            var ximServers = XInternAtom(display, "XIM_SERVERS", true);
            var server = XInternAtom(display, "@server=" + imName, true);
            if (ximServers == IntPtr.Zero || server == IntPtr.Zero)
                return false;
            var root = XDefaultRootWindow(display);
            var result = XGetWindowProperty(
                display, root, ximServers,
                IntPtr.Zero, new IntPtr(MaxServerAtoms), false, XaAtom,
                out _, out var actualFormat, out var count, out _, out var data);
            if (result != Success || data == IntPtr.Zero)
                return false;
            try
            {
                // Xlib returns format-32 items as C longs, which match IntPtr.Size on Linux; hence
                // the stride below.
                if (actualFormat != 32)
                    return false;
                for (var i = 0; i < (int)count; i++)
                {
                    if (Marshal.ReadIntPtr(data, i * IntPtr.Size) == server)
                        return true;
                }
                return false;
            }
            finally
            {
                // Every path after a successful read frees the Xlib buffer, including a format
                // mismatch.
                XFree(data);
            }
        }
        catch (Exception)
        {
            // 死/无权限显示不该把 IME 拉起阻断进启动。
            return false;
        }
        finally
        {
            if (display != IntPtr.Zero)
                XCloseDisplay(display);
        }
    }

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(IntPtr displayName);

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(IntPtr display);

    [System.Runtime.InteropServices.DllImport("libX11.so.6", CharSet = System.Runtime.InteropServices.CharSet.Ansi, BestFitMapping = false, ThrowOnUnmappableChar = true)]
    private static extern IntPtr XInternAtom(IntPtr display, string atomName, bool onlyIfExists);

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern IntPtr XDefaultRootWindow(IntPtr display);

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern int XGetWindowProperty(
        IntPtr display, IntPtr window, IntPtr property, IntPtr offset, IntPtr length,
        bool delete, IntPtr requestedType,
        out IntPtr actualType, out int actualFormat, out IntPtr itemCount, out IntPtr bytesAfter, out IntPtr data);

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern int XFree(IntPtr data);

    private static readonly IntPtr XaAtom = new(4);
    private const int Success = 0;
    /// <summary>
    /// Upper bound on the XIM_SERVERS entries requested; any registered server beyond it is not
    /// seen.
    /// </summary>
    private const int MaxServerAtoms = 64;
}
