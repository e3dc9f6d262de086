using System.Runtime.InteropServices;

namespace Talrovik.Desktop.Platform.Web;

/// <summary>
/// P/Invoke table for WebKitGTK 4.1 (Debian's libwebkit2gtk-4.1-0) with GTK 3, GDK, GLib, JavaScriptCore,
/// libsoup 3 and Xlib, as <see cref="WebKitGtkAppWebView"/> uses them. Everything but the probes runs on
/// Avalonia's GLib thread.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class WebKitGtkInterop
{
    /// <summary>
    /// Sonames carry the major version, so only the runtime packages are needed, not development
    /// symlinks.
    /// </summary>
    private const string WebKit = "libwebkit2gtk-4.1.so.0";
    private const string Jsc = "libjavascriptcoregtk-4.1.so.0";
    private const string Soup = "libsoup-3.0.so.0";
    private const string Gtk = "libgtk-3.so.0";
    private const string Gdk = "libgdk-3.so.0";
    private const string GObject = "libgobject-2.0.so.0";
    private const string GLib = "libglib-2.0.so.0";
    private const string X11 = "libX11.so.6";

    /// <summary>
    /// These values are passed straight to GDK, GTK and WebKit calls, so they must stay equal to
    /// the native constants.
    /// </summary>
    public const int GDK_BUTTON_PRESS_MASK = 1 << 8;
    public const int GDK_SCROLL_MASK = 1 << 21;
    public const uint GDK_KEY_ESCAPE = 0xff1b;
    public const int GTK_POLICY_AUTOMATIC = 1;
    public const int GTK_POLICY_NEVER = 2;
    public const int GTK_WIN_POS_CENTER_ON_PARENT = 4;
    /// <summary>
    /// Compared with the reason argument of WebProcessTerminatedCallback.
    /// </summary>
    public const int REASON_TERMINATED_BY_API = 2;
    public const int WEBKIT_USER_SCRIPT_INJECT_AT_DOCUMENT_START = 0;

    /// <summary>
    /// Callbacks receive these as raw ints that are cast to the enum, so members must keep the
    /// native order and must not be reordered or inserted.
    /// </summary>
    public enum WebKitLoadEvent { Started, Redirected, Committed, Finished }

    public enum WebKitPolicyDecisionType { Navigation, NewWindowAction, Response }

    public enum GdkEventType { FocusChange = 12 }

    /// <summary>
    /// Must match the C GdkEventFocus field for field. SendEvent is a gint8 and In a gint16, so the
    /// managed widths must stay as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GdkEventFocus
    {
        public int Type;
        public IntPtr Window;
        public sbyte SendEvent;
        public short In;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct GtkAllocation
    {
        public int X, Y, Width, Height;
    }

    /// <summary>
    /// Every C int field is an int. Pointers, XIDs and C long fields are IntPtr, so the layout
    /// holds on 64-bit Linux, where long is 8 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct XWindowAttributes
    {
        public int X, Y, Width, Height, BorderWidth, Depth;
        public IntPtr Visual, Root;
        public int Class, BitGravity, WinGravity, BackingStore;
        public IntPtr BackingPlanes, BackingPixel;
        public int SaveUnder;
        public IntPtr Colormap;
        public int MapInstalled, MapState;
        public IntPtr AllEventMasks, YourEventMask, DoNotPropagateMask;
        public int OverrideRedirect;
        public IntPtr Screen;
    }

    /// <summary>
    /// Cdecl matches GLib callbacks, and gboolean returns are int. The caller must keep each
    /// delegate instance reachable for as long as its signal is connected, or the GC can collect it
    /// under native code.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void LoadChangedCallback(IntPtr webView, int loadEvent, IntPtr userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int DecidePolicyCallback(IntPtr webView, IntPtr decision, int decisionType, IntPtr userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void ScriptMessageReceivedCallback(IntPtr ucm, IntPtr jsResult, IntPtr userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void GVoidCallback(IntPtr instance, IntPtr userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void GNotifyCallback(IntPtr instance, IntPtr paramSpec, IntPtr userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int KeyPressCallback(IntPtr widget, IntPtr gdkEvent, IntPtr userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void DownloadStartedCallback(IntPtr context, IntPtr download, IntPtr userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void WebProcessTerminatedCallback(IntPtr webView, int reason, IntPtr userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr CreateWebViewCallback(IntPtr webView, IntPtr navigationAction, IntPtr userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int LoadFailedCallback(IntPtr webView, int loadEvent, IntPtr failingUri, IntPtr error, IntPtr userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int ScriptDialogCallback(IntPtr webView, IntPtr dialog, IntPtr userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int GdkEventCallback(IntPtr widget, IntPtr gdkEvent, IntPtr userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void GAsyncReadyCallback(IntPtr source, IntPtr result, IntPtr userData);

    // ── loading and probes ──

    private static readonly Lock LoadLock = new();
    /// <summary>
    /// Null means not probed yet. Once set, the result, failure included, is kept for the life of
    /// the process.
    /// </summary>
    private static bool? _loaded;
    private static bool? _display;
    /// <summary>
    /// Kept only for the Has lookups. This class never frees it.
    /// </summary>
    private static IntPtr _webKit;

    /// <summary>
    /// These flags stay false until EnsureLoaded succeeds. Callers should read them only after it
    /// returns true.
    /// </summary>
    public static bool HasCookieInjection { get; private set; }
    public static bool HasUserScripts { get; private set; }
    public static bool HasDownloadInterception { get; private set; }
    public static bool HasNewWindowAdoption { get; private set; }
    public static bool HasFileChooser { get; private set; }
    public static bool HasEphemeralSession { get; private set; }
    public static bool HasEvaluateJavaScript { get; private set; }
    public static bool HasRunJavaScript { get; private set; }
    public static bool HasScriptDialog { get; private set; }
    public static string DiagnosticSummary { get; private set; } = "WebKitGTK not probed";

    /// <summary>
    /// Looks up an export by name without binding it, so a missing symbol shows here rather than as
    /// EntryPointNotFoundException on the first call.
    /// </summary>
    private static bool Has(string export) => NativeLibrary.TryGetExport(_webKit, export, out _);

    /// <summary>Loads libwebkit2gtk once and notes which entry points it has.</summary>
    public static bool EnsureLoaded()
    {
        lock (LoadLock)
        {
            // The check runs under the lock, so concurrent first callers load the library only
            // once.
            if (_loaded is { } done) return done;
            if (!OperatingSystem.IsLinux() || !NativeLibrary.TryLoad(WebKit, out _webKit))
            {
                DiagnosticSummary = WebKit + " not found";
                // A failed load is cached as well, and later calls do not retry.
                return (_loaded = false).Value;
            }
            // Cookie injection also needs libsoup, because cookies are built with soup_cookie_new
            // before they are handed to WebKit.
            HasCookieInjection = Has("webkit_cookie_manager_add_cookie") && NativeLibrary.TryLoad(Soup, out _);
            HasUserScripts = Has("webkit_user_content_manager_add_script");
            HasDownloadInterception = Has("webkit_download_cancel");
            HasNewWindowAdoption = Has("webkit_web_view_new_with_related_view");
            HasFileChooser = Has("webkit_file_chooser_request_select_files");
            HasEphemeralSession = Has("webkit_web_context_new_ephemeral");
            // Both JavaScript entry points are probed separately. Either can be present without
            // the other.
            HasEvaluateJavaScript = Has("webkit_web_view_evaluate_javascript");
            HasRunJavaScript = Has("webkit_web_view_run_javascript");
            HasScriptDialog = Has("webkit_script_dialog_get_dialog_type");
            DiagnosticSummary = $"{WebKit} loaded (cookies={HasCookieInjection} scripts={HasUserScripts} evaluate={HasEvaluateJavaScript})";
            return (_loaded = true).Value;
        }
    }

    /// <summary>Whether GTK runs on Avalonia's GLib thread with a display to draw on.</summary>
    public static bool EnsureGtkDisplay()
    {
        lock (LoadLock)
        {
            // This result is cached apart from the library load but shares its lock.
            if (_display is { } done) return done;
            try
            {
                var probe = Avalonia.X11.Interop.GtkInteropHelper.RunOnGlibThread(() => gdk_display_get_default() != IntPtr.Zero);
                // Waits at most ten seconds, and a timeout counts as no display. Result is read
                // only after Wait returns true, so it does not block again.
                _display = probe.Wait(TimeSpan.FromSeconds(10)) && probe.Result;
            }
            catch (Exception ex)
            {
                // The exception type is appended to the summary, and false is still cached, so the
                // probe is not repeated.
                DiagnosticSummary += "; GTK: " + ex.GetType().Name;
                _display = false;
            }
            return _display.Value;
        }
    }

    // ── strings and errors ──

    public static IntPtr AllocUtf8(string text) => Marshal.StringToCoTaskMemUTF8(text);

    /// <summary>
    /// Only for memory from AllocUtf8, which is CoTaskMem, never g_free. A zero pointer is ignored.
    /// </summary>
    public static void FreeUtf8(IntPtr ptr)
    {
        if (ptr != IntPtr.Zero) Marshal.FreeCoTaskMem(ptr);
    }

    /// <summary>Reads a string the native side keeps.</summary>
    public static string? PeekUtf8(IntPtr ptr) => ptr == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(ptr);

    /// <summary>Reads a string the caller owns and frees it with g_free.</summary>
    public static string? TakeUtf8(IntPtr ptr)
    {
        // A null pointer returns null without calling g_free.
        if (ptr == IntPtr.Zero) return null;
        // g_free runs even if decoding throws.
        try { return Marshal.PtrToStringUTF8(ptr); }
        finally { g_free(ptr); }
    }

    /// <summary>GError { GQuark domain; gint code; gchar *message; }.</summary>
    public static (string? Domain, int Code, string? Message) ReadGError(IntPtr error)
    {
        // A null GError gives (null, 0, null). Callers must test for null rather than rely on
        // Code.
        if (error == IntPtr.Zero) return (null, 0, null);
        // Offsets follow the struct in the summary: a 32-bit quark at 0, a 32-bit code at 4 and
        // the message pointer at 8. The strings are only peeked, so the GError still needs
        // g_error_free.
        var domain = (uint)Marshal.ReadInt32(error);
        var code = Marshal.ReadInt32(error, 4);
        return (PeekUtf8(g_quark_to_string(domain)), code, PeekUtf8(Marshal.ReadIntPtr(error, 8)));
    }

    // ── GLib / GObject ──

    [DllImport(GLib)] public static extern void g_free(IntPtr mem);
    [DllImport(GLib)] public static extern void g_error_free(IntPtr error);
    [DllImport(GLib)] public static extern IntPtr g_quark_to_string(uint quark);
    [DllImport(GObject)] public static extern IntPtr g_object_ref(IntPtr obj);
    [DllImport(GObject)] public static extern void g_object_unref(IntPtr obj);
    /// <summary>
    /// The returned id is what g_signal_handler_disconnect takes. gulong is 64-bit on 64-bit Linux,
    /// hence ulong.
    /// </summary>
    [DllImport(GObject)] public static extern ulong g_signal_connect_data(IntPtr instance, IntPtr signal, IntPtr handler, IntPtr data, IntPtr destroyData, int flags);
    [DllImport(GObject)] public static extern void g_signal_handler_disconnect(IntPtr instance, ulong handlerId);

    // ── GDK ──

    [DllImport(Gdk)] public static extern IntPtr gdk_display_get_default();
    [DllImport(Gdk)] public static extern IntPtr gdk_device_get_name(IntPtr device);
    [DllImport(Gdk)] public static extern IntPtr gdk_event_new(int type);
    [DllImport(Gdk)] public static extern void gdk_event_free(IntPtr gdkEvent);
    /// <summary>
    /// The gboolean result tells whether the out value was filled. On zero the out value is not to
    /// be used.
    /// </summary>
    [DllImport(Gdk)] public static extern int gdk_event_get_button(IntPtr gdkEvent, out uint button);
    [DllImport(Gdk)] public static extern int gdk_event_get_coords(IntPtr gdkEvent, out double x, out double y);
    [DllImport(Gdk)] public static extern int gdk_event_get_keyval(IntPtr gdkEvent, out uint keyval);
    [DllImport(Gdk)] public static extern int gdk_event_get_scroll_deltas(IntPtr gdkEvent, out double deltaX, out double deltaY);
    [DllImport(Gdk)] public static extern int gdk_event_get_scroll_direction(IntPtr gdkEvent, out int direction);
    [DllImport(Gdk)] public static extern IntPtr gdk_event_get_source_device(IntPtr gdkEvent);
    [DllImport(Gdk)] public static extern uint gdk_event_get_time(IntPtr gdkEvent);
    [DllImport(Gdk)] public static extern int gdk_event_is_scroll_stop_event(IntPtr gdkEvent);
    [DllImport(Gdk)] public static extern IntPtr gdk_window_get_display(IntPtr window);
    [DllImport(Gdk)] public static extern int gdk_window_get_scale_factor(IntPtr window);
    [DllImport(Gdk)] public static extern IntPtr gdk_x11_display_get_xdisplay(IntPtr display);
    [DllImport(Gdk)] public static extern IntPtr gdk_x11_window_get_xid(IntPtr window);
    [DllImport(Gdk)] public static extern void gdk_x11_window_set_frame_sync_enabled(IntPtr window, int enabled);

    // ── GTK ──

    [DllImport(Gtk)] public static extern void gtk_box_set_spacing(IntPtr box, int spacing);
    [DllImport(Gtk)] public static extern void gtk_container_add(IntPtr container, IntPtr widget);
    [DllImport(Gtk)] public static extern IntPtr gtk_dialog_new();
    [DllImport(Gtk)] public static extern IntPtr gtk_dialog_add_button(IntPtr dialog, IntPtr text, int responseId);
    [DllImport(Gtk)] public static extern IntPtr gtk_dialog_get_content_area(IntPtr dialog);
    /// <summary>
    /// Runs a nested main loop and returns only once the dialog has a response.
    /// </summary>
    [DllImport(Gtk)] public static extern int gtk_dialog_run(IntPtr dialog);
    [DllImport(Gtk)] public static extern void gtk_dialog_set_default_response(IntPtr dialog, int responseId);
    [DllImport(Gtk)] public static extern IntPtr gtk_entry_new();
    /// <summary>
    /// The text belongs to the entry, so read it with PeekUtf8, not TakeUtf8.
    /// </summary>
    [DllImport(Gtk)] public static extern IntPtr gtk_entry_get_text(IntPtr entry);
    [DllImport(Gtk)] public static extern void gtk_entry_set_text(IntPtr entry, IntPtr text);
    [DllImport(Gtk)] public static extern void gtk_entry_set_activates_default(IntPtr entry, int setting);
    [DllImport(Gtk)] public static extern IntPtr gtk_label_new(IntPtr text);
    [DllImport(Gtk)] public static extern void gtk_label_set_line_wrap(IntPtr label, int wrap);
    [DllImport(Gtk)] public static extern void gtk_label_set_max_width_chars(IntPtr label, int chars);
    [DllImport(Gtk)] public static extern void gtk_label_set_selectable(IntPtr label, int setting);
    [DllImport(Gtk)] public static extern IntPtr gtk_scrolled_window_new(IntPtr hadjustment, IntPtr vadjustment);
    [DllImport(Gtk)] public static extern void gtk_scrolled_window_set_policy(IntPtr window, int horizontal, int vertical);
    [DllImport(Gtk)] public static extern void gtk_scrolled_window_set_max_content_height(IntPtr window, int height);
    [DllImport(Gtk)] public static extern void gtk_scrolled_window_set_propagate_natural_width(IntPtr window, int propagate);
    [DllImport(Gtk)] public static extern void gtk_scrolled_window_set_propagate_natural_height(IntPtr window, int propagate);
    [DllImport(Gtk)] public static extern void gtk_widget_add_events(IntPtr widget, int events);
    [DllImport(Gtk)] public static extern void gtk_widget_destroy(IntPtr widget);
    [DllImport(Gtk)] public static extern void gtk_widget_get_allocation(IntPtr widget, out GtkAllocation allocation);
    [DllImport(Gtk)] public static extern IntPtr gtk_widget_get_toplevel(IntPtr widget);
    [DllImport(Gtk)] public static extern IntPtr gtk_widget_get_window(IntPtr widget);
    [DllImport(Gtk)] public static extern void gtk_widget_grab_focus(IntPtr widget);
    [DllImport(Gtk)] public static extern int gtk_widget_is_toplevel(IntPtr widget);
    [DllImport(Gtk)] public static extern void gtk_widget_realize(IntPtr widget);
    [DllImport(Gtk)] public static extern int gtk_widget_send_focus_change(IntPtr widget, IntPtr gdkEvent);
    [DllImport(Gtk)] public static extern void gtk_widget_set_margin_start(IntPtr widget, int margin);
    [DllImport(Gtk)] public static extern void gtk_widget_set_margin_end(IntPtr widget, int margin);
    [DllImport(Gtk)] public static extern void gtk_widget_set_margin_top(IntPtr widget, int margin);
    [DllImport(Gtk)] public static extern void gtk_widget_set_margin_bottom(IntPtr widget, int margin);
    [DllImport(Gtk)] public static extern void gtk_widget_set_size_request(IntPtr widget, int width, int height);
    [DllImport(Gtk)] public static extern void gtk_widget_show_all(IntPtr widget);
    [DllImport(Gtk)] public static extern IntPtr gtk_window_new(int type);
    [DllImport(Gtk)] public static extern void gtk_window_resize(IntPtr window, int width, int height);
    [DllImport(Gtk)] public static extern void gtk_window_set_destroy_with_parent(IntPtr window, int setting);
    [DllImport(Gtk)] public static extern void gtk_window_set_modal(IntPtr window, int modal);
    [DllImport(Gtk)] public static extern void gtk_window_set_position(IntPtr window, int position);
    [DllImport(Gtk)] public static extern void gtk_window_set_resizable(IntPtr window, int resizable);
    [DllImport(Gtk)] public static extern void gtk_window_set_title(IntPtr window, IntPtr title);
    [DllImport(Gtk)] public static extern void gtk_window_set_transient_for(IntPtr window, IntPtr parent);

    // ── JavaScriptCore ──

    [DllImport(Jsc)] public static extern int jsc_value_is_string(IntPtr value);
    /// <summary>
    /// Returns a newly allocated string, which goes through TakeUtf8 to be freed.
    /// </summary>
    [DllImport(Jsc)] public static extern IntPtr jsc_value_to_string(IntPtr value);
    [DllImport(Jsc)] public static extern IntPtr jsc_value_to_json(IntPtr value, uint indent);

    // ── libsoup ──

    [DllImport(Soup)] public static extern IntPtr soup_cookie_new(IntPtr name, IntPtr value, IntPtr domain, IntPtr path, int maxAge);
    [DllImport(Soup)] public static extern void soup_cookie_set_http_only(IntPtr cookie, int httpOnly);
    [DllImport(Soup)] public static extern void soup_cookie_free(IntPtr cookie);

    // ── WebKit ──

    [DllImport(WebKit)] public static extern IntPtr webkit_web_view_new();
    [DllImport(WebKit)] public static extern IntPtr webkit_web_view_new_with_context(IntPtr context);
    [DllImport(WebKit)] public static extern IntPtr webkit_web_view_new_with_user_content_manager(IntPtr ucm);
    [DllImport(WebKit)] public static extern IntPtr webkit_web_view_get_context(IntPtr view);
    [DllImport(WebKit)] public static extern IntPtr webkit_web_view_get_settings(IntPtr view);
    /// <summary>
    /// Title and URI strings belong to the view, so read them with PeekUtf8.
    /// </summary>
    [DllImport(WebKit)] public static extern IntPtr webkit_web_view_get_title(IntPtr view);
    [DllImport(WebKit)] public static extern IntPtr webkit_web_view_get_uri(IntPtr view);
    [DllImport(WebKit)] public static extern IntPtr webkit_web_view_get_user_content_manager(IntPtr view);
    [DllImport(WebKit)] public static extern void webkit_web_view_load_uri(IntPtr view, IntPtr uri);
    [DllImport(WebKit)] public static extern void webkit_web_view_load_html(IntPtr view, IntPtr html, IntPtr baseUri);
    [DllImport(WebKit)] public static extern void webkit_web_view_reload(IntPtr view);
    /// <summary>
    /// The length is a gssize, hence nint. Completion arrives through a GAsyncReadyCallback and is
    /// collected with the _finish call below.
    /// </summary>
    [DllImport(WebKit)] public static extern void webkit_web_view_evaluate_javascript(IntPtr view, IntPtr script, nint length, IntPtr worldName, IntPtr sourceUri, IntPtr cancellable, IntPtr callback, IntPtr userData);
    [DllImport(WebKit)] public static extern IntPtr webkit_web_view_evaluate_javascript_finish(IntPtr view, IntPtr result, out IntPtr error);
    [DllImport(WebKit)] public static extern void webkit_web_view_run_javascript(IntPtr view, IntPtr script, IntPtr cancellable, IntPtr callback, IntPtr userData);
    /// <summary>
    /// The result must be released with webkit_javascript_result_unref after its JS value is read.
    /// On failure the error comes back through the out parameter.
    /// </summary>
    [DllImport(WebKit)] public static extern IntPtr webkit_web_view_run_javascript_finish(IntPtr view, IntPtr result, out IntPtr error);
    [DllImport(WebKit)] public static extern IntPtr webkit_javascript_result_get_js_value(IntPtr result);
    [DllImport(WebKit)] public static extern void webkit_javascript_result_unref(IntPtr result);
    [DllImport(WebKit)] public static extern IntPtr webkit_web_context_new_ephemeral();
    [DllImport(WebKit)] public static extern IntPtr webkit_web_context_get_website_data_manager(IntPtr context);
    [DllImport(WebKit)] public static extern IntPtr webkit_website_data_manager_get_cookie_manager(IntPtr manager);
    /// <summary>
    /// Asynchronous. The cookie is stored only once the callback runs and add_cookie_finish returns
    /// nonzero.
    /// </summary>
    [DllImport(WebKit)] public static extern void webkit_cookie_manager_add_cookie(IntPtr manager, IntPtr cookie, IntPtr cancellable, IntPtr callback, IntPtr userData);
    [DllImport(WebKit)] public static extern int webkit_cookie_manager_add_cookie_finish(IntPtr manager, IntPtr result, out IntPtr error);
    [DllImport(WebKit)] public static extern IntPtr webkit_settings_get_user_agent(IntPtr settings);
    [DllImport(WebKit)] public static extern void webkit_settings_set_user_agent(IntPtr settings, IntPtr userAgent);
    [DllImport(WebKit)] public static extern IntPtr webkit_user_content_manager_new();
    [DllImport(WebKit)] public static extern int webkit_user_content_manager_register_script_message_handler(IntPtr ucm, IntPtr name);
    [DllImport(WebKit)] public static extern void webkit_user_content_manager_add_script(IntPtr ucm, IntPtr script);
    [DllImport(WebKit)] public static extern IntPtr webkit_user_script_new(IntPtr source, int injectedFrames, int injectionTime, IntPtr allowList, IntPtr blockList);
    [DllImport(WebKit)] public static extern void webkit_user_script_unref(IntPtr script);
    [DllImport(WebKit)] public static extern IntPtr webkit_navigation_policy_decision_get_navigation_action(IntPtr decision);
    [DllImport(WebKit)] public static extern IntPtr webkit_navigation_action_get_request(IntPtr action);
    [DllImport(WebKit)] public static extern IntPtr webkit_uri_request_get_uri(IntPtr request);
    [DllImport(WebKit)] public static extern void webkit_policy_decision_ignore(IntPtr decision);
    [DllImport(WebKit)] public static extern IntPtr webkit_download_get_request(IntPtr download);
    [DllImport(WebKit)] public static extern void webkit_download_cancel(IntPtr download);
    [DllImport(WebKit)] public static extern int webkit_script_dialog_get_dialog_type(IntPtr dialog);
    [DllImport(WebKit)] public static extern IntPtr webkit_script_dialog_get_message(IntPtr dialog);
    [DllImport(WebKit)] public static extern IntPtr webkit_script_dialog_prompt_get_default_text(IntPtr dialog);
    [DllImport(WebKit)] public static extern void webkit_script_dialog_prompt_set_text(IntPtr dialog, IntPtr text);
    [DllImport(WebKit)] public static extern void webkit_script_dialog_confirm_set_confirmed(IntPtr dialog, int confirmed);

    // ── Xlib ──

    [DllImport(X11)] public static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out uint childCount);
    [DllImport(X11)] public static extern int XGetWindowAttributes(IntPtr display, IntPtr window, out XWindowAttributes attributes);
    [DllImport(X11)] public static extern int XFree(IntPtr data);
}
