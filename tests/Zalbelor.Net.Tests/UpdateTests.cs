using Zalbelor.Net.Update;

namespace Zalbelor.Net.Tests;

/// <summary>The update check through UpdateService against the stub server's app-version endpoint.</summary>
public class UpdateTests
{
    public UpdateTests() => _ = StubServer.Url;

    [Fact]
    public async Task NewerServerVersionIsAnUpdateAndSameVersionIsNone()
    {
        using var client = StubServer.Client();
        var service = new UpdateService(client, new AppVersion("1.2.0"), "linux_x64", "Linux");

        await StubServer.AdminAsync(HttpMethod.Post, "/_admin/update?version=1.3.0&url=http://127.0.0.1/pkg.deb&notes=fixes&type=2");
        var info = await service.CheckForUpdateAsync();

        Assert.NotNull(info);
        Assert.Equal("1.3.0", info.LatestString);
        Assert.Equal(UpdateUrgency.Force, info.Urgency);
        Assert.Equal("fixes", info.Notes);
        Assert.Equal(new Uri("http://127.0.0.1/pkg.deb"), info.DownloadUrl);

        await StubServer.AdminAsync(HttpMethod.Post, "/_admin/update?version=1.2.0");
        Assert.Null(await service.CheckForUpdateAsync());
    }
}
