/*
 * Checks UpdateService and VersionAboutService against the stub server. The admin endpoint sets
 * the version the server advertises, and each check result is compared with the client's own
 * version 1.2.0.
 */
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
        // The client reports itself as version 1.2.0, and every server version is compared against
        // it.
        var service = new UpdateService(client, new AppVersion("1.2.0"), "linux_x64", "Linux");

        // The server now advertises 1.3.0 with type=2, which the test expects to come back as
        // UpdateUrgency.Force along with the notes and package URL.
        await StubServer.AdminAsync(HttpMethod.Post, "/_admin/update?version=1.3.0&url=http://127.0.0.1/pkg.deb&notes=fixes&type=2");
        var info = await service.CheckForUpdateAsync();

        Assert.NotNull(info);
        Assert.Equal("1.3.0", info.LatestString);
        Assert.Equal(UpdateUrgency.Force, info.Urgency);
        Assert.Equal("fixes", info.Notes);
        Assert.Equal(new Uri("http://127.0.0.1/pkg.deb"), info.DownloadUrl);

        // Once the server advertises the client's own version, the check returns null.
        await StubServer.AdminAsync(HttpMethod.Post, "/_admin/update?version=1.2.0");
        Assert.Null(await service.CheckForUpdateAsync());
    }

    [Fact]
    public async Task ReleaseNotesLinkComesFromTheVersionAboutEndpoint()
    {
        using var client = StubServer.Client();
        using var http = new HttpClient();

        // The URL must point at the stub's /_about page for 1.2.0, and fetching that page must
        // return text containing the version.
        var url = await new VersionAboutService(client, "1.2.0", "pc_linux_x64").VersionAboutUrlAsync();

        Assert.Equal("/_about/1.2.0", url.AbsolutePath);
        Assert.Contains("1.2.0", await http.GetStringAsync(url));
    }
}
