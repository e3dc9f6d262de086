/*
 * Covers signing in by password, SMS code and QR confirmation, each on a fresh StubServer.Client,
 * and checks what ends up in client.SessionStore. The SMS code and the QR confirmation come from
 * StubServer's admin endpoints, which take the phone's side of each flow. The last test runs
 * RealM115Codec against CloudServer.Crypto in both directions.
 */
using System.Text;
using System.Text.Json;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Crypto;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Tests;

/// <summary>Sign-in through AuthService / QrLoginService over a real ApiClient against the stub server.</summary>
public class LoginTests
{
    /// <summary>
    /// Reads StubServer.Url only for its side effect; the value is discarded.
    /// </summary>
    public LoginTests() => _ = StubServer.Url;

    private static async Task<string> LastSmsCodeAsync(string mobile)
    {
        using var doc = JsonDocument.Parse(await StubServer.AdminAsync(HttpMethod.Get, "/_admin/sms?mobile=" + mobile));
        // Takes the code from the first element of the admin SMS list for that number.
        return doc.RootElement[0].GetProperty("code").GetString()!;
    }

    [Fact]
    public async Task PasswordLoginSignsInAndTheSessionIsAccepted()
    {
        using var client = StubServer.Client();

        var outcome = await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");

        // A successful login returns LoginOutcome.Success and stores that same Session instance in
        // the client.
        var session = Assert.IsType<LoginOutcome.Success>(outcome).Session;
        Assert.Equal(100001, session.UserId);
        Assert.Same(session, client.SessionStore.Session);
        // Renewal and the user and space calls all run on the session that was just stored.
        await new AuthService(client).RenewalAsync();
        var users = new Zalbelor.Net.Files.UserService(client);
        var user = await users.UserInfoAsync();
        Assert.Equal((100001, false), (user.UserId, user.IsPaidVIP));
        Assert.True((await users.SpaceInfoAsync()).TotalBytes > 0);
    }

    [Fact]
    public async Task WrongPasswordIsAServerErrorAndSavesNoSession()
    {
        using var client = StubServer.Client();

        // A wrong password surfaces as a Server-kind ApiException carrying the server's error
        // code.
        var error = await Assert.ThrowsAsync<ApiException>(() => new AuthService(client).PasswordLoginAsync("tester", "wrong"));

        Assert.Equal(ApiErrorKind.Server, error.Kind);
        Assert.Equal(40101003, error.Code);
        Assert.Null(client.SessionStore.Session);
    }

    [Fact]
    public async Task SmsLoginWithTheCodeSentToThePhone()
    {
        using var client = StubServer.Client();
        var auth = new AuthService(client);

        await auth.SendSmsLoginCodeAsync("13800000001");
        var session = await auth.SmsLoginAsync("13800000001", await LastSmsCodeAsync("13800000001"));

        Assert.Equal(100001, session.UserId);
        Assert.Equal(session, client.SessionStore.Session);
    }

    [Fact]
    public async Task QrLoginAfterThePhoneConfirms()
    {
        using var client = StubServer.Client();
        var qr = new QrLoginService(client);

        var token = await qr.FetchTokenAsync();
        // The poll reports Waiting until the admin confirm for tester2, and Confirmed afterwards.
        Assert.Equal(QrStatus.Waiting, await qr.PollStatusAsync(token));
        await StubServer.AdminAsync(HttpMethod.Post, $"/_admin/qr/confirm?uid={token.Uid}&account=tester2");
        Assert.Equal(QrStatus.Confirmed, await qr.PollStatusAsync(token));

        var outcome = await qr.FinishLoginAsync(token);

        // The session belongs to tester2's user id, not to the account used by the other tests.
        Assert.Equal(100002, Assert.IsType<LoginOutcome.Success>(outcome).Session.UserId);
    }

    [Fact]
    public async Task ExpiredQrCodeReportsExpiredAndCannotFinish()
    {
        using var client = StubServer.Client();
        var qr = new QrLoginService(client);
        var token = await qr.FetchTokenAsync();

        // Moves the server clock forward 301 seconds, which makes the token poll as Expired.
        await StubServer.AdminAsync(HttpMethod.Post, "/_admin/clock/advance?seconds=301");

        Assert.Equal(QrStatus.Expired, await qr.PollStatusAsync(token));
        await Assert.ThrowsAsync<ApiException>(() => qr.FinishLoginAsync(token));
        Assert.Null(client.SessionStore.Session);
    }

    [Fact]
    public void M115RoundTripThroughTheNativeStandIn()
    {
        // Probe has to report the native library as Available before the codec can be built.
        var loader = CryptoNativeLoader.Probe();
        Assert.Equal(NativeCryptoState.Available, loader.State);
        var m115 = new RealM115Codec(loader);
        // key1 is the UTF-8 bytes of an uppercase Guid string.
        var key1 = Encoding.UTF8.GetBytes(Guid.NewGuid().ToString("D").ToUpperInvariant());
        var plain = Encoding.UTF8.GetBytes("""{"pickcode":"abc"}""");

        var encoded = m115.Encode(plain, key1);

        // The stub server reads what the library wrote, and the library reads what the server answers.
        Assert.Equal(plain, CloudServer.Crypto.M115Decode(Encoding.UTF8.GetString(encoded), Encoding.UTF8.GetString(key1)));
        Assert.Equal(plain, m115.Decode(Encoding.UTF8.GetBytes(CloudServer.Crypto.M115Encode(plain, Encoding.UTF8.GetString(key1))), key1));
    }
}
