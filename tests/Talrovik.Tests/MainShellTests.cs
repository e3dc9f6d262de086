/*
 * Checks the main window's wiring on the headless Avalonia session and against the stub server. It
 * covers MainDetailFactory's route-to-page map, the capacity bar and app menu bar layout, and
 * download routing from the Files page. It also covers the per-account lifetime of the cloud
 * download page, badge polling, and a local torrent taken through CloudDownloadView until only the
 * checked file lands in the cloud. Most tests build AppServices over a fresh temporary directory
 * for settings, session and transfer state. Some pass an inline dispatch so UI posts run at once.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop;
using Talrovik.Desktop.Features.Cloud;
using Talrovik.Desktop.Features.FamilyShare;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Features.Listen;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.Features.RecycleBin;
using Talrovik.Desktop.Features.Settings;
using Talrovik.Desktop.Features.Share;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Features.Upload;
using Talrovik.Desktop.Features.Watch;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Support;
using Zalbelor.Net.Tests;

namespace Talrovik.Tests;

public class MainShellTests
{
    [Fact]
    public Task EachSidebarRouteGetsItsPage() => EbookReaderTests.Session.Dispatch(() =>
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var settings = new SettingsStore(Path.Combine(dir, "settings.json"));
        var services = new AppServices(settings, new SessionStore(SessionStorageFactory.CreateDefault(Path.Combine(dir, "session"))),
            new ClientInfo("1.0.0", "test-device", "test"), messenger: new WeakReferenceMessenger(), transferStateDirectory: Path.Combine(dir, "transfer"));
        // The settings page comes from a factory assigned on services, which wires theme,
        // localization and app-lock managers to the same settings store.
        services.CreateSettingsViewModel = () => SettingsViewModelFactory.Create(new ThemeManager(settings),
            new LocalizationManager(settings, _ => { }, services.Messenger), new AppLockManager(settings), services, a => a());
        // pages maps a SidebarRoute to that route's page view model.
        var pages = MainDetailFactory.Create(services, Path.Combine(dir, "cache"), Path.Combine(dir, "transfer"));

        var expected = new Dictionary<SidebarRoute, Type>
        {
            [SidebarRoute.Listen] = typeof(ListenShelfViewModel), [SidebarRoute.Watch] = typeof(WatchShelfViewModel),
            [SidebarRoute.AllFiles] = typeof(FilesWorkspaceViewModel), [SidebarRoute.Starred] = typeof(FilesViewModel),
            [SidebarRoute.RecentUpload] = typeof(FilesViewModel), [SidebarRoute.RecentReceive] = typeof(FilesViewModel),
            [SidebarRoute.RecentOperation] = typeof(RecentOperationsViewModel), [SidebarRoute.Tags] = typeof(TagsPageViewModel),
            [SidebarRoute.RecycleBin] = typeof(RecycleBinViewModel), [SidebarRoute.Transfer] = typeof(TransferViewModel),
            [SidebarRoute.CloudDownload] = typeof(CloudDownloadViewModel), [SidebarRoute.Share] = typeof(ShareListViewModel),
            [SidebarRoute.FamilyShare] = typeof(FamilyShareViewModel), [SidebarRoute.Settings] = typeof(SettingsViewModel),
            [SidebarRoute.UploadTest] = typeof(UploadTestViewModel),
        };
        // Enumerates every SidebarRoute, so a route missing from expected fails with a
        // KeyNotFoundException from the dictionary indexer.
        foreach (var route in Enum.GetValues<SidebarRoute>())
            Assert.IsType(expected[route], pages(route));
        // Starred, RecentUpload and RecentReceive all get FilesViewModel. Starred is told apart by
        // StarredOnly.
        Assert.True(pages(SidebarRoute.Starred) is FilesViewModel { StarredOnly: true });
        // A new MainViewModel starts on AllFiles with the files workspace as its detail.
        Assert.True(new MainViewModel(services, a => a(), pages) is { SelectedRoute: SidebarRoute.AllFiles, CurrentDetail: FilesWorkspaceViewModel });
    }, CancellationToken.None);

    [Fact]
    public Task TheCapacityBarSpansItsRowAndFillsTheUsedShare() => EbookReaderTests.Session.Dispatch(() =>
    {
        // With Ratio 0.3 on a 200-wide row, the bar should span all 200 and its indicator 0.3 ×
        // 200 = 60.
        var bar = new CapacityBar { Ratio = 0.3 };
        var row = new StackPanel { Width = 200, Children = { bar } };
        // The row sits in no window, so Measure and Arrange run layout by hand.
        row.Measure(new Avalonia.Size(200, 20));
        row.Arrange(new Avalonia.Rect(0, 0, 200, 20));
        Assert.Equal((200d, 60d), (bar.Bounds.Width, bar.Indicator.Bounds.Width));
    }, CancellationToken.None);

    [Fact]
    public Task TheAppMenuBarInstalledOverTheWindowIsDrawn() => EbookReaderTests.Session.Dispatch(() =>
    {
        var bar = new AppMenuBar();
        bar.Attach(new AppMenuViewModel(new WeakReferenceMessenger(), () => true));
        // The window carries FluentTheme styles, and Install puts the bar into the window before
        // it is shown.
        var window = new Window { Styles = { new Avalonia.Themes.Fluent.FluentTheme() }, Content = new Panel(), Width = 800, Height = 600 };
        AppMenuBarInstaller.Install(window, bar);
        window.Show();
        // UpdateLayout forces a layout pass now, so Bounds is filled in before the height check.
        window.UpdateLayout();
        Assert.True(bar.Bounds.Height > 0);
        window.Close();
    }, CancellationToken.None);

    [Fact]
    public void FilesPageDownloadGoesToTheAppDownload()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var services = new AppServices(new SettingsStore(Path.Combine(dir, "settings.json")), new SessionStore(SessionStorageFactory.CreateDefault(Path.Combine(dir, "session"))),
            new ClientInfo("1.0.0", "test-device", "test"), messenger: new WeakReferenceMessenger(), transferStateDirectory: Path.Combine(dir, "transfer"));
        var asked = new List<Zalbelor.Net.Files.FileItem>();
        // DownloadFile is replaced by a recorder that reports success.
        services.DownloadFile = item => { asked.Add(item); return Task.FromResult(true); };
        var file = new Zalbelor.Net.Files.FileItem { Id = "1", ParentId = "0", Name = "a.docx", IsFolder = false, Size = 5, Ext = "docx", PickCode = "pc1" };

        // The document window and the app menu's Download call the Files page's Environment.Download.
        var vm = (FilesViewModel)MainDetailFactory.Create(services, Path.Combine(dir, "cache"), Path.Combine(dir, "transfer"))(SidebarRoute.Starred);
        // Download is nullable, hence ?.Invoke. A null would leave asked empty and fail the check.
        vm.Environment.Download?.Invoke(file);
        Assert.Equal([file], asked);
    }

    [Fact]
    public void EachSignInGetsItsOwnCloudDownloadPageSharedWithItsFilesPages()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // In-memory session storage lets the test sign in and switch accounts just by saving
        // sessions.
        var store = new SessionStore(new InMemorySessionStorage());
        var services = new AppServices(new SettingsStore(Path.Combine(dir, "settings.json")), store,
            new ClientInfo("1.0.0", "test-device", "test"), messenger: new WeakReferenceMessenger(), transferStateDirectory: Path.Combine(dir, "transfer"));
        var pages = MainDetailFactory.Create(services, Path.Combine(dir, "cache"), Path.Combine(dir, "transfer"));
        // Saving a session for 100001 signs that account in before the first page is requested.
        store.Save(new Session(new Dictionary<string, string>(), 100001));
        var first = pages(SidebarRoute.CloudDownload);

        // A sign-out disposes the account's pages, so the same account signing in again gets a page of its own.
        ((IDisposable)first).Dispose();
        var again = pages(SidebarRoute.CloudDownload);
        Assert.NotSame(first, again);

        // An account switch disposes the previous account's pages, so the next account gets a page of its own.
        store.Save(new Session(new Dictionary<string, string>(), 100003));
        var second = pages(SidebarRoute.CloudDownload);
        Assert.NotSame(again, second);
        // The Starred files page of the current account points at this same cloud page instance.
        Assert.Same(second, ((FilesViewModel)pages(SidebarRoute.Starred)).Environment.CloudModel);
    }

    [Fact]
    public async Task BadgePollingGoesOnWhileATaskDownloads()
    {
        _ = StubServer.Url;
        var dir = Directory.CreateTempSubdirectory().FullName;
        var services = new AppServices(new SettingsStore(Path.Combine(dir, "settings.json")), new SessionStore(new InMemorySessionStorage()),
            new ClientInfo("1.0.0", "TESTDEVICE", "test-host"), dispatch: a => a(), transferStateDirectory: Path.Combine(dir, "transfer"));
        await services.AuthService.PasswordLoginAsync("tester3", "test-pass-3");
        var service = new Zalbelor.Net.CloudDownload.CloudDownloadService(services.ApiClient);
        // Adds a cloud task for a unique stub source and pauses it by its info hash, so the
        // account has a task to count.
        await service.PauseAsync((await service.AddTaskAsync($"{StubServer.Url}/_cloud/src/badge-{Guid.NewGuid():N}.bin", "0")).InfoHash);

        // Counts is posted to the UI thread (here never run), so the loop must go by the counts it fetched.
        var waits = 0;
        // dispatch discards every post. delay counts itself and then throws
        // OperationCanceledException, which ends the loop at its first wait.
        var cloud = new CloudDownloadViewModel(services, service, dispatch: _ => { }, delay: (_, _) => { waits++; throw new OperationCanceledException(); });
        cloud.StartBadgePolling();
        await cloud.BadgePollingLoopTask!;
        // One wait shows the loop reached its delay by using the counts it fetched itself.
        Assert.Equal(1, waits);
        Directory.Delete(dir, true);
    }

    [Fact]
    public Task ALocalTorrentShowsItsFilesOnTheCloudPageAndOnlyTheCheckedOneIsDownloaded() =>
        HeadlessUnitTestSession.GetOrStartForAssembly(typeof(MainShellTests).Assembly).Dispatch(async () =>
    {
        _ = StubServer.Url;
        var dir = Directory.CreateTempSubdirectory().FullName;
        var services = new AppServices(new SettingsStore(Path.Combine(dir, "settings.json")), new SessionStore(new InMemorySessionStorage()),
            new ClientInfo("1.0.0", "TESTDEVICE", "test-host"), dispatch: a => a(), transferStateDirectory: Path.Combine(dir, "transfer"));
        await services.AuthService.PasswordLoginAsync("tester", "test-pass-1");
        var cloud = (CloudDownloadViewModel)MainDetailFactory.Create(services, Path.Combine(dir, "cache"), Path.Combine(dir, "transfer"))(SidebarRoute.CloudDownload);
        var name = "bt-" + Guid.NewGuid().ToString("N")[..8];
        var torrent = Path.Combine(dir, name + ".torrent");
        // A minimal bencoded torrent holds an info dictionary with a.mkv of 3 bytes and b.txt of 5
        // bytes. Its name equals the random folder name, with its length written as the bencode
        // prefix.
        File.WriteAllText(torrent, $"d4:infod5:filesld6:lengthi3e4:pathl5:a.mkveed6:lengthi5e4:pathl5:b.txteee4:name{name.Length}:{name}ee");
        var view = new CloudDownloadView { DataContext = cloud };
        var window = new Window { Content = view, Width = 1000, Height = 700 };
        window.Show();

        // Opened as the OS hands a .torrent over: the page reads it, and shows its two files to choose from.
        cloud.StartBtFlow(torrent);
        // File rows are CheckBoxes whose content is a TextBlock, which separates them from the
        // page's other checkboxes.
        CheckBox[] Files() => view.GetVisualDescendants().OfType<CheckBox>().Where(c => c.Content is TextBlock).ToArray();
        // Waits up to ten seconds for both rows, stopping early if the page reports an error.
        for (var i = 0; i < 100 && Files().Length < 2 && cloud.ErrorMessage is null; i++) await Task.Delay(100);
        Assert.Null(cloud.ErrorMessage);
        Assert.Equal(2, Files().Length);
        // Unchecking the first row leaves b.txt as the only checked file, as the final assertion
        // expects.
        Files()[0].IsChecked = false;
        // Clicks the 确定 button by raising its Click event.
        view.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "确定").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var files = new FileService(services.ApiClient);
        IReadOnlyList<string> inFolder = [];
        // Polls up to 100 rounds of 100 ms for a root folder named after the torrent, then lists
        // what it holds.
        for (var i = 0; i < 100 && inFolder.Count == 0; i++)
        {
            await Task.Delay(100);
            if ((await files.ListAsync("0", 0, 1000)).Items.FirstOrDefault(f => f.IsFolder && f.Name == name) is { } folder)
                inFolder = (await files.ListAsync(folder.Id, 0, 1000)).Items.Select(f => f.Name).ToList();
        }
        // Only the checked file reached the cloud folder.
        Assert.Equal(["b.txt"], inFolder);
        window.Close();
        Directory.Delete(dir, true);
        return 0;
    }, CancellationToken.None);
}
