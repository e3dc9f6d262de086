/*
 * Signs a client into the stub server, builds a FilesViewModel over a FileService for a freshly
 * made folder under the root, and drives it through folder jobs, tree export, move conflicts, the
 * recycle bin, search, tags, recent operations, remarks, mouse clicks, upload and rename events,
 * and the cover picker. The instance's `_client` and temporary directory are shared by a test and
 * its helper, so a test must call OpenFreshFolderAsync, or build its own client, before it uses
 * `_client!`. Tests that show views run inside `EbookReaderTests.Session.Dispatch`. HeldRequests
 * sits under one test's client so it can decide when responses arrive and count search calls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using Talrovik.Desktop;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Features.RecycleBin;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Recycle;
using Zalbelor.Net.Tests;

namespace Talrovik.Tests;

/// <summary>The file list as the program joins it: FilesViewModel over FileService over a signed-in ApiClient, against the stub server.</summary>
public class FilesTests : IDisposable
{
    /// <summary>
    /// Each instance gets its own temporary directory for the list cache and the settings file;
    /// Dispose deletes it with everything inside.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("files-tests").FullName;
    /// <summary>
    /// Null until a test builds a client, which is why Dispose uses `?.`.
    /// </summary>
    private ApiClient? _client;

    /// <summary>
    /// Reads StubServer.Url and discards it, so whatever that getter does has happened before the
    /// test body runs.
    /// </summary>
    public FilesTests() => _ = StubServer.Url;

    public void Dispose()
    {
        // The client is disposed before the directory it never touches is deleted, so a failed
        // delete still leaves the client released.
        _client?.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Signs in with the fixed test account. CurrentUserId is 100001, the same user the admin URLs
    /// below name. The dispatch delegate runs each action inline, so list updates land before the
    /// awaited call returns.
    /// </summary>
    private async Task<FilesViewModel> OpenFreshFolderAsync(IFileBrowserEvents? events = null)
    {
        _client = StubServer.Client();
        await new AuthService(_client).PasswordLoginAsync("tester", "test-pass-1");
        var files = new FileService(_client);
        var env = new FilesEnvironment
        {
            FileService = files,
            FileListCache = new FileListCache(Path.Combine(_dir, "cache")),
            Settings = new SettingsStore(Path.Combine(_dir, "settings.json")),
            CurrentUserId = () => 100001,
            Events = events,
        };
        var vm = new FilesViewModel(env, dispatch: a => a());
        // The folder is named "vm-" plus the GUID's first eight hex digits, for example
        // "vm-3f2a9c1b", so each test starts in an empty folder of its own on the shared stub.
        var folder = await files.CreateFolderReturningIdAsync("0", "vm-" + Guid.NewGuid().ToString("N")[..8]);
        await vm.OpenDirectoryAsync(folder);
        return vm;
    }

    /// <summary>
    /// Single fails the test both when the name is missing and when it appears twice.
    /// </summary>
    private static FileItem Named(FilesViewModel vm, string name) => vm.Items.Single(i => i.Name == name);

    [Fact]
    public async Task FolderJobsShowInTheList()
    {
        var vm = await OpenFreshFolderAsync();

        // A whitespace-only name is refused, with an error toast (its second field is true).
        Assert.False(await vm.CreateFolderAsync("   "));
        Assert.Equal(new ToastMessage("请输入文件夹名称", true), vm.Toast);
        Assert.True(await vm.CreateFolderAsync("target"));
        Assert.True(await vm.CreateFolderAsync("draft"));
        Assert.True(await vm.RenameAsync(Named(vm, "draft"), "notes"));
        // Sorting first makes the check independent of list order; "draft" no longer exists after
        // the rename.
        Assert.Equal(["notes", "target"], vm.Items.Select(i => i.Name).Order());
        // The last breadcrumb entry must be the open folder.
        Assert.Equal(vm.CurrentDirectoryId, vm.Path[^1].Id);

        await vm.SetStarAsync([Named(vm, "notes")], true);
        Assert.True(Named(vm, "notes").IsStarred);

        // Moving "notes" into "target" takes it out of the open folder's list.
        await vm.MoveAsync([Named(vm, "notes")], Named(vm, "target").Id);
        Assert.Equal("target", Assert.Single(vm.Items).Name);
    }

    [Fact]
    public async Task TreeExportIsSavedIntoTheOpenFolder()
    {
        var vm = await OpenFreshFolderAsync();
        Assert.True(await vm.CreateFolderAsync("photos"));

        // Requesting only records a pending request; the export itself runs on the next call,
        // limited to two levels here.
        vm.RequestDirectoryTreeExport([Named(vm, "photos")]);
        var request = Assert.IsType<FilesViewModel.TreeExportRequest>(vm.PendingTreeExport);
        var result = await vm.ExportDirectoryTreeAsync(request, limited: true, depth: 2);

        Assert.Null(result.Error);
        Assert.Same(result, vm.TreeExportOutcome);
        // The exported file must appear in the open folder, matched by name and pick code.
        Assert.Contains(vm.Items, i => i.Name == result.FileName && i.PickCode == result.File!.PickCode);
    }

    [Fact]
    public async Task MoveConflictIsAskedAndResolved()
    {
        var vm = await OpenFreshFolderAsync();
        await vm.CreateFolderAsync("a");
        await vm.CreateFolderAsync("b");
        var b = Named(vm, "b");
        await vm.OpenDirectoryAsync(b.Id);
        // A second "a" inside b, so moving the outer "a" into b collides folder with folder.
        await vm.CreateFolderAsync("a");
        // b's parent is the fresh test folder.
        await vm.OpenDirectoryAsync(b.ParentId);

        await vm.MoveAsync([Named(vm, "a")], b.Id);
        var prompt = Assert.IsType<MoveConflictPrompt>(vm.MoveConflictPrompt);
        Assert.Equal(MoveConflictKind.FolderFolder, Assert.Single(prompt.Check.Conflicts).Kind);
        // KeepBoth for the one conflicting id keeps both copies, so the moved copy is renamed
        // "a(1)".
        await vm.ResolveMoveConflictsAsync(prompt, new Dictionary<string, MoveConflictAction> { [prompt.Ids[0]] = MoveConflictAction.KeepBoth });

        Assert.Equal("b", Assert.Single(vm.Items).Name);
        await vm.OpenDirectoryAsync(b.Id);
        // Ordinal order puts "a" before "a(1)" because it is a prefix of it.
        Assert.Equal(["a", "a(1)"], vm.Items.Select(i => i.Name).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task DeleteGoesToTheRecycleBinAndRestores()
    {
        var vm = await OpenFreshFolderAsync();
        await vm.CreateFolderAsync("old");
        await vm.CreateFolderAsync("keep");
        var old = Named(vm, "old");

        // The folder leaves the list at once and is expected to show up in the bin.
        Assert.True(await vm.DeleteAsync([old]));
        Assert.Equal("keep", Assert.Single(vm.Items).Name);

        var bin = new RecycleBinViewModel(new RecycleBinService(_client!), dispatch: a => a());
        await bin.ReloadAsync();
        Assert.Contains(bin.Items, r => r.Id == old.Id && r.IsFolder);
        // Restoring takes the entry out of the bin's own list; the files list only sees it again
        // after ReloadAsync.
        await bin.RestoreAsync([old.Id]);
        Assert.DoesNotContain(bin.Items, r => r.Id == old.Id);

        await vm.ReloadAsync();
        Assert.Equal(["keep", "old"], vm.Items.Select(i => i.Name).Order());
    }

    [Fact]
    public async Task SearchListsHitsAndReturnsToTheFolder()
    {
        var vm = await OpenFreshFolderAsync();
        await vm.CreateFolderAsync("report-2024");
        await vm.CreateFolderAsync("photos");
        var folder = vm.CurrentDirectoryId;

        // Only "report-2024" contains "report"; "photos" must be left out of the hits.
        vm.SearchText = "report";
        await vm.PerformSearchAsync();
        Assert.True(vm.IsSearchResult);
        Assert.Equal("report-2024", Assert.Single(vm.Items).Name);

        // Clearing the search has to return to the folder the search started from, with both of
        // its items.
        await vm.ClearSearchAsync();
        Assert.False(vm.IsSearchResult);
        Assert.Equal(folder, vm.CurrentDirectoryId);
        Assert.Equal(2, vm.Items.Count);
    }

    [Fact]
    public async Task TagsPageListsTheFilesOfALabel()
    {
        var vm = await OpenFreshFolderAsync();
        await vm.CreateFolderAsync("tagged");
        await vm.CreateFolderAsync("plain");
        // The label name carries six GUID hex digits so labels made by other runs on the shared
        // stub can't match it.
        var name = "tag-" + Guid.NewGuid().ToString("N")[..6];
        var page = new TagsPageViewModel(new TagsViewModel(new FileService(_client!), a => a()), vm);

        await page.Tags.CreateAsync(name, "#FF0000");
        var label = page.Tags.Labels.Single(l => l.Name == name);
        await vm.AddLabelsAsync([label.Id], [Named(vm, "tagged")]);
        // The filter has to be set before ReloadAsync; the reload then lists only files that carry
        // the label.
        page.TagFiles.ActiveLabelFilter = label;
        await page.TagFiles.ReloadAsync();

        Assert.Equal("tagged", Assert.Single(page.TagFiles.Items).Name);
    }

    [Fact]
    public Task TagsPageShowsCurrentCountsWhenShownAgain() => EbookReaderTests.Session.Dispatch(async () =>
    {
        var vm = await OpenFreshFolderAsync();
        await vm.CreateFolderAsync("tagged");
        var name = "tag-" + Guid.NewGuid().ToString("N")[..6];
        // This TagsViewModel gets no dispatch delegate, unlike the one in the test above.
        var page = new TagsPageViewModel(new TagsViewModel(new FileService(_client!)), vm);
        var view = new TagsPageView { DataContext = page };
        var window = new Window { Content = view };
        window.Show();
        await page.Tags.CreateAsync(name, "");
        // Polls for up to 5 s (50 × 100 ms) until the new label reaches the list.
        for (var i = 0; i < 50 && !page.Tags.Labels.Any(l => l.Name == name); i++) await Task.Delay(100);

        await vm.AddLabelsAsync([page.Tags.Labels.Single(l => l.Name == name).Id], [Named(vm, "tagged")]);
        // Detaching the view and attaching it again makes it shown anew; the counts are then
        // expected to refresh without an explicit reload.
        window.Content = null;
        window.Content = view;
        for (var i = 0; i < 50 && page.Tags.Labels.Single(l => l.Name == name).FileCount == 0; i++) await Task.Delay(100);
        window.Close();

        Assert.Equal(1, page.Tags.Labels.Single(l => l.Name == name).FileCount);
        return 0;
    }, CancellationToken.None);

    [Fact]
    public async Task RecentOperationsShowARenameAndDeleteATickedRecordOnly()
    {
        var vm = await OpenFreshFolderAsync();
        await vm.CreateFolderAsync("before");
        await vm.RenameAsync(Named(vm, "before"), "after");
        var id = Named(vm, "after").Id;

        var ops = new RecentOperationsViewModel(new Zalbelor.Net.RecentOps.RecentOperationsService(_client!), a => a());
        await ops.LoadAsync();

        // Ticks only the rename record (old name "before"). The folder's new_folder record must
        // survive the delete.
        ops.ToggleSelect(ops.Groups.SelectMany(g => g.Items).Single(i => i.FileItem.Id == id && i.OldName == "before").Id);
        await ops.DeleteSelectedAsync();

        Assert.Equal(["new_folder"], ops.Groups.Where(g => g.Items.Any(i => i.FileItem.Id == id)).Select(g => g.BehaviorType));

        // A record the group's page leaves out, listed by 查看全部 and ticked alone.
        for (var i = 0; i < 5; i++) await vm.CreateFolderAsync("more" + i);
        await ops.ReloadAsync();
        var group = ops.Groups.First(g => g.BehaviorType == "new_folder");
        // LoadItemsAsync lists the group's full record set; the first record absent from the
        // group's shown items is the hidden one.
        var hidden = (await ops.LoadItemsAsync(group.Date, group.BehaviorType)).First(r => group.Items.All(i => i.Id != r.Id));
        ops.ToggleSelect(hidden.Id);
        await ops.DeleteSelectedAsync();
        Assert.DoesNotContain(await ops.LoadItemsAsync(group.Date, group.BehaviorType), r => r.Id == hidden.Id);
    }

    [Fact]
    public Task ARemarkSavedAsMarkdownKeepsItsTextAndLinkAcrossSaves() => EbookReaderTests.Session.Dispatch(async () =>
    {
        var vm = await OpenFreshFolderAsync();
        await vm.CreateFolderAsync("noted");
        var item = Named(vm, "noted");
        // The plain editor's path: Markdown is stored as HTML and read back as Markdown.
        string? saved = null;
        // Each editor's save turns its Markdown into HTML, trims it and stores it in `saved`, the
        // same conversion the remark path uses.
        RemarkEditorView Editor(string markdown) => new() { InitialMarkdown = markdown, OnSave = md => saved = RemarkMarkdown.MdToHtml(md).Trim() };
        var editor = Editor("");
        // The "<", the "&" and the query string's "&" exercise escaping in both directions.
        editor.EditorText = "1<2 & [x](https://a.example/?a=1&b=2)";
        editor.Save();
        await vm.SetRemarkAsync(item, saved!);
        var first = await vm.LoadRemarkAsync(item);
        // The stored HTML is read back into Markdown, as an editor reopening the remark would do.
        var markdown = RemarkMarkdown.HtmlToMd(first);
        Assert.StartsWith("1<2 & [x](", markdown);
        Editor(markdown).Save();
        await vm.SetRemarkAsync(item, saved!);

        // A second save of the round-tripped Markdown must store exactly the same HTML as the
        // first.
        Assert.Equal(first, await vm.LoadRemarkAsync(item));
        return 0;
    }, CancellationToken.None);

    [Fact]
    public Task RecentOperationKindButtonsShowTheirOwnKind() => EbookReaderTests.Session.Dispatch(async () =>
    {
        var vm = await OpenFreshFolderAsync();
        await vm.CreateFolderAsync("before");
        await vm.RenameAsync(Named(vm, "before"), "after");
        var ops = new RecentOperationsViewModel(new Zalbelor.Net.RecentOps.RecentOperationsService(_client!), a => a());
        var view = new RecentOperationsView { DataContext = ops };
        // The window carries the Fluent theme so the view's controls get their templates and its
        // buttons can be found in the visual tree.
        var window = new Window { Styles = { new Avalonia.Themes.Fluent.FluentTheme() }, Content = view, Width = 1000, Height = 700 };
        window.Show();
        // Waits until the first load has produced groups and finished.
        for (var i = 0; i < 50 && (ops.Groups.Count == 0 || ops.IsLoading); i++) await Task.Delay(100);

        // Raises Click on the "重命名" button directly instead of simulating the mouse.
        view.GetVisualDescendants().OfType<Button>().First(b => b.Content is "重命名").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // SelectedType stays 0 until a kind button has taken effect.
        for (var i = 0; i < 50 && (ops.SelectedType == 0 || ops.IsLoading); i++) await Task.Delay(100);
        window.Close();

        Assert.Contains(ops.Groups.SelectMany(g => g.Items), i => i.FileItem.Id == Named(vm, "after").Id);
        // After filtering by the rename kind, every shown group must be a rename group.
        Assert.All(ops.Groups, g => Assert.Equal("rename", g.BehaviorType));
        return 0;
    }, CancellationToken.None);

    [Fact]
    public Task ASelectedNameRenamesOnASlowSecondClickAndOnlyOpensOnADoubleClick() => EbookReaderTests.Session.Dispatch(async () =>
    {
        var vm = await OpenFreshFolderAsync();
        using var http = new HttpClient();
        // Adds a one-byte file named data.xyz to the open folder through the stub's admin URL; the
        // reload below picks it up.
        await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={vm.CurrentDirectoryId}&name=data.xyz", new ByteArrayContent([1]));
        await vm.ReloadAsync();
        var view = new FilesView { DataContext = vm };
        var window = new Window { Content = view, Width = 1200, Height = 700 };
        window.Show();
        await Task.Delay(100);
        // A point 5 px inside the name's text block, converted to window coordinates so the
        // headless mouse hits the name.
        var at = view.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "data.xyz").TranslatePoint(new Point(5, 5), window)!.Value;
        var sheet = view.FindControl<Panel>("SheetHost")!;
        void Click() { window.MouseDown(at, MouseButton.Left); window.MouseUp(at, MouseButton.Left); }

        // Selecting first makes every click below land on an already-selected name.
        vm.Select(Named(vm, "data.xyz").Id);
        // Two clicks in quick succession form a double click, which opens the file. That opening
        // gives the unsupported-preview toast and must not show the sheet.
        Click();
        Click();
        // Waits long enough that the next click is not taken as part of the double click.
        await Task.Delay(600);
        Assert.Equal("暂不支持预览该类型文件", vm.Toast?.Text);
        Assert.False(sheet.IsVisible);

        // One further, slow click on the selected name is expected to show the sheet host within 3
        // s.
        Click();
        for (var i = 0; i < 30 && !sheet.IsVisible; i++) await Task.Delay(100);
        window.Close();
        Assert.True(sheet.IsVisible);
        return 0;
    }, CancellationToken.None);

    [Fact]
    public async Task AnUploadSettledInTheOpenFolderReloadsIt()
    {
        var uploads = new Uploads();
        // Inline dispatch and a fresh messenger, so the settled event reaches this view model
        // alone.
        var vm = await OpenFreshFolderAsync(new FileBrowserEventsAdapter(uploads, new CommunityToolkit.Mvvm.Messaging.StrongReferenceMessenger(), a => a()));
        // Made through FileService, so the view model only learns of it through the event.
        await new FileService(_client!).CreateFolderReturningIdAsync(vm.CurrentDirectoryId, "arrived");

        // Raises UploadDirectorySettled with the open folder's id.
        uploads.Settle(vm.CurrentDirectoryId);
        for (int i = 0; i < 50 && vm.Items.Count == 0; i++) await Task.Delay(100);

        Assert.Equal("arrived", Assert.Single(vm.Items).Name);
    }

    [Fact]
    public async Task ARenameSentByAnotherFilesModelReloadsTheOpenFolder()
    {
        var events = new FileBrowserEventsAdapter(new Uploads(), new CommunityToolkit.Mvvm.Messaging.StrongReferenceMessenger(), a => a());
        var vm = await OpenFreshFolderAsync(events);
        var id = await new FileService(_client!).CreateFolderReturningIdAsync(vm.CurrentDirectoryId, "before");
        // Brings "before" into the list first, so the later wait on Items[0] has an item to read.
        await vm.RefreshAfterOperationAsync();
        await new FileService(_client!).RenameAsync(id, "after");

        // A sender other than the view model itself stands for another files model.
        events.NotifyFileRenamed(new object(), vm.CurrentDirectoryId);
        for (int i = 0; i < 50 && vm.Items[0].Name != "after"; i++) await Task.Delay(100);

        Assert.Equal("after", Assert.Single(vm.Items).Name);
    }

    [Fact]
    public async Task CoverPickerKeepsTheLatestFolderAndListsEachSearchHitOnce()
    {
        var held = new HeldRequests();
        // Builds its own client on top of HeldRequests, so this test can hold responses back.
        _client = new ApiClient(new SessionStore(new InMemorySessionStorage()), new ClientInfo("1.0.0", "TESTDEVICE", "test-host"), held);
        await new AuthService(_client).PasswordLoginAsync("tester", "test-pass-1");
        var files = new FileService(_client);
        var root = await files.CreateFolderReturningIdAsync("0", "cp-" + Guid.NewGuid().ToString("N")[..8]);
        var a = await files.CreateFolderReturningIdAsync(root, "a");
        var b = await files.CreateFolderReturningIdAsync(root, "b");
        var word = "kw" + Guid.NewGuid().ToString("N")[..8];
        using var http = new HttpClient();
        // 101 hits, one more than the first page of 100 the checks below expect, so the last hit
        // needs 加载更多.
        for (var i = 0; i < 101; i++)
            await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={a}&name={word}-{i}.jpg", new ByteArrayContent([1]));
        await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={b}&name=b.jpg", new ByteArrayContent([1]));
        // The picker's delay function returns this task, so every search waits here until
        // SetResult.
        var debounce = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var vm = new CoverPickerViewModel(files, x => x(), (_, _) => debounce.Task);

        // Folder a answers after folder b, opened next: b stays shown.
        held.Hold($"cid={a}&");
        vm.Load(a);
        var slow = vm.LoadTask!;
        vm.Load(b);
        await vm.LoadTask!;
        held.Free();
        // The stale answer for a arrives last and must not replace b's entries or path.
        await slow;
        Assert.Equal("b.jpg", Assert.Single(vm.Entries).Name);
        Assert.Equal(b, vm.Path[^1].Id);

        // Three keystrokes within the debounce: one search, one first page.
        var typing = new List<Task>();
        // Prefixes of 3 and 6 characters, then the whole word; each assignment starts a SearchTask
        // on the same debounce.
        foreach (var text in new[] { word[..3], word[..6], word })
        {
            vm.Search = text;
            typing.Add(vm.SearchTask!);
        }
        debounce.SetResult();
        await Task.WhenAll(typing);
        // Only one search request must have reached the handler after the three keystrokes.
        Assert.Equal(1, held.Searches);
        Assert.Equal(100, vm.SearchResults.Count);

        // The sort changed twice and 加载更多 pressed while the reruns are out: one first page, then the last hit.
        held.Hold("search_value");
        vm.Sort = CoverPickerViewModel.SortKey.NameAsc;
        var rerun = vm.SearchTask!;
        vm.Sort = CoverPickerViewModel.SortKey.SizeBig;
        var latest = vm.SearchTask!;
        vm.LoadMoreSearch();
        var more = vm.SearchTask!;
        held.Free();
        await Task.WhenAll(rerun, latest, more);
        // Only the latest sort's first page remains; the load-more issued during the reruns must
        // not have added rows.
        Assert.Equal(100, vm.SearchResults.Count);
        vm.LoadMoreSearch();
        await vm.SearchTask!;
        // Distinct ids equal to the count means no hit was listed twice.
        Assert.Equal(101, vm.SearchResults.Select(f => f.Id).Distinct().Count());
        Assert.Equal(101, vm.SearchResults.Count);
    }

    /// <summary>Sends through to the stub, holding requests whose URL has the marker until freed, and counts searches.</summary>
    internal sealed class HeldRequests() : DelegatingHandler(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        // Null means nothing is held.
        private string? _marker;
        // Continuations run asynchronously, so Free doesn't run the held sends inline on its
        // caller.
        private TaskCompletionSource _release = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // A public field so Interlocked can increment it while several sends run at once.
        public int Searches;

        public void Hold(string marker)
        {
            // A fresh, unset task is made before the marker is set. Otherwise a request matching
            // the new marker could await the previous, already completed task.
            _release = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _marker = marker;
        }

        // Completes the current task, so every held send, and any later send with the marker, goes
        // through. A second Free without a Hold in between throws.
        public void Free() => _release.SetResult();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var url = request.RequestUri!.ToString();
            // Every URL containing "search_value" counts, held or not.
            if (url.Contains("search_value")) Interlocked.Increment(ref Searches);
            if (_marker is { } marker && url.Contains(marker)) await _release.Task;
            return await base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// Stands in for the upload events; only the settled event can be raised, through Settle.
    /// </summary>
    private sealed class Uploads : Talrovik.Desktop.Features.FamilyShare.IUploadCompletionEvents
    {
        /// <summary>
        /// Adding or removing a handler does nothing, so that event never fires.
        /// </summary>
        public event Action<string>? UploadTaskCompleted { add { } remove { } }
        public event Action<string>? UploadDirectorySettled;
        public void Settle(string dirId) => UploadDirectorySettled?.Invoke(dirId);
    }
}
