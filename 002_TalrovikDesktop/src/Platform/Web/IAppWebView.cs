namespace Talrovik.Desktop.Platform.Web;

/// <summary>An embedded web page: navigation, scripts, cookies and the page's messages to the host.</summary>
public interface IAppWebView
{
    Uri? CurrentUrl { get; }
    WebMessageChannel MessageChannel { get; }
    Func<WebDownloadRequest, Task>? DownloadHandler { get; set; }
    Func<WebNewWindowRequest, Task>? NewWindowHandler { get; set; }

    Task<bool> WaitUntilReadyAsync();
    Task NavigateAsync(Uri url);
    Task NavigateToStringAsync(string html);
    Task NavigateToStringAsync(string html, Uri baseUrl);
    Task<string?> ExecuteScriptAsync(string script);
    Task ReloadAsync();
    Task InjectScriptOnDocumentStartAsync(string script);
    Task InjectCookiesAsync(IReadOnlyDictionary<string, string> cookies);
    Task InjectCookiesAsync(IReadOnlyDictionary<string, string> cookies, string domain);
    Task SetUserAgentAsync(string userAgent);

    event EventHandler<string>? MessageReceived;
    event EventHandler<Uri>? NavigationStarting;
    event EventHandler? NavigationCompleted;
    event EventHandler? WindowCloseRequested;
    event EventHandler<string>? DocumentTitleChanged;
    event EventHandler? EscapePressed;
}

/// <summary>What the platform's web engine can do here.</summary>
public sealed record WebCapabilities(bool Available, bool CookieInjection, bool UserScripts,
    bool DownloadInterception, bool NewWindowAdoption, bool FileChooser)
{
    public static WebCapabilities None { get; } = new(false, false, false, false, false, false);

    /// <summary>Why signed-in pages can't be shown in the app; null when they can.</summary>
    public string? AuthenticatedPageBlockedNotice { get; init; }
}

/// <summary>A page asked for a new window (window.open, target=_blank).</summary>
public sealed class WebNewWindowRequest(Uri? uri)
{
    public Uri? Uri { get; } = uri;
    public double? Width { get; init; }
    public double? Height { get; init; }
    /// <summary>Set by the handler to open the target in the current view instead.</summary>
    public bool KeepInCurrentView { get; set; }
    /// <summary>Set by the handler to adopt the page into a new view it makes.</summary>
    public Func<Task<IAppWebView?>>? AdoptByNewWindowAsync { get; set; }
}

/// <summary>A page started a download; the engine's own download is cancelled.</summary>
public sealed record WebDownloadRequest(Uri? Uri, string? FileName);
