using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform.Web;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

public sealed class RemarkEditorOptions
{
    /// <summary>Initial document HTML; <c>null</c> keeps the loading state until content is set.</summary>
    public string? Content { get; init; }
    public string Title { get; init; } = L.T("编辑备注");
    public string Placeholder { get; init; } = L.T("输入备注内容…");
    public string Quote { get; init; } = "";
    /// <summary>
    /// Returns <c>true</c> to close the surface; <c>false</c> keeps it open
    /// (the caller may have surfaced an error the user still has to read).
    /// </summary>
    public Func<string, bool>? OnSave { get; init; }
    public Action? OnCancel { get; init; }
}

public sealed partial class RemarkEditorWindow : Window
{
    private static RemarkEditorWindow? _shared;
    internal static RemarkEditorWindow? Current => _shared;
    internal RemarkEditorView? FallbackEditor => _fallback;

    private readonly RemarkEditorOptions _options;
    private readonly IAppWebView? _webView;
    private readonly Control? _webHost;
    /// <summary>
    /// Continuations run asynchronously, so TrySetResult inside the NavigationCompleted handler
    /// never resumes StartAsync or PushContentAsync inline on the event's stack.
    /// </summary>
    private readonly TaskCompletionSource _pageReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private string? _content;
    // Last value written into the editor; keeps a re-entered OpenFor from
    // pushing identical HTML over text the user may have edited since.
    private string? _pushedContent;
    private RemarkEditorView? _fallback;
    private bool _closed;

    /// <summary>Design-time only; the factory path is <see cref="Present"/>.</summary>
    public RemarkEditorWindow() : this(new RemarkEditorOptions(), host: null, webView: null) { }

    internal RemarkEditorWindow(RemarkEditorOptions options, Control? host, IAppWebView? webView)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _content = options.Content;
        InitializeComponent();
        Title = options.Title;
        // No minimize / maximize: the layout is sized for one composing session.
        SecondaryWindowChrome.InstallSheet(this, null, Cancel);
        Closed += (_, _) => _closed = true;
        if (webView is null || host is null)
        {
            ShowFallback();
            return;
        }
        _webView = webView;
        _webHost = host;
        // Start hidden: the web surface may still have an old engine-owned background for a moment.
        host.IsVisible = false;
        WebHost.Child = host;
        // Live theme tracking: re-evaluate the engine palette when the window theme flips; no-op until the page has loaded.
        ActualThemeVariantChanged += OnThemeVariantChanged;
        Closed += (_, _) => (webView as IDisposable)?.Dispose();
        _ = StartAsync(webView);
    }

    public static RemarkEditorWindow Present(Window owner, RemarkEditorOptions options)
    {
        // Only one editor exists at a time. The previous window closes first, and its Closed
        // handler clears the slot before the new instance takes it.
        _shared?.Close();
        var (host, webView) = AppWebViewFactory.Create(false);
        var window = new RemarkEditorWindow(options, host, webView);
        _shared = window;
        window.Closed += (_, _) =>
        {
            // Unregister only our own instance — a replacement window may already own the slot.
            if (ReferenceEquals(_shared, window)) _shared = null;
        };
        OwnedWindowPresenter.PresentModal(window, owner);
        return window;
    }

    /// <summary>Replaces the editor body while this instance is open.</summary>
    public void SetContent(string content)
    {
        // Null is treated as an empty document.
        _content = content ?? "";
        if (_fallback is not null)
        {
            // The fallback edits Markdown, so the HTML is converted on the way in.
            _fallback.InitialMarkdown = RemarkMarkdown.HtmlToMd(_content);
            LoadingHost.IsVisible = false;
        }
        else _ = PushContentAsync();
    }

    private async Task StartAsync(IAppWebView webView)
    {
        if (!await webView.WaitUntilReadyAsync().ConfigureAwait(true))
        {
            ShowFallback();
            return;
        }
        // This is injected at document start so it is in place before the page's own scripts run.
        // A null shim injects nothing.
        var shim = RemarkEditorHtml.ShimFor(webView.MessageChannel);
        if (shim is not null) await webView.InjectScriptOnDocumentStartAsync(shim).ConfigureAwait(true);

        webView.MessageReceived += OnWebMessage;
        webView.EscapePressed += (_, _) => Cancel();
        // Modals stay in this one surface: http(s) target=_blank links leave for the OS browser instead.
        // Anything else is refused, so javascript:/file:/data: can never execute
        // in or navigate this partial-trust surface.
        webView.NewWindowHandler = request =>
        {
            // A null or non-http(s) URI opens nothing, and the request is still treated as
            // handled.
            OpenExternal(request.Uri?.ToString());
            return Task.CompletedTask;
        };

        // Handlers wire before navigation, while no content has been pushed yet.
        webView.NavigationCompleted += (_, _) => _pageReady.TrySetResult();
        await webView.NavigateToStringAsync(RemarkEditorHtml.Build(ResolveThemeColors())).ConfigureAwait(true);
        await _pageReady.Task.ConfigureAwait(true);
        // The window may have closed while the page loaded. Scripting a disposed web view must be
        // skipped.
        if (_closed) return;
        await webView.ExecuteScriptAsync(RemarkEditorHtml.ConfigureScript(
            _options.Title, _options.Placeholder, _options.Quote)).ConfigureAwait(true);
        await PushContentAsync().ConfigureAwait(true);
    }

    private async Task PushContentAsync()
    {
        // Null content leaves the loading spinner up. A later SetContent waits here for the page,
        // then reveals the editor.
        if (_webView is null || _content is null) return;
        await _pageReady.Task.ConfigureAwait(true);
        if (_closed) return;
        // Guard against pushing identical content twice.
        if (string.Equals(_pushedContent, _content, StringComparison.Ordinal)) return;
        // This is recorded before the await, so a second caller that arrives meanwhile sees the
        // same value and returns.
        _pushedContent = _content;
        await _webView.ExecuteScriptAsync(RemarkEditorHtml.SetContentScript(_content)).ConfigureAwait(true);
        RevealEditor();
    }

    private void RevealEditor()
    {
        LoadingHost.IsVisible = false;
        if (_webHost is not null) _webHost.IsVisible = true;
    }

    private void OnWebMessage(object? sender, string body)
    {
        if (!TryReadType(body, out var type, out var payload)) return;
        switch (type)
        {
            case "save":
                // A save message without "content" saves an empty note.
                Save(payload.TryGetProperty("content", out var html) ? html.GetString() ?? "" : "");
                break;
            case "cancel":
                Cancel();
                break;
            case "openLink":
                OpenExternal(payload.TryGetProperty("url", out var url) ? url.GetString() : null);
                break;
        }
    }

    internal static bool TryReadType(string? body, out string type, out JsonElement payload)
    {
        type = "";
        payload = default;
        if (string.IsNullOrWhiteSpace(body)) return false;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            if (!doc.RootElement.TryGetProperty("type", out var typeElement)) return false;
            // An empty "type" is rejected like a missing one.
            if (typeElement.GetString() is not { Length: > 0 } name) return false;
            type = name;
            // Clone detaches the payload from the document, which is disposed when the using block
            // ends.
            payload = doc.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal void Save(string html)
    {
        // Without an OnSave callback, saving always closes.
        if (_options.OnSave is null || _options.OnSave(html)) CloseOnce();
    }

    internal void Cancel()
    {
        _options.OnCancel?.Invoke();
        CloseOnce();
    }

    private void CloseOnce()
    {
        // Save, Cancel, Escape and the window's own Closed event can all arrive. Close runs at
        // most once.
        if (_closed) return;
        _closed = true;
        Close();
    }

    // http(s) only — never hand the OS a javascript:, file: or data: URI to execute.
    internal static bool OpenExternal(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && ExternalBrowser.TryOpen(uri);

    internal RemarkEditorView ShowFallback()
    {
        if (_fallback is not null) return _fallback;
        var editor = new RemarkEditorView
        {
            Title = _options.Title,
            Placeholder = _options.Placeholder,
            Quote = _options.Quote,
            InitialMarkdown = _content is null ? null : RemarkMarkdown.HtmlToMd(_content),
            OnSave = markdown => Save(NormalizeEmpty(RemarkMarkdown.MdToHtml(markdown).Trim())),
            OnCancel = Cancel
        };
        _fallback = editor;
        FallbackHost.Child = editor;
        FallbackHost.IsVisible = true;
        // The spinner stays only while no content has been supplied.
        LoadingHost.IsVisible = _content is null;
        return editor;
    }

    // A bare <br> or <div><br></div> counts as an empty document.
    private static string NormalizeEmpty(string html) =>
        html is "<br>" or "<div><br></div>" ? "" : html;

    private void OnThemeVariantChanged(object? sender, EventArgs args)
    {
        // Before load there is nothing to update: the colors current at navigation are already
        // baked into the built page.
        if (_webView is null || !_pageReady.Task.IsCompletedSuccessfully) return;
        _ = _webView.ExecuteScriptAsync(RemarkEditorHtml.ThemeScript(ResolveThemeColors()));
    }

    /// <summary>Concrete colors for the web surface — resolved from app resources, never a page keyword.</summary>
    internal IReadOnlyDictionary<string, string> ResolveThemeColors()
    {
        var variant = ActualThemeVariant;
        var colors = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (cssVar, resourceKey) in RemarkEditorHtml.ThemeVariables)
        {
            // A missing resource is skipped, so that variable keeps the page's own default.
            if (!this.TryFindResource(resourceKey, variant, out var value)) continue;
            // X115 roles are SolidColorBrush; a bare Color is also accepted.
            Color? color = value switch
            {
                ISolidColorBrush brush => brush.Color,
                Color c => c,
                _ => null
            };
            if (color is { } resolved) colors[cssVar] = ToCss(resolved);
        }
        return colors;
    }

    /// <summary>
    /// CSS wants alpha last. Opaque R=0x12 G=0x34 B=0x56 gives "#123456", and with A=0x80 it gives
    /// "#12345680".
    /// </summary>
    private static string ToCss(Color color) =>
        color.A == 255
            ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
            : $"#{color.R:X2}{color.G:X2}{color.B:X2}{color.A:X2}";
}
