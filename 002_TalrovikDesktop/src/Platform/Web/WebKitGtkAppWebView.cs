/*
 * Hosts a WebKitGTK web view inside an Avalonia layout by building a toplevel GtkWindow on the
 * GLib thread and handing its X11 window id to NativeControlHost. The constructor starts window
 * creation at once. CreateNativeControlCore then blocks for that result up to a limit, publishes
 * the embed and completes the readiness task. Every navigation, script, cookie and user-agent call
 * awaits that task before posting its work to the GLib thread. WebKit and GDK signals arrive on
 * the GLib thread, are wrapped so exceptions never reach GTK, and are forwarded to Avalonia's UI
 * thread as events. Arrange passes push device-pixel sizes to GTK once the Avalonia holder window
 * is mapped, and Dispose or Avalonia's handle teardown destroys the GTK objects back on the GLib
 * thread.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.X11.Interop;
using Talrovik.Desktop.Localization;
using Zalbelor.Net.Networking;

namespace Talrovik.Desktop.Platform.Web;

/// <summary>
/// Avalonia 端唯一的 WebKitGTK 成员。
/// 以 <see cref="NativeControlHost" /> 内嵌一枚顶层 <c>GtkWindow</c>，窗口句柄经
/// <c>gdk_x11_window_get_xid</c> 交给 Avalonia。
/// X 上的 GtkWindow 必须在创建它的同一线程上销毁，故整个生命周期钉在
/// <see cref="Avalonia.X11.Interop.GtkInteropHelper" /> 的 GLib 线程上。
/// 可用性由 <see cref="DetectNativeCapabilities" /> 判定：libwebkit2gtk 缺失或 GTK 显示不可用即
/// <c>None</c>。
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class WebKitGtkAppWebView : NativeControlHost, IAppWebView, IDisposable
{
    /// <summary>接线已完成。</summary>
    private const bool Wired = true;

    /// <summary>等 GTK 建窗的上限。建窗只发生在首次挂载，慢就是卡住——超时即降级到平台控件。</summary>
    private static readonly TimeSpan EmbedCreateTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long DestroyEmbed blocks its caller for the GLib-thread teardown; on timeout the posted
    /// teardown is not cancelled, the caller just stops waiting.
    /// </summary>
    private static readonly TimeSpan EmbedDestroyTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Gap between checks in SyncGtkWhenHolderMappedAsync while the Avalonia holder window is not
    /// yet viewable.
    /// </summary>
    private static readonly TimeSpan HolderMapPollInterval = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Pause before the geometry trace, which is only taken when tracing is on.
    /// </summary>
    private static readonly TimeSpan GeometryTraceSettleDelay = TimeSpan.FromMilliseconds(300);
    /// <summary>
    /// After this ExecuteScriptAsync returns null; the evaluation itself keeps running and its
    /// callback still releases the call state.
    /// </summary>
    private static readonly TimeSpan ScriptTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// InjectCookiesAsync returns after this even if some add_cookie acknowledgements have not
    /// arrived; the outcome is not reported to the caller.
    /// </summary>
    private static readonly TimeSpan CookieTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Cookie 保留 30 天。</summary>
    private const int CookieMaxAgeSeconds = 2592000;

    /// <summary>覆盖 115.com 的各子域。</summary>
    private const string CookieDomain = ".115.com";

    /// <summary>系统弹窗内部间距。</summary>
    private const int ScriptDialogSpacing = 8;

    /// <summary>系统弹窗四边留白。</summary>
    private const int ScriptDialogMargin = 16;

    /// <summary>系统弹窗正文按 48 个字符后折行。</summary>
    private const int ScriptDialogWrapChars = 48;

    /// <summary>长关闭提示最多占 320 像素高，其余内容留给按钮与输入框。</summary>
    private const int ScriptDialogMaxBodyHeight = 320;

    /// <summary>
    /// Dialog type values compared with what webkit_script_dialog_get_dialog_type reports; a known
    /// type outside these cases is still marked handled but gets no reply written.
    /// </summary>
    private const int ScriptDialogTypeConfirm = 1;
    private const int ScriptDialogTypePrompt = 2;
    private const int ScriptDialogTypeBeforeUnloadConfirm = 3;

    /// <summary>
    /// Response ids given to gtk_dialog_add_button and returned by gtk_dialog_run; any other
    /// return, such as the negative id GTK gives when the dialog window is closed, counts as not
    /// confirmed.
    /// </summary>
    private const int ScriptDialogResponseConfirm = 1;
    private const int ScriptDialogResponseCancel = 2;

    /// <summary>
    /// GTK_WINDOW_TOPLEVEL in GTK's enum, and WEBKIT_USER_CONTENT_INJECT_ALL_FRAMES for user
    /// scripts.
    /// </summary>
    private const int GtkWindowToplevel = 0;
    private const int UserContentInjectAllFrames = 0;

    /// <summary>
    /// Read once when the type initializes: any non-empty value turns tracing on, and changing the
    /// variable later has no effect.
    /// </summary>
    private static readonly bool TraceEnabled =
        Environment.GetEnvironmentVariable("TALROVIK_WEBKIT_TRACE") is { Length: > 0 };

    /// <summary>
    /// Each native callback delegate lives in a field for the object's lifetime, because GLib keeps
    /// only the raw function pointer from Marshal.GetFunctionPointerForDelegate and a collected
    /// delegate would leave that pointer dangling.
    /// </summary>
    private readonly WebKitGtkInterop.LoadChangedCallback _onLoadChanged;

    private readonly WebKitGtkInterop.DecidePolicyCallback _onDecidePolicy;
    private readonly WebKitGtkInterop.ScriptMessageReceivedCallback _onScriptMessage;
    private readonly WebKitGtkInterop.GVoidCallback _onClose;
    private readonly WebKitGtkInterop.GNotifyCallback _onNotifyTitle;
    private readonly WebKitGtkInterop.KeyPressCallback _onKeyPress;
    private readonly WebKitGtkInterop.DownloadStartedCallback _onDownloadStarted;

    private readonly WebKitGtkInterop.WebProcessTerminatedCallback _onWebProcessTerminated;

    private readonly WebKitGtkInterop.CreateWebViewCallback _onCreate;

    private readonly WebKitGtkInterop.LoadFailedCallback _onLoadFailed;
    private readonly WebKitGtkInterop.ScriptDialogCallback _onScriptDialog;
    private readonly ScriptDialogText _scriptDialogText;
    /// <summary>
    /// These lambdas adapt the generic GdkEvent signal signature, dropping the widget and user-data
    /// arguments; the button-trace pair is only connected when tracing is on.
    /// </summary>
    private readonly WebKitGtkInterop.GdkEventCallback _onWebViewScroll;
    private readonly WebKitGtkInterop.GdkEventCallback _onToplevelScroll;
    private readonly WebKitGtkInterop.GdkEventCallback _onWebViewButtonTrace;
    private readonly WebKitGtkInterop.GdkEventCallback _onToplevelButtonTrace;

    /// <summary>web-process-terminated 自动重载只允许一次（防崩溃循环）。</summary>
    private bool _crashAutoReloaded;

    /// <summary>
    /// Started in the constructor and consumed by WaitForEmbed; it yields null when the library is
    /// missing or creation failed.
    /// </summary>
    private readonly Task<GtkEmbed?> _embedTask;
    private readonly bool _inPrivate;
    /// <summary>
    /// Completes true when the embed is handed to Avalonia and false on fallback or destruction;
    /// TrySetResult lets only the first outcome stick, so after a later destroy callers still see
    /// true but then find WebViewHandle zero and return.
    /// </summary>
    private readonly TaskCompletionSource<bool> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Keeps every script ever injected, also after the flush; _scriptLock guards this list,
    /// _scriptsFlushed and _signals.
    /// </summary>
    private readonly List<string> _documentStartScripts = [];
    /// <summary>
    /// Every successful g_signal_connect_data, kept so DestroyEmbed can disconnect each handler
    /// before destroying the window.
    /// </summary>
    private readonly List<(nint Instance, ulong HandlerId)> _signals = [];
    /// <summary>
    /// Shared by the web view and toplevel scroll handlers: the former records what WebKit saw, the
    /// latter asks it whether a script scroll is needed.
    /// </summary>
    private readonly WebKitGtkScrollFallback _scrollFallback = new();
    private readonly Lock _scriptLock = new();

    /// <summary>
    /// Published with Volatile.Write in CreateNativeControlCore and taken back with
    /// Interlocked.Exchange in DestroyEmbed, so readers on any thread see either the live embed or
    /// null.
    /// </summary>
    private GtkEmbed? _embed;
    private bool _disposed;

    /// <summary>Set once the embed from _embedTask has been torn down; it must not be handed out again.</summary>
    private bool _embedDestroyed;

    /// <summary>挂载前先收下的 UserScript，建窗后补齐；挂载后的脚本立即下发。</summary>
    private bool _scriptsFlushed;

    /// <summary>GLib 线程写入的当前 URL，跨线程读。</summary>
    private volatile string? _currentUrl;

    /// <summary>
    /// Last requested size in device pixels; the revision rises on each change, the synced revision
    /// is the one last applied, the scheduled flag (0 or 1) keeps a single sync loop alive, and the
    /// focus flag is handed by ref to WebKitGtkInputFocus.TryInitialize.
    /// </summary>
    private int _gtkWidth;
    private int _gtkHeight;
    private int _gtkSizeRevision;
    private int _gtkSyncedRevision;
    private int _gtkSyncScheduled;
    private int _gtkInputFocusInitialized;

    private static void Trace(string message)
    {
        // Goes to standard error only when TALROVIK_WEBKIT_TRACE was set at startup.
        if (TraceEnabled) Console.Error.WriteLine($"[webkitgtk] {message}");
    }

    public WebKitGtkAppWebView(bool inPrivate = false)
    {
        // All delegates are bound before StartCreateEmbedAsync, because the creation job connects
        // signals with these fields on the GLib thread.
        _inPrivate = inPrivate;
        _onLoadChanged = OnLoadChanged;
        _onDecidePolicy = OnDecidePolicy;
        _onScriptMessage = OnScriptMessage;
        _onClose = OnCloseSignal;
        _onNotifyTitle = OnNotifyTitle;
        _onKeyPress = OnKeyPress;
        _onDownloadStarted = OnDownloadStarted;
        _onWebProcessTerminated = OnWebProcessTerminated;
        _onCreate = OnCreate;
        _onLoadFailed = OnLoadFailed;
        _onScriptDialog = OnScriptDialog;
        // Localized dialog strings are captured on the constructing thread and later read on the
        // GLib thread when a script dialog is built.
        _scriptDialogText = ScriptDialogText.Capture();
        _onWebViewScroll = (_, e, _) => OnWebViewScroll(e);
        _onToplevelScroll = (_, e, _) => OnToplevelScroll(e);
        _onWebViewButtonTrace = (_, e, _) => TraceButton(WebKitGtkInputTarget.WebView, e);
        _onToplevelButtonTrace = (_, e, _) => TraceButton(WebKitGtkInputTarget.Toplevel, e);

        // Must stay last: the GLib job it posts may run at once and reads the delegate fields and
        // _inPrivate set above.
        _embedTask = StartCreateEmbedAsync();
    }

    // ---- IAppWebView ----

    public Uri? CurrentUrl =>
        Uri.TryCreate(_currentUrl, UriKind.Absolute, out var uri) ? uri : null;

    /// <summary>
    /// Pages talk to the host through WebKit script message handlers; only the names registered in
    /// ConnectSignalsOnGlibThread reach MessageReceived.
    /// </summary>
    public WebMessageChannel MessageChannel => WebMessageChannel.WebKitMessageHandler;

    /// <summary>
    /// True only after the embed was created and handed to Avalonia; false when mounting fell back
    /// to an empty window or the view was destroyed first.
    /// </summary>
    public Task<bool> WaitUntilReadyAsync() => _ready.Task;

    public Func<WebDownloadRequest, Task>? DownloadHandler { get; set; }

    public Func<WebNewWindowRequest, Task>? NewWindowHandler { get; set; }

    /// <summary>
    /// Zero before mounting, after fallback and after DestroyEmbed.
    /// </summary>
    internal IntPtr WebViewHandle => Volatile.Read(in _embed)?.WebView ?? IntPtr.Zero;

    internal IReadOnlyList<string> PendingDocumentStartScripts => _documentStartScripts;

    public static bool IsRuntimeAvailable() => WebKitGtkInterop.EnsureLoaded();

    /// <summary>
    /// None when libwebkit2gtk cannot be loaded or no GTK display opens; otherwise each feature
    /// flag comes from what the interop layer resolved.
    /// </summary>
    public static WebCapabilities DetectNativeCapabilities()
    {
        if (!WebKitGtkInterop.EnsureLoaded() || !WebKitGtkInterop.EnsureGtkDisplay()) return WebCapabilities.None;
        return new WebCapabilities(true, WebKitGtkInterop.HasCookieInjection, WebKitGtkInterop.HasUserScripts,
            WebKitGtkInterop.HasDownloadInterception, WebKitGtkInterop.HasNewWindowAdoption,
            WebKitGtkInterop.HasFileChooser);
    }

    /// <summary>
    /// Same detection, but new-window adoption is always reported off, matching OnCreate, which
    /// never returns a new view.
    /// </summary>
    public static WebCapabilities DetectCapabilities() =>
        DetectNativeCapabilities() with { NewWindowAdoption = false };

    /// <summary>
    /// Private sessions need both the library and the ephemeral-context entry point.
    /// </summary>
    public static bool SupportsPrivateSession =>
        WebKitGtkInterop.EnsureLoaded() && WebKitGtkInterop.HasEphemeralSession;

    public static string DiagnosticSummary => WebKitGtkInterop.DiagnosticSummary;

    /// <summary>
    /// 建窗前收下的脚本会在建窗时补齐；补齐之后再来的脚本直接下发到 GLib 线程。
    /// </summary>
    public async Task InjectScriptOnDocumentStartAsync(string script)
    {
        // The script is recorded and the flushed flag read under one lock, so each script reaches
        // the manager exactly once: added before the flush, the flush copies it; added after,
        // flushed is true and it is pushed here.
        ArgumentNullException.ThrowIfNull(script);
        bool flushed;
        lock (_scriptLock)
        {
            _documentStartScripts.Add(script);
            flushed = _scriptsFlushed;
        }
        // A false ready or an unflushed state returns after recording; if the manager is missing
        // or unsupported, the flush never sets the flag and later scripts are only recorded.
        if (!await _ready.Task || !flushed) return;
        var ucm = Volatile.Read(in _embed)?.UserContentManager ?? IntPtr.Zero;
        if (ucm == IntPtr.Zero) return;
        await GtkInteropHelper.RunOnGlibThread(() =>
        {
            AddUserScriptOnGlibThread(ucm, script);
            return 0;
        });
    }

    public async Task NavigateAsync(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        // HostOverride.Apply may rewrite the address; InjectCookiesAsync follows the same server
        // so cookies match the loaded host.
        await InvokeOnWebViewAsync(static (view, arg) => WebKitGtkInterop.webkit_web_view_load_uri(view, arg),
            HostOverride.Apply(url).ToString());
    }

    public async Task NavigateToStringAsync(string html)
    {
        ArgumentNullException.ThrowIfNull(html);
        // A null base URI is passed, so the HTML loads without a base address; the overload below
        // supplies one.
        await InvokeOnWebViewAsync(static (view, arg) => WebKitGtkInterop.webkit_web_view_load_html(view, arg, IntPtr.Zero), html);
    }

    public async Task NavigateToStringAsync(string html, Uri baseUrl)
    {
        ArgumentNullException.ThrowIfNull(html);
        ArgumentNullException.ThrowIfNull(baseUrl);
        if (!await _ready.Task) return;
        var view = WebViewHandle;
        if (view == IntPtr.Zero) return;
        await GtkInteropHelper.RunOnGlibThread(() =>
        {
            // Both buffers exist only for the synchronous load_html call and are freed in the
            // finally, even if the call throws.
            var htmlPtr = WebKitGtkInterop.AllocUtf8(html);
            var basePtr = WebKitGtkInterop.AllocUtf8(baseUrl.AbsoluteUri);
            try { WebKitGtkInterop.webkit_web_view_load_html(view, htmlPtr, basePtr); }
            finally
            {
                WebKitGtkInterop.FreeUtf8(basePtr);
                WebKitGtkInterop.FreeUtf8(htmlPtr);
            }
            return 0;
        });
    }

    public async Task<string?> ExecuteScriptAsync(string script)
    {
        ArgumentNullException.ThrowIfNull(script);
        if (!await _ready.Task) return null;
        var view = WebViewHandle;
        // Returns null when the view is gone or neither evaluate_javascript nor run_javascript
        // resolved.
        if (view == IntPtr.Zero || (!WebKitGtkInterop.HasEvaluateJavaScript && !WebKitGtkInterop.HasRunJavaScript))
            return null;
        // The call object pins itself with a GCHandle; the finally releases it only if the GLib
        // job never started it, otherwise the result callback does.
        var call = new ScriptCall(script);
        try
        {
            await GtkInteropHelper.RunOnGlibThread(() =>
            {
                call.StartOnGlibThread(view);
                return 0;
            });
            // A timeout returns null to the caller, but the pending call keeps its buffer and
            // handle until WebKit's callback runs.
            return await Task.WhenAny(call.Completion, Task.Delay(ScriptTimeout)) == call.Completion
                ? await call.Completion
                : null;
        }
        finally
        {
            call.ReleaseIfNotStarted();
        }
    }

    public async Task ReloadAsync()
    {
        // No argument, so the helper passes a null pointer and allocates nothing.
        await InvokeOnWebViewAsync(static (view, _) => WebKitGtkInterop.webkit_web_view_reload(view), null);
    }

    /// <summary>参数转成 UTF-8 后在 GLib 线程上对 WebView 执行一次操作。</summary>
    private async Task InvokeOnWebViewAsync(Action<IntPtr, IntPtr> action, string? argument)
    {
        // Shared path for one-shot WebView calls: waits for readiness, drops the call if the view
        // is gone, and converts the argument to UTF-8 only inside the GLib job.
        if (!await _ready.Task) return;
        var view = WebViewHandle;
        if (view == IntPtr.Zero) return;
        await GtkInteropHelper.RunOnGlibThread(() =>
        {
            var ptr = argument is null ? IntPtr.Zero : WebKitGtkInterop.AllocUtf8(argument);
            try { action(view, ptr); }
            finally { WebKitGtkInterop.FreeUtf8(ptr); }
            return 0;
        });
    }

    /// <summary>
    /// Uses the class-wide default cookie domain.
    /// </summary>
    public Task InjectCookiesAsync(IReadOnlyDictionary<string, string> cookies) => InjectCookiesAsync(cookies, CookieDomain);

    /// <summary>
    /// 按给定域名写入 Cookie，不上探。
    /// </summary>
    /// <remarks>
    /// 续体回到调用方上下文；WebKit 调用经 <see cref="GtkInteropHelper.RunOnGlibThread" />
    /// 在创建 WebKitWebView 的同一 GLib 线程执行。
    /// </remarks>
    public async Task InjectCookiesAsync(IReadOnlyDictionary<string, string> cookies, string domain)
    {
        ArgumentNullException.ThrowIfNull(cookies);
        ArgumentException.ThrowIfNullOrEmpty(domain);
        // Pages go through HostOverride (NavigateAsync), so the cookies go to the server it names.
        if (HostOverride.Server is { } server) domain = server.Host;
        // An empty dictionary returns before any GLib work, so the batch below always has at least
        // one cookie.
        if (!await _ready.Task || cookies.Count == 0) return;
        var view = WebViewHandle;
        if (view == IntPtr.Zero || !WebKitGtkInterop.HasCookieInjection) return;
        var batch = new CookieBatch(cookies, domain);
        try
        {
            await GtkInteropHelper.RunOnGlibThread(() =>
            {
                batch.StartOnGlibThread(view);
                return 0;
            });
            // Waits for all acknowledgements or the timeout, whichever comes first; neither path
            // throws or reports which happened.
            await Task.WhenAny(batch.Completion, Task.Delay(CookieTimeout));
        }
        finally
        {
            batch.ReleaseIfNotStarted();
        }
    }

    public async Task SetUserAgentAsync(string userAgent)
    {
        ArgumentNullException.ThrowIfNull(userAgent);
        if (!await _ready.Task) return;
        var view = WebViewHandle;
        if (view == IntPtr.Zero) return;
        // The sanitized string is what gets set and what the trace compares against after WebKit
        // stores it.
        var desired = WebKitGtkUserAgent.SanitizeForWebKit(userAgent);
        await GtkInteropHelper.RunOnGlibThread(() =>
        {
            var settings = WebKitGtkInterop.webkit_web_view_get_settings(view);
            if (settings == IntPtr.Zero) return 0;
            var ptr = WebKitGtkInterop.AllocUtf8(desired);
            try { WebKitGtkInterop.webkit_settings_set_user_agent(settings, ptr); }
            finally { WebKitGtkInterop.FreeUtf8(ptr); }
            var actual = WebKitGtkInterop.PeekUtf8(WebKitGtkInterop.webkit_settings_get_user_agent(settings));
            Trace(string.Equals(actual, desired, StringComparison.Ordinal)
                ? $"UA 已生效：{desired}"
                : $"UA 被 WebKit 拒收（欲设 {desired}，实为 {actual ?? "(null)"}）");
            return 0;
        });
    }

    // ---- 事件 ----

    public event EventHandler<string>? MessageReceived;
    public event EventHandler<Uri>? NavigationStarting;
    public event EventHandler? NavigationCompleted;
    public event EventHandler? WindowCloseRequested;
    public event EventHandler<string>? DocumentTitleChanged;
    public event EventHandler? EscapePressed;

    internal void RaiseMessageReceived(string body) => MessageReceived?.Invoke(this, body);

    internal void RaiseNavigationStarting(Uri url) => NavigationStarting?.Invoke(this, url);

    internal void RaiseNavigationCompleted() => NavigationCompleted?.Invoke(this, EventArgs.Empty);

    internal void RaiseWindowCloseRequested() => WindowCloseRequested?.Invoke(this, EventArgs.Empty);

    internal void RaiseDocumentTitleChanged(string title) => DocumentTitleChanged?.Invoke(this, title);

    internal void RaiseEscapePressed() => EscapePressed?.Invoke(this, EventArgs.Empty);

    // ---- Avalonia 内嵌 ----

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        // Blocks the calling thread up to EmbedCreateTimeout, since Avalonia needs a handle
        // synchronously; the elapsed time is only traced.
        var waitStarted = Environment.TickCount64;
        var embed = WaitForEmbed();
        var waitMs = Environment.TickCount64 - waitStarted;
        if (embed is null)
        {
            // 建窗超时/失败：交还一个空子窗，宿主降级稳定，页面显示为空白，不崩
            Trace($"降级：等 GTK 建窗 {waitMs} ms 未拿到，交还 Avalonia 自建空子窗（网页区将是空白）");
            // Completing false releases every awaiting caller, which then returns without touching
            // WebKit.
            CompleteReady(false);
            return base.CreateNativeControlCore(parent);
        }

        Trace($"交出 XID 0x{embed.Xid:X} 给 Avalonia（等待 {waitMs} ms，parent={parent.HandleDescriptor} 0x{parent.Handle:X}）");
        // The embed is published before readiness completes, so code resuming from _ready already
        // sees a non-zero WebViewHandle.
        Volatile.Write(ref _embed, embed);
        CompleteReady(true);
        return new GtkXidHandle(this, embed.Xid);
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        // Only the GTK handle needs the GLib-thread teardown; the fallback handle from the base
        // class is destroyed by Avalonia itself.
        if (control is GtkXidHandle handle)
        {
            handle.Destroy();
            return;
        }
        base.DestroyNativeControlCore(control);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Each arrange re-checks the GTK size; unchanged sizes are dropped inside SyncGtkSize.
        var arranged = base.ArrangeOverride(finalSize);
        SyncGtkSize(arranged);
        return arranged;
    }

    /// <summary>
    /// 把 Avalonia 给出的逻辑尺寸换算成设备像素暂存，再投递到 GLib 线程执行 GTK 窗口调整；
    /// 高分屏缩放必须保留。GTK 只有在 Avalonia holder 可见后才改尺寸。
    /// </summary>
    private void SyncGtkSize(Size size)
    {
        // Sizes arriving before mounting are dropped; the first arrange after mounting sends one.
        var embed = Volatile.Read(in _embed);
        if (embed is null || size.Width <= 0 || size.Height <= 0) return;

        var visual = TopLevel.GetTopLevel(this);
        var scaling = visual?.RenderScaling ?? 1d;
        // Logical size times render scaling, rounded: 800x600 at 1.5 gives 1200x900, and 333.3 at
        // 1.5 gives 499.95, which rounds to 500.
        var width = (int)Math.Round(size.Width * scaling);
        var height = (int)Math.Round(size.Height * scaling);
        // A repeat of the last requested size skips scheduling, so layouts that leave the size
        // alone cost no GLib work.
        if (width <= 0 || height <= 0 ||
            (width == Volatile.Read(in _gtkWidth) && height == Volatile.Read(in _gtkHeight))) return;
        Volatile.Write(ref _gtkWidth, width);
        Volatile.Write(ref _gtkHeight, height);
        // The revision rises after the new size is stored; the sync loop compares it afterwards to
        // catch changes made while it was applying.
        Interlocked.Increment(ref _gtkSizeRevision);
        Trace($"同步 GTK 尺寸 {width}x{height}（scaling={scaling}）");
        ScheduleGtkSync(embed);
    }

    private void ScheduleGtkSync(GtkEmbed embed)
    {
        // Only the caller that flips the flag from 0 to 1 starts a loop; others rely on the
        // running loop re-reading the latest size.
        if (Interlocked.CompareExchange(ref _gtkSyncScheduled, 1, 0) != 0) return;
        _ = SyncGtkWhenHolderMappedAsync(embed);
    }

    private async Task SyncGtkWhenHolderMappedAsync(GtkEmbed embed)
    {
        var synchronized = false;
        try
        {
            // Polls every HolderMapPollInterval until the holder is viewable or the view is
            // disposed; each pass re-reads size and revision, so changes during polling are picked
            // up.
            while (!Volatile.Read(in _disposed))
            {
                var revision = Volatile.Read(in _gtkSizeRevision);
                var width = Volatile.Read(in _gtkWidth);
                var height = Volatile.Read(in _gtkHeight);
                // Returns without syncing, so no follow-up loop is scheduled from the finally
                // block.
                if (width <= 0 || height <= 0) return;
                if (await GtkInteropHelper.RunOnGlibThread(() =>
                {
                    if (Volatile.Read(in _disposed) || !IsAvaloniaHolderViewableOnGlibThread(embed))
                        return false;
                    ApplyGtkSizeOnGlibThread(embed, width, height);
                    return true;
                }).ConfigureAwait(false))
                {
                    // Records the revision read before applying; if a newer one arrived meanwhile,
                    // the finally block notices the mismatch.
                    Volatile.Write(ref _gtkSyncedRevision, revision);
                    synchronized = true;
                    if (TraceEnabled)
                    {
                        await Task.Delay(GeometryTraceSettleDelay).ConfigureAwait(false);
                        await GtkInteropHelper.RunOnGlibThread(() =>
                        {
                            if (!Volatile.Read(in _disposed))
                                TraceEmbedGeometryOnGlibThread(embed);
                            return true;
                        }).ConfigureAwait(false);
                    }
                    return;
                }
                await Task.Delay(HolderMapPollInterval).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Trace("等待 Avalonia holder 映射或同步 GTK 尺寸失败：" + ex.GetType().Name);
        }
        finally
        {
            // The flag is cleared before rescheduling so ScheduleGtkSync can claim it again; for
            // example, when revision 2 was applied but an arrange raised it to 3, a new loop
            // applies 3.
            Volatile.Write(ref _gtkSyncScheduled, 0);
            if (synchronized && !Volatile.Read(in _disposed) &&
                Volatile.Read(in _gtkSyncedRevision) != Volatile.Read(in _gtkSizeRevision))
                ScheduleGtkSync(embed);
        }
    }

    /// <summary>
    /// 判断 GTK 子窗当前的 X 父窗（Avalonia holder）是否已可见。
    /// </summary>
    private static bool IsAvaloniaHolderViewableOnGlibThread(GtkEmbed embed)
    {
        // No display means the GTK window is not realized yet, which counts as not viewable.
        var display = ReadXDisplayOnGlibThread(embed);
        if (display == IntPtr.Zero) return false;
        var treeResult = WebKitGtkInterop.XQueryTree(display, embed.Xid, out var root,
            out var parent, out var children, out _);
        try
        {
            WebKitGtkInterop.XWindowAttributes attributes = default;
            // A zero parent or the root window means the GTK window has not been reparented into
            // Avalonia's holder, so attributes are not queried;
            // WebKitGtkEmbedMapState.IsHolderViewable makes the final call.
            var haveAttributes = parent == IntPtr.Zero || parent == root
                ? 0
                : WebKitGtkInterop.XGetWindowAttributes(display, parent, out attributes);
            var mapState = haveAttributes == 0 ? 0 : attributes.MapState;
            return WebKitGtkEmbedMapState.IsHolderViewable(
                treeResult, root, parent, haveAttributes, mapState);
        }
        finally
        {
            // XQueryTree allocates the children array even though it is unused here, so it is
            // freed with XFree whenever set.
            if (children != IntPtr.Zero) WebKitGtkInterop.XFree(children);
        }
    }

    private static IntPtr ReadXDisplayOnGlibThread(GtkEmbed embed)
    {
        // GtkWidget to GdkWindow to GdkDisplay to Xlib Display; any missing link yields zero.
        var gdkWindow = WebKitGtkInterop.gtk_widget_get_window(embed.Window);
        var display = gdkWindow == IntPtr.Zero
            ? IntPtr.Zero : WebKitGtkInterop.gdk_window_get_display(gdkWindow);
        return display == IntPtr.Zero ? IntPtr.Zero : WebKitGtkInterop.gdk_x11_display_get_xdisplay(display);
    }

    private void ApplyGtkSizeOnGlibThread(GtkEmbed embed, int width, int height)
    {
        // gtk_widget_set_size_request / gtk_window_resize 的单位是 GTK 逻辑坐标：
        // GDK scale=2 时会把尺寸再乘一倍，导致子窗口溢出 Avalonia 的绘制面。
        var gtkScale = ReadGtkScaleFactorOnGlibThread(embed.Window);
        // Converts the device-pixel size using the GDK scale factor read just before.
        var logicalWidth = WebKitGtkEmbedSize.ToGtkLogical(width, gtkScale);
        var logicalHeight = WebKitGtkEmbedSize.ToGtkLogical(height, gtkScale);
        if (gtkScale != 1)
            Trace($"GDK scale={gtkScale}，GTK 逻辑尺寸取 {logicalWidth}x{logicalHeight}");
        // Shown on each sync; the size request on the web view and the window resize then make the
        // view fill the embedded window.
        WebKitGtkInterop.gtk_widget_show_all(embed.Window);
        WebKitGtkInterop.gtk_widget_set_size_request(embed.WebView, logicalWidth, logicalHeight);
        WebKitGtkInterop.gtk_window_resize(embed.Window, logicalWidth, logicalHeight);
        // The flag is passed by ref so the focus grab and the synthetic focus-in run only until
        // TryInitialize reports success.
        if (WebKitGtkInputFocus.TryInitialize(
                embed.WebView,
                ref _gtkInputFocusInitialized,
                WebKitGtkInterop.gtk_widget_grab_focus,
                SendWebViewFocusInOnGlibThread))
            Trace("GTK 初始焦点与 focus-in 已交给 WebKitWebView（输入法组合态可用）");
    }

    /// <summary>
    /// 用 GDK_FOCUS_CHANGE 事件把 focus-in 通知给 WebKitWebView，
    /// 使其输入法上下文获得焦点。
    /// </summary>
    private static void SendWebViewFocusInOnGlibThread(IntPtr webView)
    {
        var gdkWindow = WebKitGtkInterop.gtk_widget_get_window(webView);
        if (gdkWindow == IntPtr.Zero)
            throw new InvalidOperationException("WebKitWebView 尚未映射，无法激活输入法焦点。");
        // A fresh focus-change event; the window reference taken next balances the one
        // gdk_event_free drops for the event's window.
        var gdkEvent = WebKitGtkInterop.gdk_event_new((int)WebKitGtkInterop.GdkEventType.FocusChange);
        if (gdkEvent == IntPtr.Zero)
            throw new InvalidOperationException("无法创建 GDK focus-in 事件。");
        try
        {
            WebKitGtkInterop.g_object_ref(gdkWindow);
            // The false argument skips releasing old contents, since GDK just allocated the
            // buffer.
            Marshal.StructureToPtr(new WebKitGtkInterop.GdkEventFocus
            {
                Type = (int)WebKitGtkInterop.GdkEventType.FocusChange,
                Window = gdkWindow,
                In = 1
            }, gdkEvent, false);
            WebKitGtkInterop.gtk_widget_send_focus_change(webView, gdkEvent);
        }
        finally
        {
            WebKitGtkInterop.gdk_event_free(gdkEvent);
        }
    }


    /// <summary>
    /// 读 GDK 的缩放因子；GTK 窗口尚未挂到显示上（gdk_window 为 NULL）按 1 处理。
    /// </summary>
    private static int ReadGtkScaleFactorOnGlibThread(IntPtr gtkWindow)
    {
        // A missing GdkWindow, a factor below 1 or any exception all count as scale 1, so sizing
        // never divides by a bad value.
        try
        {
            var gdkWindow = WebKitGtkInterop.gtk_widget_get_window(gtkWindow);
            if (gdkWindow == IntPtr.Zero) return 1;
            var scale = WebKitGtkInterop.gdk_window_get_scale_factor(gdkWindow);
            return scale >= 1 ? scale : 1;
        }
        catch (Exception ex)
        {
            Trace("读 GDK scale factor 失败（按 1 处理）：" + ex.GetType().Name);
            return 1;
        }
    }

    // ---- 建窗（GLib 线程专属） ----

    private Task<GtkEmbed?> StartCreateEmbedAsync()
    {
        // Without the library, a completed null task makes WaitForEmbed fall back at once instead
        // of waiting out the timeout.
        if (!WebKitGtkInterop.EnsureLoaded()) return Task.FromResult<GtkEmbed?>(null);
        Trace("建窗任务已投递到 GLib 线程");
        var started = Environment.TickCount64;
        return GtkInteropHelper.RunOnGlibThread(() =>
        {
            // Signals are connected and pending scripts flushed in the same GLib job that creates
            // the view, before the task completes, so the embed is fully wired when any caller
            // sees it.
            var created = CreateEmbedOnGlibThread(_inPrivate);
            if (created is not null)
            {
                ConnectSignalsOnGlibThread(created);
                FlushPendingScriptsOnGlibThread(created);
            }

            Trace(created is null
                ? $"建窗失败（{Environment.TickCount64 - started} ms）：{WebKitGtkInterop.DiagnosticSummary}"
                : $"建窗成功（{Environment.TickCount64 - started} ms）xid=0x{created.Xid:X} 信号 {_signals.Count} 路");
            return created;
        });
    }

    /// <summary>
    /// 必须在 GLib 线程执行：新建 UCM + WebView，包进一个顶层 GtkWindow 再 realize，
    /// 保证 gdk_x11_window_get_xid 拿到的是被 WebView 占满的窗口。
    /// inPrivate 时用 ephemeral 上下文（进程退出数据即消失）。
    /// </summary>
    private static GtkEmbed? CreateEmbedOnGlibThread(bool inPrivate)
    {
        // Each local owns a reference until it is moved into GtkEmbed; it is zeroed after the move
        // so the finally block releases only what was not handed over.
        var ucm = IntPtr.Zero;
        var view = IntPtr.Zero;
        var gtkWindow = IntPtr.Zero;
        var ctx = IntPtr.Zero;
        try
        {
            if (inPrivate)
            {
                // The private path uses an ephemeral context and refs the view's own content
                // manager, so GtkEmbed owns one reference in either path.
                ctx = WebKitGtkInterop.webkit_web_context_new_ephemeral();
                view = ctx != IntPtr.Zero ? WebKitGtkInterop.webkit_web_view_new_with_context(ctx) : IntPtr.Zero;
                if (view != IntPtr.Zero)
                {
                    var viewUcm = WebKitGtkInterop.webkit_web_view_get_user_content_manager(view);
                    ucm = viewUcm == IntPtr.Zero ? IntPtr.Zero : WebKitGtkInterop.g_object_ref(viewUcm);
                }
            }
            else
            {
                ucm = WebKitGtkInterop.webkit_user_content_manager_new();
                // If the content manager cannot be created, a plain view is made and
                // UserContentManager stays zero, which later skips message handlers and user
                // scripts.
                view = ucm != IntPtr.Zero
                    ? WebKitGtkInterop.webkit_web_view_new_with_user_content_manager(ucm)
                    : WebKitGtkInterop.webkit_web_view_new();
            }

            if (view == IntPtr.Zero) return null;

            gtkWindow = WebKitGtkInterop.gtk_window_new(GtkWindowToplevel);
            if (gtkWindow == IntPtr.Zero) return null;
            // Realizing the window creates its GdkWindow, which is needed to read the XID below.
            WebKitGtkInterop.gtk_container_add(gtkWindow, view);
            WebKitGtkInterop.gtk_widget_show_all(view);
            WebKitGtkInterop.gtk_widget_realize(gtkWindow);

            var gdkWindow = WebKitGtkInterop.gtk_widget_get_window(gtkWindow);
            if (gdkWindow == IntPtr.Zero) return null;
            var xid = WebKitGtkInterop.gdk_x11_window_get_xid(gdkWindow);
            if (xid == IntPtr.Zero) return null;

            // 关闭该窗口的 GDK 帧同步
            WebKitGtkInterop.gdk_x11_window_set_frame_sync_enabled(gdkWindow, 0);
            var ok = new GtkEmbed(gtkWindow, view, ucm, ctx, xid);
            gtkWindow = IntPtr.Zero;
            ucm = IntPtr.Zero;
            ctx = IntPtr.Zero;
            return ok;
        }
        catch (Exception)
        {
            // Any exception ends in null, which turns into the empty-window fallback on mount.
            return null;
        }
        finally
        {
            // 未交出句柄的任何支路都会走到这里，把手里拿着的 GTK 资源还掉
            if (gtkWindow != IntPtr.Zero) WebKitGtkInterop.gtk_widget_destroy(gtkWindow);
            if (ucm != IntPtr.Zero) WebKitGtkInterop.g_object_unref(ucm);
            if (ctx != IntPtr.Zero) WebKitGtkInterop.g_object_unref(ctx);
        }
    }

    /// <summary>
    /// After DestroyEmbed the task still holds the same, now destroyed, embed, so a remount falls
    /// back to an empty window instead of reusing freed handles.
    /// </summary>
    private GtkEmbed? WaitForEmbed() =>
        !Volatile.Read(in _embedDestroyed) && TryWait(_embedTask, EmbedCreateTimeout, out var embed) ? embed : null;

    /// <summary>断开信号后把 GtkWindow 交回 GLib 线程销毁（GTK X 线程硬约束）。</summary>
    private void DestroyEmbed()
    {
        // The exchange makes teardown happen once; a second call finds null and only repeats the
        // no-op ready completion.
        var embed = Interlocked.Exchange(ref _embed, null);
        CompleteReady(false);
        if (embed is null) return;
        Volatile.Write(ref _embedDestroyed, true);
        List<(nint Instance, ulong HandlerId)> signals;
        lock (_scriptLock)
        {
            // The handler list is copied under the lock, so the GLib job disconnects a fixed
            // snapshot while Connect can no longer add to it.
            signals = [.. _signals];
            _signals.Clear();
        }

        // Blocks up to EmbedDestroyTimeout; the boolean result is ignored.
        _ = TryWait(GtkInteropHelper.RunOnGlibThread(() =>
        {
            foreach (var (instance, handler) in signals)
                WebKitGtkInterop.g_signal_handler_disconnect(instance, handler);
            // Destroying the toplevel also destroys the web view it contains; the unrefs release
            // the references taken in CreateEmbedOnGlibThread.
            WebKitGtkInterop.gtk_widget_destroy(embed.Window);
            if (embed.UserContentManager != IntPtr.Zero) WebKitGtkInterop.g_object_unref(embed.UserContentManager);
            if (embed.WebContext != IntPtr.Zero) WebKitGtkInterop.g_object_unref(embed.WebContext);
            return true;
        }), EmbedDestroyTimeout, out _);
    }

    // ---- 信号 ----

    /// <summary>必须在 GLib 线程执行。</summary>
    private void ConnectSignalsOnGlibThread(GtkEmbed embed)
    {
        // Page scripts post to these names through WebKit's messageHandlers; each registration
        // also connects the detailed script-message-received signal.
        if (embed.UserContentManager != IntPtr.Zero && WebKitGtkInterop.HasUserScripts)
        {
            RegisterScriptMessageHandler(embed.UserContentManager, "docAction");
            RegisterScriptMessageHandler(embed.UserContentManager, "captchaResult");
            RegisterScriptMessageHandler(embed.UserContentManager, "remark");
        }

        Connect(embed.WebView, "load-changed", _onLoadChanged);
        Connect(embed.WebView, "decide-policy", _onDecidePolicy);
        Connect(embed.WebView, "close", _onClose);
        Connect(embed.WebView, "notify::title", _onNotifyTitle);
        Connect(embed.WebView, "key-press-event", _onKeyPress);
        Connect(embed.WebView, "web-process-terminated", _onWebProcessTerminated);
        Connect(embed.WebView, "create", _onCreate);
        Connect(embed.WebView, "load-failed", _onLoadFailed);
        // Without the script-dialog entry point, WebKit shows its own dialogs.
        if (WebKitGtkInterop.HasScriptDialog) Connect(embed.WebView, "script-dialog", _onScriptDialog);
        // download-started belongs to the web context rather than the view, so it is connected on
        // the context.
        var ctx = WebKitGtkInterop.webkit_web_view_get_context(embed.WebView);
        if (ctx != IntPtr.Zero && WebKitGtkInterop.HasDownloadInterception)
            Connect(ctx, "download-started", _onDownloadStarted);

        ConnectInputHandlersOnGlibThread(embed);
    }

    private void ConnectInputHandlersOnGlibThread(GtkEmbed embed)
    {
        // Scroll events are enabled on the toplevel so events the web view lets through reach
        // OnToplevelScroll.
        WebKitGtkInterop.gtk_widget_add_events(embed.Window, WebKitGtkInterop.GDK_SCROLL_MASK);
        Connect(embed.WebView, "scroll-event", _onWebViewScroll);
        Connect(embed.Window, "scroll-event", _onToplevelScroll);

        // 按钮事件追踪只在 TALROVIK_WEBKIT_TRACE 打开时挂载。
        if (!TraceEnabled) return;
        WebKitGtkInterop.gtk_widget_add_events(embed.Window, WebKitGtkInterop.GDK_BUTTON_PRESS_MASK);
        Connect(embed.WebView, "button-press-event", _onWebViewButtonTrace);
        Connect(embed.Window, "button-press-event", _onToplevelButtonTrace);
    }

    private void RegisterScriptMessageHandler(IntPtr userContentManager, string name)
    {
        var ptr = WebKitGtkInterop.AllocUtf8(name);
        try
        {
            WebKitGtkInterop.webkit_user_content_manager_register_script_message_handler(
                userContentManager, ptr);
        }
        finally
        {
            WebKitGtkInterop.FreeUtf8(ptr);
        }

        // The detail suffix ties this handler to one message name, and all names share the same
        // callback.
        Connect(userContentManager, "script-message-received::" + name, _onScriptMessage);
    }

    /// <summary>必须在 GLib 线程执行；回调委托由本类持有强引用保活。</summary>
    private void Connect(IntPtr instance, string signal, Delegate callback)
    {
        // A zero instance is skipped silently, and a zero handler id means the connect failed and
        // is not recorded.
        if (instance == IntPtr.Zero) return;
        var namePtr = WebKitGtkInterop.AllocUtf8(signal);
        try
        {
            // No user data, destroy notify or flags: callbacks find their state through the
            // delegate's target object.
            var handler = WebKitGtkInterop.g_signal_connect_data(instance, namePtr,
                Marshal.GetFunctionPointerForDelegate(callback), IntPtr.Zero, IntPtr.Zero, 0);
            if (handler != 0)
            {
                lock (_scriptLock) _signals.Add((instance, handler));
            }
        }
        finally
        {
            WebKitGtkInterop.FreeUtf8(namePtr);
        }
    }

    /// <summary>已收下的脚本补齐到新建的 UCM，之后的脚本改走运行期追加。</summary>
    private void FlushPendingScriptsOnGlibThread(GtkEmbed embed)
    {
        // When skipped, _scriptsFlushed stays false and InjectScriptOnDocumentStartAsync only
        // records later scripts.
        if (embed.UserContentManager == IntPtr.Zero || !WebKitGtkInterop.HasUserScripts) return;
        string[] pending;
        lock (_scriptLock)
        {
            // Copied and flagged under one lock, so a script added concurrently lands either in
            // this copy or on the runtime path, never both.
            pending = [.. _documentStartScripts];
            _scriptsFlushed = true;
        }

        foreach (var script in pending) AddUserScriptOnGlibThread(embed.UserContentManager, script);
    }

    /// <summary>必须在 GLib 线程执行。</summary>
    private static void AddUserScriptOnGlibThread(IntPtr ucm, string script)
    {
        var source = WebKitGtkInterop.AllocUtf8(script);
        var userScript = IntPtr.Zero;
        try
        {
            // Null allow and block lists apply the script to every URL, in all frames, at document
            // start.
            userScript = WebKitGtkInterop.webkit_user_script_new(source,
                UserContentInjectAllFrames, WebKitGtkInterop.WEBKIT_USER_SCRIPT_INJECT_AT_DOCUMENT_START, IntPtr.Zero, IntPtr.Zero);
            if (userScript != IntPtr.Zero)
                WebKitGtkInterop.webkit_user_content_manager_add_script(ucm, userScript);
        }
        finally
        {
            // add_script 会 ref 一份，脚本对象自己这份必须放掉
            if (userScript != IntPtr.Zero) WebKitGtkInterop.webkit_user_script_unref(userScript);
            WebKitGtkInterop.FreeUtf8(source);
        }
    }

    /// <summary>
    /// 信号回调里的异常不得回传 GTK：无上下文的 GLib 线程上，异常传播会 abort 进程。
    /// </summary>
    private static void SafeCallback(Action action)
    {
        // Swallows every exception, since a throw out of a native callback must not reach GTK.
        try
        {
            action();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>把事件投递到 UI 线程；顺序以 WebKit 回调入队顺序为准。</summary>
    private static void PostToUi(Action action)
    {
        // Posted actions run on the UI thread in the order they were posted, each under
        // SafeCallback.
        Dispatcher.UIThread.Post(() => SafeCallback(action));
    }

    /// <summary>必须在 GLib 线程执行的信号回调；先更新当前 URL，事件经 PostToUi 派发。</summary>
    private void OnLoadChanged(IntPtr webView, int loadEvent, IntPtr userData) =>
        SafeCallback(() =>
        {
            // Only Committed and Finished refresh the URL; Started and Redirected leave the
            // previous value visible to CurrentUrl.
            if (loadEvent is (int)WebKitGtkInterop.WebKitLoadEvent.Committed
                or (int)WebKitGtkInterop.WebKitLoadEvent.Finished)
                _currentUrl = WebKitGtkInterop.PeekUtf8(WebKitGtkInterop.webkit_web_view_get_uri(webView));
            Trace($"load-changed={loadEvent} uri={_currentUrl ?? "(null)"}");
            if (loadEvent == (int)WebKitGtkInterop.WebKitLoadEvent.Finished)
                PostToUi(RaiseNavigationCompleted);
        });

    /// <summary>
    /// web-process-terminated 自动重载只允许一次。
    /// 非 TERMINATED_BY_API 的终止自动 reload 一次（防崩溃循环）；其余情况补发导航完成。
    /// </summary>
    private void OnWebProcessTerminated(IntPtr webView, int reason, IntPtr userData) =>
        SafeCallback(() =>
        {
            Trace($"web-process-terminated reason={reason} 已自动重载过={_crashAutoReloaded}");
            // The flag is never reset, so over the view's lifetime only the first non-API
            // termination reloads; later ones, and API terminations, just raise
            // NavigationCompleted.
            if (reason != WebKitGtkInterop.REASON_TERMINATED_BY_API && !_crashAutoReloaded)
            {
                _crashAutoReloaded = true;
                WebKitGtkInterop.webkit_web_view_reload(webView);
            }
            else
            {
                // 终止后不会再有 Finished，补发导航完成
                PostToUi(RaiseNavigationCompleted);
            }
        });

    /// <summary>
    /// decide-policy 信号回调，必须在 GLib 线程执行。
    /// 回调地址由 `WebKitGtkNavigationPolicy` 在派发到 UI 前同步判定，命中即 ignore 并返回 1；
    /// 新窗口请求一律 ignore 并返回 1。
    /// </summary>
    private int OnDecidePolicy(IntPtr webView, IntPtr decision, int decisionType, IntPtr userData)
    {
        // A return of 1 tells WebKit the decision was made here; 0 lets WebKit apply its default
        // policy, which happens for other decision types and unparsable URIs.
        int handled = 0;
        SafeCallback(() =>
        {
            switch ((WebKitGtkInterop.WebKitPolicyDecisionType)decisionType)
            {
                case WebKitGtkInterop.WebKitPolicyDecisionType.Navigation:
                {
                    var uri = NavigationUriOf(decision);
                    if (uri is null) break;
                    var fast = WebKitGtkNavigationPolicy.ShouldIgnoreBeforeUiDispatch(uri);
                    Trace($"decide-policy navigation uri={WebKitGtkNavigationPolicy.DescribeForTrace(uri)} 三方回调={fast}");
                    if (fast) // 在派发到 UI 之前同步判定
                    {
                        WebKitGtkInterop.webkit_policy_decision_ignore(decision);
                        handled = 1;
                    }
                    // NavigationStarting is raised for every parsed navigation, whether or not it
                    // was ignored above.
                    PostToUi(() => RaiseNavigationStarting(uri));
                    break;
                }
                // New-window requests are always ignored; callback addresses are raised as
                // NavigationStarting, and everything else goes to NewWindowHandler or is dropped
                // when none is set.
                case WebKitGtkInterop.WebKitPolicyDecisionType.NewWindowAction:
                    var newWindowUri = NavigationUriOf(decision);
                    Trace($"decide-policy new-window uri={(newWindowUri is null ? "(null)" : WebKitGtkNavigationPolicy.DescribeForTrace(newWindowUri))}");
                    WebKitGtkInterop.webkit_policy_decision_ignore(decision);
                    handled = 1;
                    if (newWindowUri is not null && WebKitGtkNavigationPolicy.ShouldIgnoreBeforeUiDispatch(newWindowUri))
                        PostToUi(() => RaiseNavigationStarting(newWindowUri));
                    else
                        HandleNewWindow(newWindowUri);
                    break;
            }
        });
        return handled;
    }

    /// <summary>必须在 GLib 线程执行。</summary>
    private static Uri? NavigationUriOf(IntPtr decision)
    {
        var action = WebKitGtkInterop.webkit_navigation_policy_decision_get_navigation_action(decision);
        if (action == IntPtr.Zero) return null;
        var request = WebKitGtkInterop.webkit_navigation_action_get_request(action);
        if (request == IntPtr.Zero) return null;
        return Uri.TryCreate(WebKitGtkInterop.PeekUtf8(WebKitGtkInterop.webkit_uri_request_get_uri(request)),
            UriKind.Absolute, out var uri)
            ? uri
            : null;
    }

    /// <summary>必须在 GLib 线程执行；无 NewWindowHandler 时直接忽略，不派发。</summary>
    private void HandleNewWindow(Uri? uri)
    {
        // The handler is read on the GLib thread when the signal fires, so a handler set later
        // does not see this request.
        var handler = NewWindowHandler;
        if (handler is null) return;
        // The async lambda becomes a fire-and-forget action; its own try/catch covers failures
        // after the first await, which SafeCallback cannot see.
        PostToUi(async () =>
        {
            try
            {
                var request = new WebNewWindowRequest(uri);
                await handler(request);
                // 是否留在当前视图打开由调用方决定
                if (request.KeepInCurrentView && uri is not null) await NavigateAsync(uri);
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>
    /// create 回调：URI 是回调地址时直接派发 NavigationStarting，否则按新窗口请求处理。
    /// </summary>
    private IntPtr OnCreate(IntPtr webView, IntPtr navigationAction, IntPtr userData)
    {
        SafeCallback(() =>
        {
            // Unlike OnDecidePolicy, the raw string goes to the callback check, and an unparsable
            // one becomes a null URI in the new-window request.
            var uri = RequestUriOf(navigationAction);
            var callback = WebKitGtkNavigationPolicy.TryParseCallback(uri, out var parsed);
            Trace($"create uri={WebKitGtkNavigationPolicy.DescribeForTrace(uri)} 三方回调={callback}");
            if (callback)
            {
                PostToUi(() => RaiseNavigationStarting(parsed!));
            }
            else
            {
                HandleNewWindow(Uri.TryCreate(uri, UriKind.Absolute, out var u) ? u : null);
            }
        });
        // create 返回 NULL = 不创建新 view
        return IntPtr.Zero;
    }

    /// <summary>load-failed 信号回调，必须在 GLib 线程执行。</summary>
    private int OnLoadFailed(IntPtr webView, int loadEvent, IntPtr failingUri, IntPtr error, IntPtr userData)
    {
        int handled = 0;
        SafeCallback(() =>
        {
            // Non-callback failures return 0 and WebKit keeps its normal failure handling.
            var uri = WebKitGtkInterop.PeekUtf8(failingUri);
            var (domain, code, message) = WebKitGtkInterop.ReadGError(error);
            var callback = WebKitGtkNavigationPolicy.TryParseCallback(uri, out var parsed);
            Trace($"load-failed event={loadEvent} uri={WebKitGtkNavigationPolicy.DescribeForTrace(uri)} " +
                  $"err={domain}:{code} {message} 三方回调={callback}");
            if (!callback) return;

            // 统一导航回调地址派发渠道并阻止 GTK 显示 load-failed 遗留错误页。
            handled = 1;
            PostToUi(() => RaiseNavigationStarting(parsed!));
        });
        return handled;
    }

    /// <summary>script-dialog 信号回调，必须在 GLib 线程执行；已知类型由本类自绘弹窗处理。</summary>
    private int OnScriptDialog(IntPtr webView, IntPtr scriptDialog, IntPtr userData)
    {
        // A null dialog returns 0 so WebKit's default implementation runs.
        if (scriptDialog == IntPtr.Zero) return 0;
        int handled = 0;
        SafeCallback(() =>
        {
            var dialogType = WebKitGtkInterop.webkit_script_dialog_get_dialog_type(scriptDialog);
            if (!WebKitGtkScriptDialog.IsKnownType(dialogType))
            {
                Trace($"script-dialog type={dialogType} 未知，交回 WebKit 默认实现");
                return;
            }

            var message = WebKitGtkInterop.PeekUtf8(WebKitGtkInterop.webkit_script_dialog_get_message(scriptDialog));
            var defaultText = WebKitGtkScriptDialog.NeedsInput(dialogType)
                ? WebKitGtkInterop.PeekUtf8(WebKitGtkInterop.webkit_script_dialog_prompt_get_default_text(scriptDialog))
                : null;
            // gtk_dialog_run spins a nested modal loop, so this signal handler, and the GLib
            // thread's normal flow, waits until the user answers.
            var confirmed = RunScriptDialogOnGlibThread(webView, dialogType, message, defaultText, out var entered);
            handled = 1;
            switch (dialogType)
            {
                case ScriptDialogTypeConfirm:
                case ScriptDialogTypeBeforeUnloadConfirm:
                    WebKitGtkInterop.webkit_script_dialog_confirm_set_confirmed(scriptDialog, confirmed ? 1 : 0);
                    break;
                case ScriptDialogTypePrompt:
                    // A cancelled prompt passes a null pointer instead of text; a confirmed prompt
                    // with no entry passes an empty string.
                    var textPtr = confirmed ? WebKitGtkInterop.AllocUtf8(entered ?? string.Empty) : IntPtr.Zero;
                    try { WebKitGtkInterop.webkit_script_dialog_prompt_set_text(scriptDialog, textPtr); }
                    finally { WebKitGtkInterop.FreeUtf8(textPtr); }
                    break;
            }

            Trace($"script-dialog type={dialogType} 自绘完成 confirmed={confirmed}");
        });
        return handled;
    }

    private bool RunScriptDialogOnGlibThread(IntPtr webView, int dialogType, string message, string? defaultText,
        out string? entered)
    {
        entered = null;
        // Returning false on failure means a confirm or prompt is answered as cancelled.
        var dialog = WebKitGtkInterop.gtk_dialog_new();
        if (dialog == IntPtr.Zero) return false;

        var inputEntry = IntPtr.Zero;
        try
        {
            ConfigureScriptDialogWindow(dialog, webView);
            AddScriptDialogBody(dialog, dialogType, message, defaultText, ref inputEntry);
            AddScriptDialogButtons(dialog, dialogType);

            WebKitGtkInterop.gtk_widget_show_all(dialog);
            // Any response other than confirm, including closing the window, yields false and
            // leaves entered null.
            if (WebKitGtkInterop.gtk_dialog_run(dialog) != ScriptDialogResponseConfirm) return false;
            if (inputEntry != IntPtr.Zero)
                entered = WebKitGtkInterop.PeekUtf8(WebKitGtkInterop.gtk_entry_get_text(inputEntry)) ?? string.Empty;
            return true;
        }
        finally
        {
            // Entry text was copied before this point; destroying the dialog also destroys its
            // label, scroller and entry.
            WebKitGtkInterop.gtk_widget_destroy(dialog);
        }
    }

    private void ConfigureScriptDialogWindow(IntPtr dialog, IntPtr webView)
    {
        var titlePtr = WebKitGtkInterop.AllocUtf8(_scriptDialogText.Title);
        try { WebKitGtkInterop.gtk_window_set_title(dialog, titlePtr); }
        finally { WebKitGtkInterop.FreeUtf8(titlePtr); }

        // 挂到产生弹窗的顶层窗口上，并在其上居中。
        var parent = webView == IntPtr.Zero ? IntPtr.Zero : WebKitGtkInterop.gtk_widget_get_toplevel(webView);
        // The web view's toplevel is the embedded GtkWindow; transient, destroy-with-parent and
        // centering apply only when that is a real toplevel.
        if (parent != IntPtr.Zero && WebKitGtkInterop.gtk_widget_is_toplevel(parent) != 0)
        {
            WebKitGtkInterop.gtk_window_set_transient_for(dialog, parent);
            WebKitGtkInterop.gtk_window_set_destroy_with_parent(dialog, 1);
            WebKitGtkInterop.gtk_window_set_position(dialog, WebKitGtkInterop.GTK_WIN_POS_CENTER_ON_PARENT);
        }

        WebKitGtkInterop.gtk_window_set_modal(dialog, 1);
        WebKitGtkInterop.gtk_window_set_resizable(dialog, 0);
    }

    private void AddScriptDialogBody(IntPtr dialog, int dialogType, string message, string? defaultText,
        ref IntPtr inputEntry)
    {
        var contentArea = WebKitGtkInterop.gtk_dialog_get_content_area(dialog);
        if (contentArea == IntPtr.Zero) return;

        WebKitGtkInterop.gtk_box_set_spacing(contentArea, ScriptDialogSpacing);
        // WebKitGtkScriptDialog.BodyText picks the text, given the page message and the localized
        // leave-page question.
        var bodyText = WebKitGtkInterop.AllocUtf8(WebKitGtkScriptDialog.BodyText(
            dialogType, message, _scriptDialogText.BeforeUnload));
        IntPtr label;
        try { label = WebKitGtkInterop.gtk_label_new(bodyText); }
        finally { WebKitGtkInterop.FreeUtf8(bodyText); }
        if (label != IntPtr.Zero)
        {
            WebKitGtkInterop.gtk_label_set_line_wrap(label, 1);
            WebKitGtkInterop.gtk_label_set_max_width_chars(label, ScriptDialogWrapChars);
            WebKitGtkInterop.gtk_label_set_selectable(label, 1);
            SetScriptDialogMargin(label);
            // The label goes inside a scroller, or is added bare if the scroller cannot be
            // created.
            WebKitGtkInterop.gtk_container_add(contentArea, WrapScriptDialogBody(label));
        }

        if (!WebKitGtkScriptDialog.NeedsInput(dialogType)) return;

        inputEntry = WebKitGtkInterop.gtk_entry_new();
        if (inputEntry == IntPtr.Zero) return;
        var defaultPtr = WebKitGtkInterop.AllocUtf8(defaultText ?? string.Empty);
        try { WebKitGtkInterop.gtk_entry_set_text(inputEntry, defaultPtr); }
        finally { WebKitGtkInterop.FreeUtf8(defaultPtr); }
        // Enter in the entry triggers the default response, which AddScriptDialogButtons sets to
        // confirm.
        WebKitGtkInterop.gtk_entry_set_activates_default(inputEntry, 1);
        SetScriptDialogMargin(inputEntry);
        WebKitGtkInterop.gtk_container_add(contentArea, inputEntry);
    }

    private static IntPtr WrapScriptDialogBody(IntPtr label)
    {
        var scroller = WebKitGtkInterop.gtk_scrolled_window_new(IntPtr.Zero, IntPtr.Zero);
        if (scroller == IntPtr.Zero) return label;
        // No horizontal scrolling and vertical scrolling only when needed; the dialog grows to the
        // natural size until the body reaches ScriptDialogMaxBodyHeight.
        WebKitGtkInterop.gtk_scrolled_window_set_policy(scroller,
            WebKitGtkInterop.GTK_POLICY_NEVER, WebKitGtkInterop.GTK_POLICY_AUTOMATIC);
        WebKitGtkInterop.gtk_scrolled_window_set_propagate_natural_width(scroller, 1);
        WebKitGtkInterop.gtk_scrolled_window_set_propagate_natural_height(scroller, 1);
        WebKitGtkInterop.gtk_scrolled_window_set_max_content_height(scroller, ScriptDialogMaxBodyHeight);
        WebKitGtkInterop.gtk_container_add(scroller, label);
        return scroller;
    }

    private void AddScriptDialogButtons(IntPtr dialog, int dialogType)
    {
        // Cancel is added before confirm and only for types that need it.
        if (WebKitGtkScriptDialog.NeedsCancel(dialogType))
            AddScriptDialogButton(dialog, _scriptDialogText.Cancel, ScriptDialogResponseCancel);
        AddScriptDialogButton(dialog, _scriptDialogText.Confirm, ScriptDialogResponseConfirm);
        // 回车保持确认语义
        WebKitGtkInterop.gtk_dialog_set_default_response(dialog, ScriptDialogResponseConfirm);
    }

    private static void AddScriptDialogButton(IntPtr dialog, string text, int responseId)
    {
        var ptr = WebKitGtkInterop.AllocUtf8(text);
        try { WebKitGtkInterop.gtk_dialog_add_button(dialog, ptr, responseId); }
        finally { WebKitGtkInterop.FreeUtf8(ptr); }
    }

    private static void SetScriptDialogMargin(IntPtr widget)
    {
        WebKitGtkInterop.gtk_widget_set_margin_start(widget, ScriptDialogMargin);
        WebKitGtkInterop.gtk_widget_set_margin_end(widget, ScriptDialogMargin);
        WebKitGtkInterop.gtk_widget_set_margin_top(widget, ScriptDialogMargin);
        WebKitGtkInterop.gtk_widget_set_margin_bottom(widget, ScriptDialogMargin);
    }

    /// <summary>必须在 GLib 线程执行。</summary>
    private static string? RequestUriOf(IntPtr navigationAction)
    {
        if (navigationAction == IntPtr.Zero) return null;
        var request = WebKitGtkInterop.webkit_navigation_action_get_request(navigationAction);
        return request == IntPtr.Zero
            ? null
            : WebKitGtkInterop.PeekUtf8(WebKitGtkInterop.webkit_uri_request_get_uri(request));
    }

    /// <summary>UCM 过来的消息，必须在 GLib 线程执行。</summary>
    private void OnScriptMessage(IntPtr ucm, IntPtr javascriptResult, IntPtr userData) =>
        SafeCallback(() =>
        {
            // Strings are taken as they are and any other value is serialized as JSON; an empty
            // result is dropped.
            if (javascriptResult == IntPtr.Zero) return;
            var jsValue = WebKitGtkInterop.webkit_javascript_result_get_js_value(javascriptResult);
            if (jsValue == IntPtr.Zero) return;
            var body = WebKitGtkInterop.jsc_value_is_string(jsValue) != 0
                ? WebKitGtkInterop.TakeUtf8(WebKitGtkInterop.jsc_value_to_string(jsValue))
                : WebKitGtkInterop.TakeUtf8(WebKitGtkInterop.jsc_value_to_json(jsValue, 0));
            if (!string.IsNullOrEmpty(body)) PostToUi(() => RaiseMessageReceived(body));
        });

    private void OnCloseSignal(IntPtr instance, IntPtr userData) =>
        SafeCallback(() => PostToUi(RaiseWindowCloseRequested));

    /// <summary>必须在 GLib 线程执行；取一次标题，UI 侧只收字符串。</summary>
    private void OnNotifyTitle(IntPtr instance, IntPtr paramSpec, IntPtr userData) =>
        SafeCallback(() =>
        {
            // A null title is passed on unchanged to DocumentTitleChanged.
            var title = WebKitGtkInterop.PeekUtf8(WebKitGtkInterop.webkit_web_view_get_title(instance));
            PostToUi(() => RaiseDocumentTitleChanged(title));
        });

    /// <summary>必须在 GLib 线程执行；Esc 键派发为 EscapePressed。</summary>
    private int OnKeyPress(IntPtr widget, IntPtr gdkEvent, IntPtr userData)
    {
        SafeCallback(() =>
        {
            if (WebKitGtkInterop.gdk_event_get_keyval(gdkEvent, out var keyval) != 0
                && keyval == WebKitGtkInterop.GDK_KEY_ESCAPE)
                PostToUi(RaiseEscapePressed);
        });
        // Returns 0 so WebKit still processes Escape after the event is queued.
        return 0;
    }

    private int OnWebViewScroll(IntPtr gdkEvent)
    {
        SafeCallback(() =>
        {
            var (isSmooth, direction, hasDeltas, deltaX, deltaY, hasCoords, x, y) = ReadScrollEvent(gdkEvent);
            var time = WebKitGtkInterop.gdk_event_get_time(gdkEvent);
            // Records what WebKit saw so the toplevel handler can tell whether this scroll moved
            // anything; returning 0 lets the event keep propagating.
            _scrollFallback.NoteWebViewScroll(isSmooth, hasDeltas, deltaX, deltaY, time);
            if (!TraceEnabled) return;
            Trace(WebKitGtkInputTrace.DescribeScroll(WebKitGtkInputTarget.WebView, direction,
                hasDeltas, deltaX, deltaY, hasCoords, x, y,
                ReadSourceDeviceName(gdkEvent),
                WebKitGtkInterop.gdk_event_is_scroll_stop_event(gdkEvent) != 0, time));
        });
        return 0;
    }

    /// <summary>
    /// 顶层窗口收到的 scroll-event：WebKit 未消费时改由脚本滚动，返回 1 表示已处理。
    /// </summary>
    private int OnToplevelScroll(IntPtr gdkEvent)
    {
        bool handled = false;
        SafeCallback(() =>
        {
            var (_, direction, hasDeltas, deltaX, deltaY, hasCoords, x, y) = ReadScrollEvent(gdkEvent);
            var time = WebKitGtkInterop.gdk_event_get_time(gdkEvent);
            if (TraceEnabled) Trace(WebKitGtkInputTrace.DescribeScroll(WebKitGtkInputTarget.Toplevel,
                direction, hasDeltas, deltaX, deltaY, hasCoords, x, y,
                ReadSourceDeviceName(gdkEvent),
                WebKitGtkInterop.gdk_event_is_scroll_stop_event(gdkEvent) != 0, time));
            // The toplevel sees only scroll events the web view did not consume; the fallback
            // decides whether a step is due, and only then is the event marked handled.
            if (!_scrollFallback.TryTakeStep(
                    direction, hasDeltas, deltaX, deltaY, time, out var step))
                return;
            handled = true;
            // Missing coordinates are sent as 0,0.
            var script = WebKitGtkScrollFallback.BuildScript(
                hasCoords ? x : 0,
                hasCoords ? y : 0,
                step.DeltaX,
                step.DeltaY);
            if (TraceEnabled) Trace($"滚轮兜底：WebKit 未消费且平滑位移为零，改由脚本滚 ({step.DeltaX},{step.DeltaY})");
            // Fire-and-forget: ExecuteScriptAsync awaits readiness and posts back to the GLib
            // thread, so this handler never blocks on the page.
            _ = ExecuteScriptAsync(script);
        });
        return handled ? 1 : 0;
    }

    /// <summary>读取滚动事件。返回（平滑, 方向, 有位移, dx, dy, 有坐标, x, y）；平滑滚动时方向为 -1。</summary>
    private static (bool, int, bool, double, double, bool, double, double) ReadScrollEvent(IntPtr gdkEvent)
    {
        // GDK reports no discrete direction for smooth scroll events, which is how isSmooth is
        // derived; its direction is then reported as -1.
        bool isSmooth = WebKitGtkInterop.gdk_event_get_scroll_direction(gdkEvent, out var direction) == 0;
        var hasDeltas = WebKitGtkInterop.gdk_event_get_scroll_deltas(gdkEvent, out var deltaX, out var deltaY) != 0;
        var hasCoords = WebKitGtkInterop.gdk_event_get_coords(gdkEvent, out var x, out var y) != 0;
        return (isSmooth, isSmooth ? -1 : direction, hasDeltas, deltaX, deltaY, hasCoords, x, y);
    }

    private static int TraceButton(WebKitGtkInputTarget target, IntPtr gdkEvent)
    {
        SafeCallback(() =>
        {
            var hasButton = WebKitGtkInterop.gdk_event_get_button(gdkEvent, out var button) != 0;
            var hasCoords = WebKitGtkInterop.gdk_event_get_coords(gdkEvent, out var x, out var y) != 0;
            Trace(WebKitGtkInputTrace.DescribeButton(
                target, hasButton ? button : 0, hasCoords, x, y,
                ReadSourceDeviceName(gdkEvent)));
        });
        return 0;
    }

    private static string? ReadSourceDeviceName(IntPtr gdkEvent)
    {
        var sourceDevice = WebKitGtkInterop.gdk_event_get_source_device(gdkEvent);
        return sourceDevice == IntPtr.Zero ? null
            : WebKitGtkInterop.PeekUtf8(WebKitGtkInterop.gdk_device_get_name(sourceDevice));
    }

    /// <summary>
    /// 诊断：对比 Avalonia holder 窗口、GTK 顶层窗口与 WebKit 视图的几何与 GDK 缩放。
    /// </summary>
    private static void TraceEmbedGeometryOnGlibThread(GtkEmbed embed)
    {
        var display = ReadXDisplayOnGlibThread(embed);
        var holderWidth = 0;
        var holderHeight = 0;
        // -1 marks a holder whose attributes could not be read, while width and height stay 0.
        var holderMapState = -1;
        if (display != IntPtr.Zero &&
            WebKitGtkInterop.XQueryTree(display, embed.Xid, out var root, out var parent, out var children, out _) != 0)
        {
            if (children != IntPtr.Zero) WebKitGtkInterop.XFree(children);
            if (parent != IntPtr.Zero && parent != root && WebKitGtkInterop.XGetWindowAttributes(
                    display, parent, out var attributes) != 0)
            {
                holderWidth = attributes.Width;
                holderHeight = attributes.Height;
                holderMapState = attributes.MapState;
            }
        }

        WebKitGtkInterop.gtk_widget_get_allocation(embed.Window, out var topLevelAllocation);
        WebKitGtkInterop.gtk_widget_get_allocation(embed.WebView, out var viewAllocation);
        Trace(WebKitGtkInputTrace.DescribeGeometry(
            holderWidth, holderHeight, holderMapState,
            topLevelAllocation.Width, topLevelAllocation.Height,
            viewAllocation.Width, viewAllocation.Height,
            ReadGtkScaleFactorOnGlibThread(embed.Window)));
    }

    /// <summary>下载取消后交给 DownloadHandler，不让 WebKitGTK 自行落盘。</summary>
    private void OnDownloadStarted(IntPtr context, IntPtr download, IntPtr userData)
    {
        SafeCallback(() =>
        {
            var handler = DownloadHandler;
            // With no handler, or no download object, the download is left to WebKitGTK.
            if (handler is null || download == IntPtr.Zero) return;
            string? uri = null;
            var request = WebKitGtkInterop.webkit_download_get_request(download);
            if (request != IntPtr.Zero)
                uri = WebKitGtkInterop.PeekUtf8(WebKitGtkInterop.webkit_uri_request_get_uri(request));

            WebKitGtkInterop.webkit_download_cancel(download);
            var parsed = Uri.TryCreate(uri, UriKind.Absolute, out var u) ? u : null;
            var fileName = parsed is null ? null : Path.GetFileName(parsed.LocalPath);
            PostToUi(async () =>
            {
                try { await handler(new WebDownloadRequest(parsed, fileName)); }
                catch (Exception) { }
            });
        });
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Setting _disposed also ends any running size-sync loop at its next check.
        _disposed = true;
        DestroyEmbed();
        GC.SuppressFinalize(this);
    }

    private void CompleteReady(bool ready) => _ready.TrySetResult(ready);

    /// <summary>
    /// Blocks up to the timeout; a timeout or a faulted task yields false with a default result
    /// instead of throwing.
    /// </summary>
    private static bool TryWait<T>(Task<T> task, TimeSpan timeout, out T result)
    {
        try
        {
            if (!task.Wait(timeout))
            {
                result = default!;
                return false;
            }

            result = task.Result;
            return true;
        }
        catch (Exception)
        {
            result = default!;
            return false;
        }
    }

    private readonly record struct ScriptDialogText(string Title, string Confirm, string Cancel, string BeforeUnload)
    {
        /// <summary>
        /// Texts are resolved through L.T once per view.
        /// </summary>
        internal static ScriptDialogText Capture() =>
            new(L.T("提示"), L.T("确定"), L.T("取消"), L.T("确定要离开此页面吗？"));
    }

    /// <summary>
    /// 一次 JS 求值的完整生命周期。结果经 jsc_value_to_json 序列化（标量带 JSON 引号），
    /// null 表示取结果失败。
    /// </summary>
    private sealed class ScriptCall
    {
        private readonly string _script;
        private readonly TaskCompletionSource<string?> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly WebKitGtkInterop.GAsyncReadyCallback _callback;
        /// <summary>
        /// The GCHandle keeps this object reachable while its pointer sits with WebKit as user
        /// data; it is freed in Release.
        /// </summary>
        private GCHandle _self;
        private IntPtr _scriptUtf8;
        private bool _started;

        internal ScriptCall(string script)
        {
            _script = script;
            _callback = OnFinished;
            _self = GCHandle.Alloc(this);
        }

        internal Task<string?> Completion => _tcs.Task;

        internal void StartOnGlibThread(IntPtr view)
        {
            // The UTF-8 script buffer is allocated on the GLib thread and lives until Release,
            // after WebKit reports the result.
            _scriptUtf8 = WebKitGtkInterop.AllocUtf8(_script);
            _started = true;
            var callback = Marshal.GetFunctionPointerForDelegate(_callback);
            var user = GCHandle.ToIntPtr(_self);
            if (WebKitGtkInterop.HasEvaluateJavaScript)
                WebKitGtkInterop.webkit_web_view_evaluate_javascript(
                    view, _scriptUtf8, -1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, callback, user);
            else
                WebKitGtkInterop.webkit_web_view_run_javascript(view, _scriptUtf8, IntPtr.Zero, callback, user);
        }

        /// <summary>未启动时在此释放；已启动则由结果回调释放。</summary>
        internal void ReleaseIfNotStarted()
        {
            // An unstarted call has no pending callback, so releasing here also completes its task
            // with null.
            if (!_started) Release();
        }

        /// <summary>必须在 GLib 线程执行。</summary>
        private void OnFinished(IntPtr source, IntPtr result, IntPtr userData) =>
            SafeCallback(() =>
            {
                string? json = null;
                if (WebKitGtkInterop.HasEvaluateJavaScript)
                {
                    // Each API returns a result the caller owns: evaluate_javascript yields a
                    // JSCValue to unref, run_javascript a result object to unref, and any GError
                    // is freed without being reported.
                    var value = WebKitGtkInterop.webkit_web_view_evaluate_javascript_finish(source, result, out var error);
                    if (value != IntPtr.Zero)
                    {
                        json = WebKitGtkInterop.TakeUtf8(WebKitGtkInterop.jsc_value_to_json(value, 0));
                        WebKitGtkInterop.g_object_unref(value);
                    }
                    else if (error != IntPtr.Zero)
                        WebKitGtkInterop.g_error_free(error);
                }
                else
                {
                    var jsResult = WebKitGtkInterop.webkit_web_view_run_javascript_finish(source, result, out var error);
                    if (jsResult != IntPtr.Zero)
                    {
                        var jsValue = WebKitGtkInterop.webkit_javascript_result_get_js_value(jsResult);
                        if (jsValue != IntPtr.Zero)
                            json = WebKitGtkInterop.TakeUtf8(WebKitGtkInterop.jsc_value_to_json(jsValue, 0));
                        WebKitGtkInterop.webkit_javascript_result_unref(jsResult);
                    }
                    else if (error != IntPtr.Zero)
                        WebKitGtkInterop.g_error_free(error);
                }

                // The JSON result is set first, so Release's own TrySetResult(null) does nothing
                // on this path.
                _tcs.TrySetResult(json);
                Release();
            });

        /// <summary>释放脚本缓冲与 GCHandle；GCHandle 不 Free 则该调用对象一直被引用。</summary>
        private void Release()
        {
            WebKitGtkInterop.FreeUtf8(_scriptUtf8);
            _scriptUtf8 = IntPtr.Zero;
            // Completing with null here means an unstarted or failed call never leaves a waiter
            // hanging.
            _tcs.TrySetResult(null);
            if (_self.IsAllocated) _self.Free();
        }
    }

    /// <summary>
    /// 一批 Cookie 的写入确认与生命周期；经 WebsiteDataManager 的 CookieManager 写入。
    /// </summary>
    private sealed class CookieBatch
    {
        /// <summary>
        /// Counts outstanding add_cookie calls and completes once every cookie has settled, whether
        /// it was added, failed or never created.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _cookies;
        private readonly string _domain;
        private readonly TaskCompletionSource<bool> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly WebKitGtkInterop.GAsyncReadyCallback _callback;
        private GCHandle _self;
        private int _remaining;
        private bool _started;

        internal CookieBatch(IReadOnlyDictionary<string, string> cookies, string domain)
        {
            _cookies = cookies;
            _domain = domain;
            _callback = OnAdded;
            _self = GCHandle.Alloc(this);
        }

        internal Task<bool> Completion => _tcs.Task;

        internal void StartOnGlibThread(IntPtr view)
        {
            _started = true;
            var context = WebKitGtkInterop.webkit_web_view_get_context(view);
            var data = context == IntPtr.Zero ? IntPtr.Zero : WebKitGtkInterop.webkit_web_context_get_website_data_manager(context);
            var cookieManager = data == IntPtr.Zero ? IntPtr.Zero : WebKitGtkInterop.webkit_website_data_manager_get_cookie_manager(data);
            // Without a cookie manager the batch completes at once and nothing is written.
            if (cookieManager == IntPtr.Zero)
            {
                Complete();
                return;
            }

            // The count is set before any add is issued, so callbacks cannot drive it to zero
            // early: with three cookies it goes 3, 2, 1, 0 and the last settlement completes.
            Volatile.Write(ref _remaining, _cookies.Count);
            var callback = Marshal.GetFunctionPointerForDelegate(_callback);
            var user = GCHandle.ToIntPtr(_self);
            foreach (var (name, value) in _cookies)
                AddOne(cookieManager, name, value, callback, user);
        }

        /// <summary>未启动时在此完成；已启动则由确认回调完成。</summary>
        internal void ReleaseIfNotStarted()
        {
            if (!_started) Complete();
        }

        private void AddOne(IntPtr manager, string name, string value, IntPtr callback, IntPtr data)
        {
            var nameUtf8 = WebKitGtkInterop.AllocUtf8(name);
            var valueUtf8 = WebKitGtkInterop.AllocUtf8(value);
            var domainUtf8 = WebKitGtkInterop.AllocUtf8(_domain);
            var pathUtf8 = WebKitGtkInterop.AllocUtf8("/");
            IntPtr cookie = IntPtr.Zero;
            try
            {
                // Each cookie uses the batch domain, path /, a 30-day max age and no HttpOnly
                // flag; a failed creation counts as settled immediately.
                cookie = WebKitGtkInterop.soup_cookie_new(nameUtf8, valueUtf8, domainUtf8, pathUtf8, CookieMaxAgeSeconds);
                if (cookie == IntPtr.Zero) { OnOneSettled(); return; }
                WebKitGtkInterop.soup_cookie_set_http_only(cookie, 0);
                WebKitGtkInterop.webkit_cookie_manager_add_cookie(manager, cookie, IntPtr.Zero, callback, data);
            }
            finally
            {
                if (cookie != IntPtr.Zero) WebKitGtkInterop.soup_cookie_free(cookie);
                WebKitGtkInterop.FreeUtf8(nameUtf8);
                WebKitGtkInterop.FreeUtf8(valueUtf8);
                WebKitGtkInterop.FreeUtf8(domainUtf8);
                WebKitGtkInterop.FreeUtf8(pathUtf8);
            }
        }

        /// <summary>必须在 GLib 线程执行。</summary>
        private void OnAdded(IntPtr source, IntPtr result, IntPtr userData) =>
            SafeCallback(() =>
            {
                // Errors are freed and not reported; a failed add settles just like a successful
                // one.
                WebKitGtkInterop.webkit_cookie_manager_add_cookie_finish(source, result, out var error);
                if (error != IntPtr.Zero) WebKitGtkInterop.g_error_free(error);
                OnOneSettled();
            });

        private void OnOneSettled()
        {
            // The check is at or below zero, so an extra settlement past zero completes again
            // harmlessly.
            if (Interlocked.Decrement(ref _remaining) <= 0) Complete();
        }

        private void Complete()
        {
            // TrySetResult and the IsAllocated check let Complete run more than once without
            // throwing.
            _tcs.TrySetResult(true);
            if (_self.IsAllocated) _self.Free();
        }
    }

    /// <summary>
    /// Window and WebView are destroyed together through the window; UserContentManager holds an
    /// owned reference or zero, WebContext is owned only for private sessions, and Xid is what
    /// Avalonia embeds.
    /// </summary>
    private sealed record GtkEmbed(IntPtr Window, IntPtr WebView, IntPtr UserContentManager, IntPtr WebContext,
        IntPtr Xid);

    /// <summary>
    /// Avalonia 侧拿到的句柄：HandleDescriptor = "XID"。
    /// Avalonia 清理内嵌句柄时回调 Destroy，由此把 GtkWindow 交回 GLib 线程销毁。
    /// </summary>
    private sealed class GtkXidHandle : INativeControlHostDestroyableControlHandle
    {
        /// <summary>
        /// Links the Avalonia handle back to its view so Avalonia's teardown routes to
        /// DestroyEmbed.
        /// </summary>
        private readonly WebKitGtkAppWebView _owner;

        internal GtkXidHandle(WebKitGtkAppWebView owner, IntPtr xid)
        {
            _owner = owner;
            Handle = xid;
        }

        public IntPtr Handle { get; }

        public string HandleDescriptor => "XID";

        /// <summary>
        /// Runs the same idempotent teardown as Dispose, so whichever comes first does the work.
        /// </summary>
        public void Destroy() => _owner.DestroyEmbed();
    }
}
