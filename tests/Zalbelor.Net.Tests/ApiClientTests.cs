/*
 * Tests ApiClient without any network by giving it a Handler that records each outgoing request
 * and answers from a lambda. Client builds each ApiClient over a fresh in-memory SessionStore,
 * seeded with a session when one is given, so cookie state is not shared between tests. The tests
 * cover four areas: envelope decoding, sending session cookies and merging Set-Cookie, mapping
 * HTTP, business and network failures to ApiException, and the single retry that follows
 * Options.OnSecurityVerificationRequired.
 */
using System.Net;
using System.Text;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Tests;

public class ApiClientTests
{
    /// <summary>
    /// Keeps requests in arrival order so tests can check what ApiClient actually sent. The answer
    /// lambda may also throw to simulate a transport failure.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            var response = answer(request);
            // Sets RequestMessage as HttpClientHandler does, so any code reading
            // response.RequestMessage sees the request that produced it.
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// Minimal payload bound to the envelope's data object; only its total field is mapped.
    /// </summary>
    private sealed record Space([property: JsonPropertyName("total")] long Total);

    private static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private static ApiClient Client(Handler handler, Session? session = null)
    {
        var store = new SessionStore(new InMemorySessionStorage());
        if (session is not null) store.Save(session);
        return new ApiClient(store, new ClientInfo("1.0.0", "DEV", "host"), handler);
    }

    /// <summary>
    /// Session with four cookies and user id 7; the first test expects this cookie order at the
    /// start of the Cookie header.
    /// </summary>
    private static readonly Session Signed = new(new Dictionary<string, string> { ["UID"] = "7_a", ["CID"] = "c", ["SEID"] = "s", ["KID"] = "k" }, 7);

    [Fact]
    public async Task SendDecodesEnvelopeSendsSessionCookiesAndMergesSetCookie()
    {
        var handler = new Handler(_ =>
        {
            var r = Json("""{"state":true,"data":{"total":42}}""");
            r.Headers.Add("Set-Cookie", "SEID=fresh; path=/; HttpOnly");
            return r;
        });
        using var client = Client(handler, Signed);
        client.SetLanguage(LanguageCookie.En);

        var space = await client.SendAsync<Space>(Endpoint.Post("https://webapi.example/files/index_info", form: new Dictionary<string, string> { ["b"] = "2", ["a"] = "x y" }));

        Assert.Equal(42, space.Total);
        var sent = handler.Requests.Single();
        var cookie = sent.Headers.GetValues("Cookie").Single();
        // Session cookies come first in stored order, and the language cookie set above comes
        // last.
        Assert.StartsWith("UID=7_a; CID=c; SEID=s; KID=k; ", cookie);
        Assert.EndsWith("_lang=en", cookie);
        // Form fields are sent sorted by key, with the space encoded as %20 rather than +: b=2 and
        // a="x y" become a=x%20y&b=2.
        Assert.Equal("a=x%20y&b=2", await sent.Content!.ReadAsStringAsync());
        Assert.Equal("fresh", client.SessionStore.Session!.Cookies["SEID"]);
    }

    [Fact]
    public async Task FailuresMapToApiExceptions()
    {
        // A 429 status surfaces as an Http-kind error that IsRateLimited recognises.
        using var http = Client(new Handler(_ => Json("busy", HttpStatusCode.TooManyRequests)));
        var rateLimited = await Assert.ThrowsAsync<ApiException>(() => http.RawAsync(Endpoint.Get("https://webapi.example/x")));
        Assert.Equal(ApiErrorKind.Http, rateLimited.Kind);
        Assert.True(rateLimited.IsRateLimited);

        using var business = Client(new Handler(_ => Json("""{"state":false,"errno":990009,"error":"login"}""")));
        // EnvelopeAsync hands back the failed envelope without throwing, while SendAsync turns the
        // same errno into an ApiException that IsSessionExpired recognises.
        var envelope = await business.EnvelopeAsync<Space>(Endpoint.Get("https://webapi.example/x"));
        Assert.False(envelope.State);
        var notLoggedIn = await Assert.ThrowsAsync<ApiException>(() => business.SendAsync<Space>(Endpoint.Get("https://webapi.example/x")));
        Assert.True(notLoggedIn.IsSessionExpired);

        // The handler throws before any response exists, so the HttpRequestException is reported
        // as a Network-kind error.
        using var broken = Client(new Handler(_ => throw new HttpRequestException("refused")));
        var network = await Assert.ThrowsAsync<ApiException>(() => broken.RawAsync(Endpoint.Get("https://webapi.example/x")));
        Assert.Equal(ApiErrorKind.Network, network.Kind);
    }

    [Fact]
    public async Task SecurityChallengeIsVerifiedOnceThenRetried()
    {
        var calls = 0;
        // The first call answers with code 911 and a verification url, and every later call
        // succeeds; calls is reset below to replay this.
        var handler = new Handler(_ => ++calls == 1
            ? Json("""{"state":false,"code":911,"data":{"url":"https://captcha.example/v"}}""")
            : Json("""{"state":true,"data":{"total":1}}"""));
        using var client = Client(handler);
        Uri? shown = null;
        client.Options.OnSecurityVerificationRequired = (url, _) => { shown = url; return Task.FromResult<string?>("token"); };

        var space = await client.SendAsync<Space>(Endpoint.Get("https://webapi.example/x"));

        Assert.Equal(1, space.Total);
        Assert.Equal("https://captcha.example/v", shown!.ToString());
        Assert.Equal(2, handler.Requests.Count);

        // When the callback returns null there is no token to retry with, so code 911 reaches the
        // caller inside the exception.
        client.Options.OnSecurityVerificationRequired = (_, _) => Task.FromResult<string?>(null);
        calls = 0;
        var refused = await Assert.ThrowsAsync<ApiException>(() => client.SendAsync<Space>(Endpoint.Get("https://webapi.example/x")));
        Assert.Equal(911, refused.Code);
    }
}
