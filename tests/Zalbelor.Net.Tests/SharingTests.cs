/*
 * Tests for share links, receiving a link on a second account, family share and cloud download,
 * each run against the in-process stub server. Each test signs in real test accounts through
 * AuthService and drives the library's services. It seeds and inspects server state directly
 * through the stub's /_admin endpoints, so results can be checked without going back through the
 * services under test.
 */
using System.Text.Json;
using Zalbelor.Net.Auth;
using Zalbelor.Net.CloudDownload;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Sharing;

namespace Zalbelor.Net.Tests;

/// <summary>Share links, receiving, family share and cloud download through the library's services against the stub server.</summary>
public class SharingTests
{
    /// <summary>
    /// Reading Url starts the stub server on first use, so it is listening before any test method
    /// runs.
    /// </summary>
    public SharingTests() => _ = StubServer.Url;

    /// <summary>
    /// Each call builds a fresh ApiClient, so the owner and receiver in one test keep separate
    /// sessions.
    /// </summary>
    private static async Task<ApiClient> SignInAsync(string account, string password)
    {
        var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync(account, password);
        return client;
    }

    /// <summary>
    /// Creates a node straight on the server for the given user id and returns its id. A null text
    /// creates a folder, and any text creates a file with that content; parent is 0 unless given.
    /// </summary>
    private static async Task<long> PutAsync(long userId, string name, string? text = null, long parent = 0)
    {
        // Name and text are URI-escaped so that spaces or symbols in them cannot break the query
        // string.
        var query = $"/_admin/node?user_id={userId}&parent={parent}&name={Uri.EscapeDataString(name)}" + (text is null ? "&dir=true" : "&text=" + Uri.EscapeDataString(text));
        using var doc = JsonDocument.Parse(await StubServer.AdminAsync(HttpMethod.Post, query));
        return doc.RootElement.GetProperty("id").GetInt64();
    }

    /// <summary>
    /// Returns the names of every node the admin endpoint lists for the user, so a Contains check
    /// passes wherever the file landed.
    /// </summary>
    private static async Task<List<string>> NamesAsync(long userId)
    {
        using var doc = JsonDocument.Parse(await StubServer.AdminAsync(HttpMethod.Get, $"/_admin/node?user_id={userId}"));
        return [.. doc.RootElement.EnumerateArray().Select(n => n.GetProperty("name").GetString()!)];
    }

    [Fact]
    public async Task CreateAShareLinkAndCancelIt()
    {
        using var client = await SignInAsync("tester3", "test-pass-3");
        var service = new ShareService(client);
        var fileId = await PutAsync(100003, "link-me.txt", "hello");

        // The new link shares just the one file, passed as its id in string form.
        var created = await service.CreateAsync([fileId.ToString()]);
        await service.CancelAsync([created.ShareCode]);

        // A cancelled link appears only when showCanceled is true, and it keeps the title of the
        // file it shared.
        var listed = (await service.ListAsync(showCanceled: true)).Items.Single(s => s.ShareCode == created.ShareCode);
        Assert.Equal(4, listed.State);
        Assert.Equal("link-me.txt", listed.Title);
        Assert.DoesNotContain((await service.ListAsync()).Items, s => s.ShareCode == created.ShareCode);
    }

    [Fact]
    public async Task ASecondAccountReceivesALinkOnlyWithTheRightCode()
    {
        using var owner = await SignInAsync("tester3", "test-pass-3");
        var link = await new ShareService(owner).CreateAsync([(await PutAsync(100003, "received.txt", "shared bytes")).ToString()]);
        using var receiver = await SignInAsync("tester4", "test-pass-4");
        var service = new ShareReceiveService(receiver);
        // The text is the share URL followed by a labelled receive code; the test needs Parse to
        // find both, because it reads Value and ReceiveCode with null-forgiving operators.
        var parsed = ShareLinkParser.Parse($"{link.ShareUrl} 访问码：{link.ReceiveCode}")!.Value;

        // A wrong code is reported as not right by JudgeAsync, and ReceiveAsync with that code
        // throws an ApiException with code 4100012.
        Assert.False((await service.JudgeAsync(parsed.ShareCode, "zzzz")).RightReceiveCode);
        var wrong = await Assert.ThrowsAsync<ApiException>(() => service.ReceiveAsync(parsed.ShareCode, "zzzz", [], "0"));
        Assert.Equal(4100012, wrong.Code);

        // With the right code, the snapshot gives the owner and the file list, and its single Fid
        // is what gets received.
        var snap = await service.SnapAsync(parsed.ShareCode, parsed.ReceiveCode!);
        var result = await service.ReceiveAsync(parsed.ShareCode, parsed.ReceiveCode!, [snap.Files.Single().Fid], "0");

        Assert.Equal("tester3", snap.Owner.UserName);
        Assert.Equal(1, result.FileCount);
        Assert.Contains("received.txt", await NamesAsync(100004));
        Assert.Equal(["received.txt"], (await new Zalbelor.Net.Files.FileService(receiver).ListReceiveAsync()).Items.Select(i => i.Name));
    }

    [Fact]
    public async Task FamilyShareCreateAddMemberAndCopyOut()
    {
        // The owner account is given a 30-day vip mark through the admin endpoint before any
        // family-share call is made.
        await StubServer.AdminAsync(HttpMethod.Post, "/_admin/vip?user_id=100003&mark=1&name=vip&days=30");
        using var owner = await SignInAsync("tester3", "test-pass-3");
        // With no text, PutAsync creates a folder; photo.jpg is then put inside it, so the share's
        // listing holds exactly one file.
        var folder = await PutAsync(100003, "family");
        await PutAsync(100003, "photo.jpg", "jpeg bytes", folder);
        var ownerService = new FamilyShareService(owner);

        var shareId = await ownerService.SetShareAsync(folder.ToString(), 1);
        var invite = await ownerService.GenerateInviteAsync(shareId);
        using var member = await SignInAsync("tester4", "test-pass-4");
        var memberService = new FamilyShareService(member);
        await memberService.JoinAsync(invite.InviteCode);
        var file = (await memberService.FileListAsync("0", shareId)).Files.Single();
        await memberService.CopyFilesAsync("0", shareId, [file.Fid]);

        // One account has joined by invite, and the owner's member list then counts 2.
        Assert.Equal(2, (await ownerService.MembersAsync(shareId)).Count);
        Assert.Contains((await memberService.ListAsync("others")).Items, i => i.ShareId == shareId && i.ShareKind == FamilyShareKind.Others);
        Assert.Contains("photo.jpg", await NamesAsync(100004));
    }

    [Fact]
    public async Task TwoOfflineTasksFinishAndABadLinkIsRefused()
    {
        using var client = await SignInAsync("tester4", "test-pass-4");
        var service = new CloudDownloadService(client);
        // The third entry is not a URL, so only two tasks are expected to be accepted; the results
        // come back in input order.
        string[] urls = [$"{StubServer.Url}/_cloud/src/first.bin", $"{StubServer.Url}/_cloud/src/second.bin?size=300", "not a link"];

        var results = await service.AddTasksAsync(urls, "0");

        Assert.Equal([true, true, false], results.Select(r => r.Success));
        var hashes = results.Where(r => r.Success).Select(r => r.InfoHash).ToHashSet();
        // Polls up to 100 times at 100 ms, about 10 seconds, until both accepted tasks show as
        // Finished. The next assert still fails if they never do.
        for (var i = 0; i < 100 && (await service.TaskListAsync(stat: CloudTaskStat.Finished)).Tasks.Count(t => hashes.Contains(t.InfoHash)) < 2; i++)
            await Task.Delay(100);
        Assert.Equal(2, (await service.TaskListAsync(stat: CloudTaskStat.Finished)).Tasks.Count(t => hashes.Contains(t.InfoHash)));
        Assert.Contains("second.bin", await NamesAsync(100004));
    }
}
