/*
 * Runs the real upload and download engines against StubServer and checks what TransferViewModel
 * and related view models show. The round-trip tests write random files, upload them, download
 * them back with SHA-1 integrity checking and compare the bytes. The folder test goes up through
 * FolderUploadCoordinator and comes back down through TransferFolderOrchestrator's folder
 * enumeration. One test runs on EbookReaderTests' session to check that the floating upload ball
 * gets a new window after its old one is closed.
 */
using System.Security.Cryptography;
using Talrovik.Desktop;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Features.Upload;
using Talrovik.Desktop.Localization;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Crypto;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Support;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Upload;
using Zalbelor.Net.Tests;

namespace Talrovik.Tests;

/// <summary>The transfer list over the real engines against the stub server.</summary>
public class TransferTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("transfer-view").FullName;

    public TransferTests() => _ = StubServer.Url;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Checks before each 50 ms wait and fails after 400 checks, about 20 seconds. A condition that
    /// is already true returns at once.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; !condition(); i++)
        {
            Assert.True(i < 400, "timed out");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task UploadThenDownloadShowInTheListAndTheDownloadIsByteIdentical()
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var crypto = CryptoServices.Create();
        var source = Path.Combine(_dir, "list.bin");
        // 1 << 20 is 1,048,576 random bytes.
        File.WriteAllBytes(source, RandomNumberGenerator.GetBytes(1 << 20));
        using var up = new UploadEngine(new UploadService(client, crypto.TokenProvider, crypto.Ec115, crypto.SigProvider) { AppId = 100 }, Path.Combine(_dir, "up"));
        using var down = new DownloadEngine(new DownloadService(client, crypto.M115, crypto.Ec115), Path.Combine(_dir, "down")) { MaxConcurrent = 2, IntegrityCheckEnabled = true };
        // Actions are dispatched inline, so the lists update on whatever thread raises the change,
        // with no UI loop.
        using var vm = new TransferViewModel(new DownloadEngineFacade(down), new UploadEngineFacade(up), action => action());

        up.Enqueue([source], "0", null);
        // The list pattern waits until there is exactly one upload item and it is in Completed.
        await Until(() => vm.UploadItems is [{ Group: TransferGroup.Completed }]);
        var pickCode = up.Tasks[0].PickCode!;
        // Convert.ToHexString gives uppercase hex of the source's SHA-1, which the integrity check
        // compares against the file it writes.
        down.Enqueue(pickCode, "list.bin", 1 << 20, Path.Combine(_dir, "out"), expectedSha1: Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(source))));
        await Until(() => vm.DownloadItems is [{ Group: TransferGroup.Completed }]);

        Assert.Equal(0, vm.ActiveTotal);
        // RevealPath of the finished item points at the downloaded file on disk.
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(vm.DownloadItems[0].RevealPath!));
        vm.ClearCompletedCommand.Execute(null);
        // Awaited through Until because the list may update after Execute returns.
        await Until(() => vm.DownloadItems.Count == 0);
    }

    [Fact]
    public async Task TheUploadBallClosedByTheWindowManagerShowsAgainAsANewWindow()
    {
        // Runs on the shared session's dispatcher so the window is created and closed there.
        await EbookReaderTests.Session.Dispatch(() =>
        {
            var settings = new SettingsStore(Path.Combine(_dir, "settings.json"));
            settings.SetString("floatingUploadBallMode", "always");
            var services = new AppServices(settings, new SessionStore(SessionStorageFactory.CreateDefault(Path.Combine(_dir, "session"))),
                new ClientInfo("1.0.0", "test-device", "test"), messenger: new CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger(),
                transferStateDirectory: Path.Combine(_dir, "transfer"), dispatch: a => a());
            using var ball = new FloatingUploadBallController(services, services.Transfers, () => null, () => { });
            ball.SetAvailable(true);
            var first = ball.CurrentWindow!;
            // The window is closed from outside the controller. Turning availability off and on
            // again must then produce a different window that is visible.
            first.Close();

            ball.SetAvailable(false);
            ball.SetAvailable(true);

            Assert.NotSame(first, ball.CurrentWindow);
            Assert.True(ball.CurrentWindow!.IsVisible);
        }, CancellationToken.None);
    }

    [Fact]
    public async Task AFolderWhoseListingEndsAtOnceFinishesPreparing()
    {
        using var client = StubServer.Client();
        var crypto = CryptoServices.Create();
        using var down = new DownloadEngine(new DownloadService(client, crypto.M115, crypto.Ec115), Path.Combine(_dir, "down"));
        down.EnqueuePreparingFolder("d0", "empty", Path.Combine(_dir, "out"));
        // The second argument returns a completed task at once. The test waits until no folder
        // enumeration is still counted, which shows the preparing folder finishes.
        var orchestrator = new TransferFolderOrchestrator(down, (_, _) => Task.CompletedTask);

        orchestrator.StartFolderEnumeration("d0", "empty", "1", "pc", Path.Combine(_dir, "out", "empty"));

        await Until(() => orchestrator.FolderEnumerationCountForTesting == 0);
    }

    [Fact]
    public async Task FolderWithASubfolderUploadsAndDownloadsBackWhole()
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var crypto = CryptoServices.Create();
        var files = new FileService(client);
        var folderName = "album-" + Guid.NewGuid().ToString("N")[..6];
        var local = Directory.CreateDirectory(Path.Combine(_dir, folderName, "sub")).Parent!.FullName;
        // File sizes grow with the index: 200,000, 400,000 and 600,000 bytes for f1, f2 and
        // sub/f3. The list keeps the relative paths for the comparison at the end.
        var sources = new[] { "f1.bin", "f2.bin", "sub/f3.bin" }.Select((rel, i) =>
        {
            var path = Path.Combine(local, rel);
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(200_000 * (i + 1)));
            return rel;
        }).ToList();
        using var up = new UploadEngine(new UploadService(client, crypto.TokenProvider, crypto.Ec115, crypto.SigProvider) { AppId = 100 }, Path.Combine(_dir, "up"));
        UploadGroupCompletion? uploaded = null;
        up.OnGroupFinished = c => uploaded = c;
        // Returns only the child folders, as name and id, along with the listing's total count.
        async Task<(IReadOnlyList<(string Name, string Cid)>, int)> Children(string cid, int offset, int limit, CancellationToken ct)
        {
            var page = await files.ListAsync(cid, offset, limit, ct: ct);
            return (page.Items.Where(i => i.IsFolder).Select(i => (i.Name, i.Id)).ToList(), page.TotalCount);
        }
        var coordinator = new FolderUploadCoordinator(new FolderUploadEnvironment
        {
            Engine = new UploadEngineGroupSink(up),
            CreateFolder = (parent, name, ct) => files.CreateFolderReturningIdAsync(parent, name, ct),
            ListChildFolders = Children,
            FindChildFolder = async (parent, name, ct) => (await Children(parent, 0, 200, ct)).Item1.FirstOrDefault(f => f.Name == name).Cid,
        });

        Assert.True(await coordinator.UploadAsync(local, "0"));
        // The group's result arrives later through OnGroupFinished, so the test waits for it
        // separately.
        await Until(() => uploaded is not null);
        Assert.True(uploaded!.IsSuccessful);

        // The random suffix makes the name unique, so Single finds exactly the folder just
        // uploaded.
        var folder = (await files.ListAsync("0", limit: 200)).Items.Single(i => i.IsFolder && i.Name == folderName);
        using var down = new DownloadEngine(new DownloadService(client, crypto.M115, crypto.Ec115), Path.Combine(_dir, "down")) { MaxConcurrent = 2, IntegrityCheckEnabled = true };
        DownloadGroupCompletion? downloaded = null;
        down.OnGroupFinished = c => downloaded = c;
        down.EnqueuePreparingFolder("d1", folderName, Path.Combine(_dir, "out"));
        new TransferFolderOrchestrator(client, down).StartFolderEnumeration("d1", folderName, folder.Id, folder.PickCode!, Path.Combine(_dir, "out", folderName));
        await Until(() => downloaded is not null);

        // Each relative path, including sub/f3.bin, must come back byte for byte in the same
        // layout.
        foreach (var rel in sources)
            Assert.Equal(File.ReadAllBytes(Path.Combine(local, rel)), File.ReadAllBytes(Path.Combine(_dir, "out", folderName, rel)));

        using var vm = new TransferViewModel(new DownloadEngineFacade(down), new UploadEngineFacade(up), action => action());
        using var detail = new TransferDetailViewModel(vm, new TransferDetailTarget("d1", TransferKind.Download), new TransferFileRevealer(), action => action());
        // The header puts the folder name and its count of 3 files into the localized format.
        Assert.Equal(L.F("{0} ({1}个文件)", folderName, 3), detail.HeaderTitle);
        // Labels are compared after sorting, so the order of the blocks does not matter.
        Assert.Equal(sources.Order(), detail.Blocks.Select(b => b.Label).Order());
    }
}
