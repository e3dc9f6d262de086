using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Zalbelor.Net.Networking;

/// <summary>
/// The one HTTP pipeline every service goes through: builds the request from an <see cref="Endpoint"/>, sends the
/// session cookies, walks redirects through <see cref="InsecureRedirectUpgrade"/>, merges Set-Cookie back into the
/// <see cref="SessionStore"/>, keeps to <see cref="RequestThrottle"/>, answers a 911 security challenge once through
/// <see cref="SecurityVerificationGate"/>, and maps every failure to an <see cref="ApiException"/>.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private const string GrayCookie = "GIVEMEFIVE=1";
    private const string IntranetHostPrefix = "intranet.";

    private readonly HttpClient _http;
    private readonly RequestThrottle _throttle = new();
    private readonly SecurityVerificationGate _verification = new();

    public ApiClient(SessionStore sessionStore, ClientInfo clientInfo, HttpMessageHandler? handler = null, ApiClientOptions? options = null)
    {
        SessionStore = sessionStore ?? throw new ArgumentNullException(nameof(sessionStore));
        ClientInfo = clientInfo ?? throw new ArgumentNullException(nameof(clientInfo));
        Options = options ?? new ApiClientOptions();
        _http = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
        {
            Timeout = TimeSpan.FromSeconds(60),
        };
    }

    public SessionStore SessionStore { get; }
    public ClientInfo ClientInfo { get; }
    public ApiClientOptions Options { get; }

    /// <summary>Sends and returns the envelope's data; a failed state or missing data throws.</summary>
    public async Task<T> SendAsync<T>(Endpoint endpoint, CancellationToken ct = default)
        => (await EnvelopeAsync<T>(endpoint, ct).ConfigureAwait(false)).Result();

    /// <summary>Sends and parses the envelope without judging its state.</summary>
    public async Task<ApiEnvelope<T>> EnvelopeAsync<T>(Endpoint endpoint, CancellationToken ct = default)
        => ApiEnvelope<T>.Parse(await RawAsync(endpoint, ct).ConfigureAwait(false));

    /// <summary>The body of a 2xx response, undecoded.</summary>
    public async Task<byte[]> RawAsync(Endpoint endpoint, CancellationToken ct = default)
    {
        var (body, response) = await RawResponseAsync(endpoint, ct).ConfigureAwait(false);
        response.Dispose();
        return body;
    }

    /// <summary>The body and the response (for its headers); the caller disposes the response.</summary>
    public async Task<(byte[] Body, HttpResponseMessage Response)> RawResponseAsync(Endpoint endpoint, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        var url = endpoint.MakeUrl();
        var key = RequestThrottle.KeyFor(url);
        var (body, response) = await SendOnceAsync(endpoint, url, key, ct).ConfigureAwait(false);
        if (SecurityVerificationDetector.Challenge(body) is { } challenge && Options.OnSecurityVerificationRequired is { } verify)
        {
            // A passed verification (a token came back) lets the request go once more; a closed window does not.
            var passed = await _verification.VerifyAsync(async () =>
            {
                var page = challenge.ServerVerifyUrl is { } u && Uri.TryCreate(u, UriKind.Absolute, out var parsed) ? parsed : url;
                return await verify(page, ct).ConfigureAwait(false) is not null;
            }).ConfigureAwait(false);
            if (passed)
            {
                response.Dispose();
                (body, response) = await SendOnceAsync(endpoint, url, key, ct).ConfigureAwait(false);
            }
        }
        Options.OnRequestSucceeded?.Invoke(new HttpRequestMessage(new HttpMethod(endpoint.Method), url));
        return (body, response);
    }

    private async Task<(byte[] Body, HttpResponseMessage Response)> SendOnceAsync(Endpoint endpoint, Uri url, string key, CancellationToken ct)
    {
        await _throttle.WaitAsync(key, ct).ConfigureAwait(false);
        HttpResponseMessage response;
        byte[] body;
        try
        {
            response = await InsecureRedirectUpgrade.SendFollowingAsync(_http, HostOverride.Apply(url), target => BuildRequest(endpoint, target), ct).ConfigureAwait(false);
            body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw ApiException.Cancelled();
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            throw ApiException.Network(ex.Message);
        }

        var incoming = SetCookieParser.Parse(response);
        if (incoming.Count > 0 && SessionStore.Session is not null)
        {
            var merged = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (name, value) in incoming) merged[name] = value;
            SessionStore.MergeCookies(merged);
        }

        if (!response.IsSuccessStatusCode)
        {
            var status = (int)response.StatusCode;
            response.Dispose();
            var error = ApiException.Http(status, System.Text.Encoding.UTF8.GetString(body));
            if (error.IsRateLimited) _throttle.NoteRateLimited(key);
            throw error;
        }
        _throttle.NoteSuccess(key);
        return (body, response);
    }

    private HttpRequestMessage BuildRequest(Endpoint endpoint, Uri url)
    {
        var request = new HttpRequestMessage(new HttpMethod(endpoint.Method), url);
        if (endpoint.RawBody is { } raw)
        {
            request.Content = new ByteArrayContent(raw);
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(endpoint.ContentType ?? "application/octet-stream");
        }
        else if (endpoint.Form is { } form)
        {
            request.Content = new ByteArrayContent(FormEncoder.Encode(form));
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(endpoint.ContentType ?? "application/x-www-form-urlencoded");
        }
        else if (endpoint.Method == HttpMethod.Post.Method)
        {
            request.Content = new ByteArrayContent([]);
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/x-www-form-urlencoded");
        }
        request.Headers.TryAddWithoutValidation("User-Agent", ClientInfo.UserAgent);
        request.Headers.TryAddWithoutValidation("Cookie", RequestCookieHeader());
        return request;
    }

    /// <summary>The Cookie header every request carries: the session's cookies, the language, and the gray switch.</summary>
    public string RequestCookieHeader()
    {
        var header = (SessionStore.Session ?? new Session(new Dictionary<string, string>(), 0)).CookieHeader;
        // The session's header always ends with the language cookie; its value follows the app's language.
        header = header[..(header.LastIndexOf('=') + 1)] + Options.Language.RawValue;
        return Options.GrayEnvironment ? header + "; " + GrayCookie : header;
    }

    public void SetLanguage(LanguageCookie language) => Options.Language = language ?? throw new ArgumentNullException(nameof(language));

    /// <summary>With the intranet switch on, an own-domain URL goes to its intranet entry; otherwise it stays.</summary>
    public Uri IntranetRewritten(Uri url)
    {
        if (!Options.IntranetEnvironment || !url.IsAbsoluteUri || !InsecureRedirectUpgrade.IsOwnDomain(url.Host)
            || url.Host.StartsWith(IntranetHostPrefix, StringComparison.OrdinalIgnoreCase)) return url;
        return new UriBuilder(url) { Host = IntranetHostPrefix + url.Host }.Uri;
    }

    /// <summary>The text to show a person for a failure.</summary>
    public static string UserFacingMessage(Exception error) => error switch
    {
        ApiException api => api.LocalizedMessage,
        OperationCanceledException => ApiException.Cancelled().LocalizedMessage,
        HttpRequestException or IOException => ApiException.Network(error.Message).LocalizedMessage,
        _ => error.Message,
    };

    public void Dispose() => _http.Dispose();
}
