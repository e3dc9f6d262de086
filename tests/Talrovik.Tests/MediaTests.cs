/*
 * Tests the listen and watch libraries through their view models, views, ListenService and
 * WatchService against the stub server. SignedInAsync signs tester in on a fresh client. PutAsync
 * uploads a file through the admin endpoint and returns its id. CreatePlaylistAsync creates a
 * playlist through the view model and returns its id. Inline runs every posted UI action at once.
 * View-level tests run on the headless Avalonia session and poll the shown text until the expected
 * content appears.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Talrovik.Desktop.Features.Listen;
using Talrovik.Desktop.Features.Watch;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Contacts;
using Zalbelor.Net.Listen;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Watch;
using Zalbelor.Net.Tests;

namespace Talrovik.Tests;

/// <summary>The listen library through its view models and ListenService against the stub server.</summary>
public class MediaTests
{
    private static readonly Action<Action> Inline = a => a();

    private static async Task<ListenService> SignedInAsync()
    {
        _ = StubServer.Url;
        var api = StubServer.Client();
        await new AuthService(api).PasswordLoginAsync("tester", "test-pass-1");
        return new ListenService(api);
    }

    private static async Task<string> PutAsync(string name)
    {
        using var http = new HttpClient();
        // The body is 50,000 zero bytes stored under the given name in the root (parent 0) of user
        // 100001.
        using var put = await http.PostAsync($"{StubServer.Url}/_admin/media/put?user_id=100001&parent=0&name={name}", new ByteArrayContent(new byte[50_000]));
        using var doc = JsonDocument.Parse(await put.Content.ReadAsStringAsync());
        // The numeric file_id from the response is returned as a string for the view models' id
        // lists.
        return doc.RootElement.GetProperty("file_id").GetInt64().ToString();
    }

    private static async Task<int> CreatePlaylistAsync(ListenService service, string title)
    {
        var create = new ListenCreatePlaylistViewModel(service, Inline) { Title = title };
        var id = 0;
        // CreateAsync hands the new id to the callback. id stays 0 if the callback never fires,
        // and the null ErrorMessage check catches a failed create.
        await create.CreateAsync(i => id = i);
        Assert.Null(create.ErrorMessage);
        return id;
    }

    [Fact]
    public async Task PlaylistFromTwoFilesShowsInTheShelf()
    {
        var service = await SignedInAsync();
        string a = await PutAsync("shelf-a.mp3"), b = await PutAsync("shelf-b.mp3");
        var id = await CreatePlaylistAsync(service, "晨跑歌单");
        var detail = new ListenDetailViewModel(service, new ContactService(StubServer.Client()), id, "晨跑歌单", null, true, Inline);
        // Files are added by the ids PutAsync returned, and the detail lists them in that order.
        await detail.AddFilesAsync([a, b]);
        Assert.Null(detail.ActionError);
        Assert.Equal(["shelf-a.mp3", "shelf-b.mp3"], detail.Files.Select(f => f.FileName));

        var shelf = new ListenShelfViewModel(service, Inline);
        await shelf.LoadAsync();
        // The shelf's Collection section should hold the playlist exactly once, counting both
        // files.
        var row = Assert.Single(shelf.Items(ListenSection.Collection), i => i.MultimediaId == id);
        Assert.Equal(2, row.FilesCount);
        Assert.Equal("晨跑歌单", row.DisplayTitle);
    }

    [Fact]
    public async Task EditedRatingReadsBack()
    {
        var service = await SignedInAsync();
        var id = await CreatePlaylistAsync(service, "评分歌单");
        var edit = new ListenEditViewModel(service, await service.DetailAsync(id), Inline) { Description = "简介" };
        await edit.AddTypeAsync("民谣");
        // The Douban rating is entered as the text 8.5 and read back below as the number 8.5.
        edit.SetRating((int)ListenRatingPlatform.Douban, "8.5");
        var saved = false;
        // saved flips only if the save callback runs. ErrorMessage serves as the assertion's
        // failure message.
        await edit.SaveAsync(() => saved = true);
        Assert.True(saved, edit.ErrorMessage);

        var detail = await service.DetailAsync(id);
        var rating = Assert.Single(detail.Ratings);
        Assert.Equal((int)ListenRatingPlatform.Douban, rating.PlatformId);
        Assert.Equal(8.5, rating.Rating);
        Assert.Equal("民谣", Assert.Single(detail.Types).Name);
    }

    [Fact]
    public async Task SearchFindsByNameAndNotByAMissingWord()
    {
        var service = await SignedInAsync();
        await PutAsync("searchable-tune.mp3");
        var found = new ListenSearchViewModel(service, "searchable", Inline);
        // reset true starts the search from its first page.
        await found.LoadAsync(reset: true);
        Assert.Contains(found.Results, i => i.DisplayTitle == "searchable-tune.mp3");

        var missing = new ListenSearchViewModel(service, "nowhere-word", Inline);
        await missing.LoadAsync(reset: true);
        Assert.Empty(missing.Results);
    }

    [Fact]
    public async Task SearchWithEveryHitShownOffersNoLoadMore()
    {
        var service = await SignedInAsync();
        // Two audio and two video files share the prefix, and each shelf's search is expected to
        // show exactly two hits.
        foreach (var name in new[] { "pairhit-a.mp3", "pairhit-b.mp3", "pairhit-a.mp4", "pairhit-b.mp4" }) await PutAsync(name);
        await HeadlessUnitTestSession.GetOrStartForAssembly(typeof(MediaTests).Assembly).Dispatch(async () =>
        {
            // The same search steps run on the listen shelf and then on the watch shelf.
            foreach (var view in new Control[] { new ListenShelfView { DataContext = new ListenShelfViewModel(service) }, new WatchShelfView { DataContext = new WatchShelfViewModel(new WatchService(service.Client)) } })
            {
                var window = new Window { Content = view, Width = 1200, Height = 800 };
                window.Show();
                var search = view.GetLogicalDescendants().OfType<TextBox>().First();
                search.Text = "pairhit";
                // Enter in the first TextBox submits the search.
                search.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
                IEnumerable<string?> Texts() => view.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text);
                // Polls up to five seconds for two titles starting with pairhit.
                for (var i = 0; i < 50 && Texts().Count(t => t?.StartsWith("pairhit") == true) < 2; i++) await Task.Delay(100);
                Assert.Equal(2, Texts().Count(t => t?.StartsWith("pairhit") == true));
                // With every hit on screen, no 加载更多 (load more) text should appear.
                Assert.DoesNotContain("加载更多", Texts());
                window.Close();
            }
            return 0;
        }, CancellationToken.None);
    }

    [Fact]
    public async Task TypePickerAddsATypeThatIsSelectedAndReadsBack()
    {
        var service = await SignedInAsync();
        var picker = new ListenTypePickerViewModel(service, new HashSet<int>(), new InMemoryListenRecentsStore(), Inline);
        await picker.LoadAsync();
        await picker.AddTypeAsync("布鲁斯");
        var added = Assert.Single(picker.Roots, t => t.Name == "布鲁斯");
        picker.Toggle(added.Id);
        Assert.Equal([added.Id], picker.Selected);
        Assert.Contains(await service.TypeListAsync(null), t => t.Id == added.Id);
    }

    [Fact]
    public async Task TypePickersThatCannotLoadSayWhy()
    {
        // This client never signed in, so loading types fails and each picker must put a message
        // in ErrorMessage.
        var anonymous = new ListenService(StubServer.Client());
        var listen = new ListenTypePickerViewModel(anonymous, new HashSet<int>(), new InMemoryListenRecentsStore(), Inline);
        await listen.LoadAsync();
        Assert.NotNull(listen.ErrorMessage);
        // The watch picker starts with no selection, an empty source and a no-op callback.
        var watch = new WatchTypePickerViewModel(new WatchService(anonymous.Client), [], Inline, () => [], _ => { });
        await watch.LoadAsync();
        Assert.NotNull(watch.ErrorMessage);
    }

    [Fact]
    public async Task WatchSearchLoadMoreTwiceAppendsTheNextPageOnce()
    {
        var client = (await SignedInAsync()).Client;
        var dir = await new Zalbelor.Net.Files.FileService(client).CreateFolderReturningIdAsync("0", "ws-" + Guid.NewGuid().ToString("N")[..8]);
        using var http = new HttpClient();
        // Uploads 61 small videos named twice-0 to twice-60 into a fresh folder. The final checks
        // expect all 61, once each.
        for (var i = 0; i < 61; i++)
            (await http.PostAsync($"{StubServer.Url}/_admin/media/put?user_id=100001&parent={dir}&name=twice-{i}.mp4", new ByteArrayContent(new byte[1000]))).Dispose();
        // UI posts queue up and run only when Drain is called, so the test decides when results
        // reach the list.
        var posted = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        void Drain() { while (posted.TryDequeue(out var a)) a(); }
        var search = new WatchSearchViewModel(new WatchService(client), "twice-", posted.Enqueue);
        await search.LoadAsync(reset: true);
        Drain();
        // Two LoadMore calls come back to back. The second must not append the same page again.
        search.LoadMore();
        search.LoadMore();
        await search.LastLoadMoreForTests;
        // The short wait lets any further load finish before the last drain.
        await Task.Delay(300);
        Drain();
        // Matching distinct and total counts of 61 mean no item was appended twice.
        Assert.Equal(61, search.Results.Select(r => r.MultimediaId).Distinct().Count());
        Assert.Equal(61, search.Results.Count);
    }

    [Fact]
    public async Task VideoPickerListsVideoFilesOnly()
    {
        var service = await SignedInAsync();
        await PutAsync("picker-v.mp4");
        await PutAsync("picker-a.mp3");
        // VideoMulti mode lists video files only.
        var picker = new ListenFilePickerViewModel(new Zalbelor.Net.Files.FileService(service.Client), ListenFilePickerViewModel.PickerMode.VideoMulti, Inline);
        picker.Start();
        // PendingWork completes once the load begun by Start is done.
        await picker.PendingWork;
        Assert.Contains(picker.Entries, f => f.Name == "picker-v.mp4");
        Assert.DoesNotContain(picker.Entries, f => f.Name == "picker-a.mp3");
    }

    [Fact]
    public async Task WatchDeleteLandsOnTheShelfWithoutTheEntry()
    {
        var watch = new WatchService((await SignedInAsync()).Client);
        // Creates a watch entry titled gone-watch and marks it collected, so the shelf shows it.
        await watch.SetCollectionAsync(await watch.EditDetailAsync(new WatchDetailEdit { Title = "gone-watch" }), true);
        await HeadlessUnitTestSession.GetOrStartForAssembly(typeof(MediaTests).Assembly).Dispatch(async () =>
        {
            var view = new WatchShelfView { DataContext = new WatchShelfViewModel(watch) };
            var window = new Window { Content = view, Width = 1200, Height = 800 };
            window.Show();
            IEnumerable<string?> Texts() => view.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text);
            // Waits up to five seconds for a TextBlock with the text, then clicks the first Button
            // that contains one.
            async Task Press(string text)
            {
                for (var i = 0; i < 50 && !Texts().Contains(text); i++) await Task.Delay(100);
                view.GetLogicalDescendants().OfType<Button>().First(b => b.GetLogicalDescendants().OfType<TextBlock>().Any(t => t.Text == text)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
            await Press("gone-watch");
            await Press("删除");
            // Waits until 详情不存在 appears, or until the shelf is back with 新建合集 shown and gone-watch
            // gone.
            for (var i = 0; i < 50 && !Texts().Contains("详情不存在") && (Texts().Contains("gone-watch") || !Texts().Contains("新建合集")); i++) await Task.Delay(100);
            // After the delete the shelf shows 新建合集 and no longer lists gone-watch.
            Assert.Contains("新建合集", Texts());
            Assert.DoesNotContain("gone-watch", Texts());
            window.Close();
            return 0;
        }, CancellationToken.None);
    }
}
