using System.Text.Json;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Push;

namespace Zalbelor.Net.Tests;

public class SessionMaintenanceTests
{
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
        using var maintenance = new SessionMaintenance(auth, push, connection, () => client.SessionStore.Session is not null, () => { });
        var kicks = 0;
        maintenance.Kicked += (_, _) => kicks++;
        var mobile = "136" + Random.Shared.Next(10_000_000, 99_999_999);
        await auth.SendRegisterCodeAsync(mobile);
        var session = await auth.RegisterAsync(mobile, await LastSmsCodeAsync(mobile), "secret-77");

        for (var round = 1; round <= 2; round++)
        {
            maintenance.Start();
            await StubServer.AdminAsync(HttpMethod.Post, $"/_admin/kick?user_id={session.UserId}");
            await maintenance.RecheckKickedAsync();
            Assert.Equal(round, kicks);
            await maintenance.StopAsync();
            await auth.SendSmsLoginCodeAsync(mobile);
            await auth.SmsLoginAsync(mobile, await LastSmsCodeAsync(mobile));
        }
    }
}
