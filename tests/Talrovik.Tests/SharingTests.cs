/*
 * Drives the share list, the share dialog, the family-share page with its detail view, and the
 * add-picker through their view models, against the in-process stub server. Each test signs in a
 * fresh AppServices whose settings and transfer state live in a per-instance temp directory, seeds
 * files and folders through the stub's admin endpoint, then acts on a view model and checks its
 * state. Tests that need real controls run inside the Avalonia headless session, building a window
 * around the view. Dispatch delegates run inline, so view model updates land before the next
 * assertion.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop;
using Talrovik.Desktop.Features.FamilyShare;
using Talrovik.Desktop.Features.Share;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Contacts;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Tests;

namespace Talrovik.Tests;

/// <summary>The share list and the family-share detail page through their view models over a signed-in AppServices, against the stub server.</summary>
public class SharingTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory, and Dispose
    /// removes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("sharing-tests").FullName;
    /// <summary>
    /// Holds the last signed-in services.
    /// </summary>
    private AppServices? _services;

    /// <summary>
    /// Reading Url starts the shared stub server on first use and blocks until it answers, so later
    /// requests find it running.
    /// </summary>
    public SharingTests() => _ = StubServer.Url;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Settings, session and transfer state are all isolated from the real machine, and dispatch
    /// runs actions immediately. An optional handler lets a test stall chosen requests, as the
    /// add-picker test does.
    /// </summary>
    private async Task<AppServices> SignInAsync(HttpMessageHandler? handler = null)
    {
        _services = new AppServices(new SettingsStore(Path.Combine(_dir, "settings.json")),
            new SessionStore(new InMemorySessionStorage()), new ClientInfo("1.0.0", "TESTDEVICE", "test-host"), handler,
            dispatch: a => a(), transferStateDirectory: Path.Combine(_dir, "transfer"), messenger: new WeakReferenceMessenger());
        await _services.AuthService.PasswordLoginAsync("tester3", "test-pass-3");
        return _services;
    }

    /// <summary>
    /// A null text makes a folder (dir=true); any text makes a file holding it. A parent of 0 puts
    /// the node at the top level, and the stub's JSON reply gives the new node id.
    /// </summary>
    private static async Task<long> PutAsync(string name, string? text = null, long parent = 0)
    {
        var query = $"/_admin/node?user_id=100003&parent={parent}&name={Uri.EscapeDataString(name)}" + (text is null ? "&dir=true" : "&text=" + Uri.EscapeDataString(text));
        using var doc = JsonDocument.Parse(await StubServer.AdminAsync(HttpMethod.Post, query));
        return doc.RootElement.GetProperty("id").GetInt64();
    }

    [Fact]
    public async Task CancellingALinkDropsItFromTheList()
    {
        var services = await SignInAsync();
        var service = new ShareService(services.ApiClient);
        // CreateAsync takes node ids as strings, so the numeric id from PutAsync is converted.
        var created = await service.CreateAsync([(await PutAsync("list-me.txt", "hi")).ToString()]);
        var vm = new ShareListViewModel(services, service, dispatch: a => a());
        // The list must be loaded before an item can be picked from Items.
        await vm.ReloadAsync();

        await vm.CancelOneAsync(vm.Items.Single(s => s.ShareCode == created.ShareCode));

        Assert.Equal("已取消分享，链接立即失效", vm.Toast.Current?.Text);
        Assert.DoesNotContain(vm.Items, s => s.ShareCode == created.ShareCode);
    }

    [Fact]
    public async Task ACustomAccessCodeIsSentOnlyWhenItFillsTheFourLetterOrDigitSlots()
    {
        var services = await SignInAsync();
        var service = new ShareService(services.ApiClient);
        var created = await service.CreateAsync([(await PutAsync("code-me.txt", "hi")).ToString()]);
        var vm = new ShareListViewModel(services, service, dispatch: a => a());
        await vm.ReloadAsync();
        var link = vm.Items.Single(s => s.ShareCode == created.ShareCode);

        // "a!" is refused for its non-alphanumeric character and "x" for being one character long;
        // each refusal shows the same toast.
        foreach (var refused in new[] { "a!", "x" })
        {
            await vm.ApplyCustomCodeOneAsync(refused, link);
            Assert.Equal("请输入4位字母或数字", vm.Toast.Current?.Text);
        }
        // Reloading from the server shows the refused codes never reached it: the receive code is
        // still the one from creation.
        await vm.ReloadAsync();
        Assert.Equal(created.ReceiveCode, vm.Items.Single(s => s.ShareCode == created.ShareCode).ReceiveCode);

        await vm.ApplyCustomCodeOneAsync("k9k9", link);
        // The accepted code shows up in Items without an explicit reload.
        Assert.Equal("k9k9", vm.Items.Single(s => s.ShareCode == created.ShareCode).ReceiveCode);
    }

    [Fact]
    public async Task AnExistingLinksDialogIsDrawnInTheThemeColoursOnceShown()
    {
        var services = await SignInAsync();
        var service = new ShareService(services.ApiClient);
        var created = await service.CreateAsync([(await PutAsync("colour-me.txt", "hi")).ToString()]);
        var vm = new ShareListViewModel(services, service, dispatch: a => a());
        await vm.ReloadAsync();
        await HeadlessUnitTestSession.GetOrStartForAssembly(typeof(SharingTests).Assembly).Dispatch(() =>
        {
            var view = new ShareDialogView { DataContext = vm.CreateShareDialogViewModel(vm.Items.Single(s => s.ShareCode == created.ShareCode)) };
            var brush = new SolidColorBrush(Colors.Navy);
            // The view's text takes its foreground from the window's resource, so the exact brush
            // instance is found on the file-name TextBlock only once the view is shown inside this
            // window.
            var window = new Window { Resources = { ["X115.TextMain"] = brush }, Content = view };
            window.Show();
            Assert.Same(brush, view.GetLogicalDescendants().OfType<TextBlock>().Single(t => t.Text == "colour-me.txt").Foreground);
            window.Close();
            return 0;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task ThePermissionFormStartsFromTheRightsTheMemberHolds()
    {
        var services = await SignInAsync();
        var page = new FamilyShareViewModel(services, new FamilyShareService(services.ApiClient), new FileService(services.ApiClient), new ContactService(services.ApiClient), dispatch: a => a());
        // Three of the privilege flags are combined, so a form that started from defaults would
        // not match.
        var held = SharePrivilege.Preview | SharePrivilege.Download | SharePrivilege.Copy;

        page.OpenPermission(new ShareMember("100004", "100004", "tester4", new Uri(StubServer.Url), ShareMemberRole.Member, held));

        Assert.Equal(held, page.EditingPrivileges);
    }

    [Fact]
    public async Task FamilyShareDetailBrowsesAndMakesAFolder()
    {
        // Gives the account vip status through the admin endpoint before sign-in, as the
        // family-share tests do each time.
        await StubServer.AdminAsync(HttpMethod.Post, "/_admin/vip?user_id=100003&mark=1&name=vip&days=30");
        var services = await SignInAsync();
        // A random six-character suffix keeps the folder name unique, since every test shares one
        // stub server. The tree is folder > inner > note.txt.
        var folder = await PutAsync("family-" + Guid.NewGuid().ToString("N")[..6]);
        var inner = await PutAsync("inner", parent: folder);
        await PutAsync("note.txt", "text", inner);
        var service = new FamilyShareService(services.ApiClient);
        var shareId = await service.SetShareAsync(folder.ToString(), 1);
        var page = new FamilyShareViewModel(services, service, new FileService(services.ApiClient), new ContactService(services.ApiClient), dispatch: a => a());
        await page.ReloadAsync();
        using var vm = page.CreateDetailViewModel(page.FilteredItems.Single(i => i.ShareId == shareId));

        await vm.LoadAsync();
        var sub = Assert.Single(vm.Files);
        // The breadcrumb query runs on a worker thread, and its subfolders of the root must list
        // just "inner".
        Assert.Equal(["inner"], (await Task.Run(() => vm.Breadcrumb.SubfoldersOf(vm.CurrentCid))).Folders.Select(f => f.Name));
        vm.OpenFolder(sub);
        // OpenFolder only moves into the folder, and the listing is fetched by the explicit
        // LoadFilesAsync call.
        await vm.LoadFilesAsync();
        Assert.Equal("note.txt", Assert.Single(vm.Files).Name);

        await vm.CreateSubFolderAsync("made-here");
        // The names are sorted before comparison, so the order the view model uses does not
        // matter.
        Assert.Equal(["made-here", "note.txt"], vm.Files.Select(f => f.Name).Order());
        // Index 0 is the share's root, so navigating there lists "inner" again.
        vm.Navigate(0);
        await vm.LoadFilesAsync();
        Assert.Equal("inner", Assert.Single(vm.Files).Name);
    }

    [Fact]
    public async Task TheOpenShareKeepsItsModelWhileThePageIsAwayUntilThePageDropsIt()
    {
        await StubServer.AdminAsync(HttpMethod.Post, "/_admin/vip?user_id=100003&mark=1&name=vip&days=30");
        var services = await SignInAsync();
        var service = new FamilyShareService(services.ApiClient);
        var shareId = await service.SetShareAsync((await PutAsync("kept-" + Guid.NewGuid().ToString("N")[..6])).ToString(), 1);
        var page = new FamilyShareViewModel(services, service, new FileService(services.ApiClient), new ContactService(services.ApiClient), dispatch: a => a());
        await page.ReloadAsync();
        await HeadlessUnitTestSession.GetOrStartForAssembly(typeof(SharingTests).Assembly).Dispatch(() =>
        {
            var view = new FamilyShareView { DataContext = page };
            // The ViewLocator turns the detail model into a ShareDetailView, and the fixed size
            // gives layout room to build it.
            var window = new Window { DataTemplates = { new ViewLocator() }, Content = view, Width = 1000, Height = 700 };
            window.Show();
            FamilyShareDetailViewModel Open()
            {
                page.OpenedShare = page.FilteredItems.Single(i => i.ShareId == shareId);
                // The layout pass makes the detail view exist, so its DataContext can be read
                // straight away.
                window.UpdateLayout();
                return (FamilyShareDetailViewModel)view.GetVisualDescendants().OfType<ShareDetailView>().Single().DataContext!;
            }
            var detail = Open();

            // Another page and back: the same model shows the share again, still listening.
            window.Content = null;
            window.Content = view;
            Assert.True(detail.IsAlive);
            // 返回 drops it, and so does a sign-out.
            page.OpenedShare = null;
            Assert.False(detail.IsAlive);
            detail = Open();
            // Logging out with the share still open must also stop the reopened model.
            services.Logout();
            Assert.False(detail.IsAlive);
            window.Close();
        }, CancellationToken.None);
    }

    [Fact]
    public async Task AnAddPickerFolderLeftBeforeItsListingCameKeepsTheFolderReturnedTo()
    {
        // The held-requests handler lets the test stall any request whose URL contains a chosen
        // fragment.
        var held = new FilesTests.HeldRequests();
        var services = await SignInAsync(held);
        var parent = await PutAsync("pick-" + Guid.NewGuid().ToString("N")[..6]);
        var slow = await PutAsync("slow", parent: parent);
        await PutAsync("inside-slow", parent: slow);
        await PutAsync("other", parent: parent);
        var vm = new ShareAddPickerViewModel(new FileService(services.ApiClient), foldersOnly: false, singleSelect: false, dispatch: a => a());
        // reset: true starts the picker at the parent, and LoadTask is awaited so Items holds
        // "slow" and "other".
        vm.Load(parent.ToString(), reset: true);
        await vm.LoadTask;

        // Into "slow", whose listing is held, then straight back up by its breadcrumb.
        held.Hold($"cid={slow}&");
        vm.EnterFolder(vm.Items.Single(i => i.Name == "slow"));
        // Keeps the stalled load so it can be awaited once it has been released.
        var late = vm.LoadTask;
        // After entering "slow" the path ends with it, so the second-to-last entry is the parent.
        vm.Goto(vm.Path[^2]);
        await vm.LoadTask;
        held.Free();
        // The late listing for "slow" arrives last. The assertions check that it does not change
        // the folder, items or path that the parent's load set.
        await late;

        Assert.Equal(parent.ToString(), vm.CurrentId);
        Assert.Equal(["other", "slow"], vm.Items.Select(i => i.Name).Order());
        Assert.Equal(parent.ToString(), vm.Path[^1].Id);
    }
}
