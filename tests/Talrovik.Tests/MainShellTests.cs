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
using Zalbelor.Net.Networking;
using Zalbelor.Net.Support;

namespace Talrovik.Tests;

public class MainShellTests
{
    [Fact]
    public void EachSidebarRouteGetsItsPage()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var settings = new SettingsStore(Path.Combine(dir, "settings.json"));
        var services = new AppServices(settings, new SessionStore(SessionStorageFactory.CreateDefault(Path.Combine(dir, "session"))),
            new ClientInfo("1.0.0", "test-device", "test"), messenger: new WeakReferenceMessenger(), transferStateDirectory: Path.Combine(dir, "transfer"));
        services.CreateSettingsViewModel = () => SettingsViewModelFactory.Create(new ThemeManager(settings),
            new LocalizationManager(settings, _ => { }, services.Messenger), new AppLockManager(settings), services, a => a());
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
        foreach (var route in Enum.GetValues<SidebarRoute>())
            Assert.IsType(expected[route], pages(route));
        Assert.True(pages(SidebarRoute.Starred) is FilesViewModel { StarredOnly: true });
        Assert.True(new MainViewModel(services, a => a(), pages) is { SelectedRoute: SidebarRoute.AllFiles, CurrentDetail: FilesWorkspaceViewModel });
    }

    [Fact]
    public void FilesPageDownloadGoesToTheAppDownload()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var services = new AppServices(new SettingsStore(Path.Combine(dir, "settings.json")), new SessionStore(SessionStorageFactory.CreateDefault(Path.Combine(dir, "session"))),
            new ClientInfo("1.0.0", "test-device", "test"), messenger: new WeakReferenceMessenger(), transferStateDirectory: Path.Combine(dir, "transfer"));
        var asked = new List<Zalbelor.Net.Files.FileItem>();
        services.DownloadFile = item => { asked.Add(item); return Task.FromResult(true); };
        var file = new Zalbelor.Net.Files.FileItem { Id = "1", ParentId = "0", Name = "a.docx", IsFolder = false, Size = 5, Ext = "docx", PickCode = "pc1" };

        // The document window and the app menu's Download call the Files page's Environment.Download.
        var vm = (FilesViewModel)MainDetailFactory.Create(services, Path.Combine(dir, "cache"), Path.Combine(dir, "transfer"))(SidebarRoute.Starred);
        vm.Environment.Download?.Invoke(file);
        Assert.Equal([file], asked);
    }
}
