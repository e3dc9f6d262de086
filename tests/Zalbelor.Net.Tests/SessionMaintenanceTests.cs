/*
 * Tests SessionMaintenance and PushConnection against StubServer. The first test registers a new
 * mobile number, then runs two rounds. Each round starts maintenance, has the server kick the
 * user, rechecks, stops, and signs in again by SMS, showing a kick is reported again after a fresh
 * sign-in. The second test replaces real sockets with FakeSocket and checks that a failed
 * heartbeat send makes the connection open a second socket.
 */
using System.Text.Json;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Push;

namespace Zalbelor.Net.Tests;

public class SessionMaintenanceTests
{
    /// <summary>
    /// Reads StubServer.Url only for its side effect; the value is discarded.
    /// </summary>
    public SessionMaintenanceTests() => _ = StubServer.Url;

    private static async Task<string> LastSmsCodeAsync(string mobile)
    {
        using var doc = JsonDocument.Parse(await StubServer.AdminAsync(HttpMethod.Get, "/_admin/sms?mobile=" + mobile));
        return doc.RootElement[0].GetProperty("code").GetString()!;
    }

    [Fact]
    public async Task AKickIsNoticedAgainAfterSigningInOnceMore()
    {
        using var client = StubServer.Client();
        var auth = new AuthService(client);
        var push = new PushService(client);
        // No cookie header: the push socket stays idle; the kick is checked the way a push asks for it.
        var connection = new PushConnection(push, client.ClientInfo, () => null, () => throw new InvalidOperationException());
        // Maintenance treats the user as signed in whenever the store holds a session.
        using var maintenance = new SessionMaintenance(auth, push, connection, () => client.SessionStore.Session is not null, () => { });
        var kicks = 0;
        maintenance.Kicked += (_, _) => kicks++;
        // A random 136-prefixed number gives each run a mobile that is unlikely to be registered
        // already.
        var mobile = "136" + Random.Shared.Next(10_000_000, 99_999_999);
        await auth.SendRegisterCodeAsync(mobile);
        var session = await auth.RegisterAsync(mobile, await LastSmsCodeAsync(mobile), "secret-77");

        for (var round = 1; round <= 2; round++)
        {
            maintenance.Start();
            await StubServer.AdminAsync(HttpMethod.Post, $"/_admin/kick?user_id={session.UserId}");
            // The recheck asks the server directly, so the kick is counted without any push
            // message.
            await maintenance.RecheckKickedAsync();
            Assert.Equal(round, kicks);
            // Stopping and then signing in again by SMS prepares the next round, where kicks must
            // reach 2.
            await maintenance.StopAsync();
            await auth.SendSmsLoginCodeAsync(mobile);
            await auth.SmsLoginAsync(mobile, await LastSmsCodeAsync(mobile));
        }
    }

    [Fact]
    public async Task AFailedHeartbeatOnAConnectionThatStillReceivesReconnects()
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var sockets = new List<FakeSocket>();
        using var connection = new PushConnection(new PushService(client), client.ClientInfo, client.RequestCookieHeader,
            () => { lock (sockets) { sockets.Add(new FakeSocket(sendFails: sockets.Count == 0)); return sockets[^1]; } },
            (span, ct) => Task.Delay(10, ct), TimeSpan.FromMilliseconds(50));

        connection.Start();
        // Polls up to 100 times at 50 ms, about five seconds, until a second socket has been
        // created.
        for (var i = 0; i < 100 && sockets.Count < 2; i++) await Task.Delay(50);
        await connection.StopAsync();

        Assert.Equal(2, sockets.Count);
    }

    private sealed class FakeSocket(bool sendFails) : IPushSocket
    {
        public Task ConnectAsync(Uri url, IReadOnlyDictionary<string, string> headers, CancellationToken ct) => Task.CompletedTask;
        public Task SendTextAsync(string text, CancellationToken ct) => sendFails ? throw new IOException("broken pipe") : Task.CompletedTask;
        /// <summary>
        /// Receive never returns until cancelled, modelling a connection that stays open but
        /// silent.
        /// </summary>
        public async Task<string?> ReceiveTextAsync(CancellationToken ct) { await Task.Delay(Timeout.Infinite, ct); return null; }
        public Task CloseAsync(CancellationToken ct) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
