/*
 * Drives the file, recycle bin, extract, recent-operations and batch-rename services end to end
 * over an ApiClient signed in as the password test account against StubServer. Each test creates
 * its own randomly named folder under the root through FolderAsync. Files are seeded by posting
 * directly to the server's _admin/files endpoint for user 100001, without going through the
 * library. PutAsync returns the new file's id and pick code. Most tests then act through a service
 * and read the result back by listing the folder.
 */
using System.Text.Json;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Recycle;

namespace Zalbelor.Net.Tests;

/// <summary>File operations through FileService / RecycleBinService over a signed-in ApiClient against the stub server.</summary>
public class FilesTests
{
    /// <summary>
    /// Reads StubServer.Url only for its side effect; the value is discarded.
    /// </summary>
    public FilesTests() => _ = StubServer.Url;

    /// <summary>
    /// Signs in a new client on every call, so each test has its own session.
    /// </summary>
    private static async Task<ApiClient> SignedInAsync()
    {
        var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        return client;
    }

    private static async Task<string> PutFileAsync(string pid, string name, string text = "hello") =>
        (await PutAsync(pid, name, new StringContent(text))).Id;

    private static async Task<(string Id, string PickCode)> PutAsync(string pid, string name, HttpContent content)
    {
        using var http = new HttpClient();
        // user_id 100001 is the account SignedInAsync signs in, so seeded files appear in that
        // client's listings.
        var response = await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={pid}&name={Uri.EscapeDataString(name)}", content);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return (doc.RootElement.GetProperty("id").GetString()!, doc.RootElement.GetProperty("pick_code").GetString()!);
    }

    private static async Task<(FileService Files, string Dir)> FolderAsync(ApiClient client)
    {
        var files = new FileService(client);
        // The folder name takes eight hex characters from a new Guid, so folders from repeated
        // runs on the same server are very unlikely to share a name.
        return (files, await files.CreateFolderReturningIdAsync("0", "t-" + Guid.NewGuid().ToString("N")[..8]));
    }

    [Fact]
    public async Task ListPagesAndSortsAFolder()
    {
        using var client = await SignedInAsync();
        var (files, dir) = await FolderAsync(client);
        await files.CreateFolderReturningIdAsync(dir, "sub");
        foreach (var name in new[] { "b10.txt", "b2.txt" }) await PutFileAsync(dir, name);

        // First page with limit 2 and sorted by name. The folder sub is listed ahead of the files,
        // and b10.txt precedes b2.txt, so names are compared character by character rather than as
        // numbers.
        var page = await files.ListAsync(dir, offset: 0, limit: 2, sort: new FileSort(FileSort.Field.Name, true));

        // TotalCount counts all three children, while Items holds only the current page.
        Assert.Equal(3, page.TotalCount);
        Assert.Equal(["sub", "b10.txt"], page.Items.Select(i => i.Name));
        Assert.True(page.Items[0].IsFolder);
        // The last breadcrumb in Path is the folder being listed.
        Assert.Equal(dir, page.Path[^1].Id);
        var rest = await files.ListAsync(dir, offset: 2, limit: 2, sort: new FileSort(FileSort.Field.Name, true));
        Assert.Equal("b2.txt", Assert.Single(rest.Items).Name);
    }

    [Fact]
    public async Task RenameAndMoveWithAConflictKeptBoth()
    {
        using var client = await SignedInAsync();
        var (files, dir) = await FolderAsync(client);
        var a = await files.CreateFolderReturningIdAsync(dir, "a");
        var b = await files.CreateFolderReturningIdAsync(dir, "b");
        var moving = await PutFileAsync(a, "old.txt");
        await PutFileAsync(b, "x.txt");
        // The rename gives the moving file the same name as the file already in b, which is what
        // causes the conflict.
        await files.RenameAsync(moving, "x.txt");

        // With checkConflict set, a conflicting move only reports the conflict; the file is still
        // in a afterwards, as the next assertion checks.
        var check = await files.MoveAsync([moving], b, checkConflict: true);
        Assert.True(check.HasConflict);
        Assert.Equal(MoveConflictKind.FileFile, Assert.Single(check.Conflicts).Kind);
        Assert.Equal(moving, Assert.Single((await files.ListAsync(a)).Items).Id);

        // KeepBoth, keyed by the file id, lets the move go ahead, and the incoming copy is renamed
        // with a (1) suffix.
        await files.MoveAsync([moving], b, true, new Dictionary<string, MoveConflictAction> { [moving] = MoveConflictAction.KeepBoth });

        Assert.Empty((await files.ListAsync(a)).Items);
        // Ordinal ordering makes the check independent of listing order.
        Assert.Equal(["x(1).txt", "x.txt"], (await files.ListAsync(b)).Items.Select(i => i.Name).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task DeletedFilesGoToTheRecycleBinAndComeBack()
    {
        using var client = await SignedInAsync();
        var (files, dir) = await FolderAsync(client);
        var hidden = await PutFileAsync(dir, "secret.txt");
        var plain = await PutFileAsync(dir, "plain.txt");
        // Hiding one file makes the plain delete below fail with a warning.
        await files.SetHiddenAsync([hidden], true);

        // IsHiddenFileDeleteWarning recognises this error, so a caller can detect it and retry
        // with ignoreWarning, as the next line does.
        var warning = await Assert.ThrowsAsync<ApiException>(() => files.DeleteAsync([hidden, plain], dir));
        Assert.True(FileService.IsHiddenFileDeleteWarning(warning));
        await files.DeleteAsync([hidden, plain], dir, ignoreWarning: true);
        Assert.Empty((await files.ListAsync(dir)).Items);

        var bin = new RecycleBinService(client);
        // Filtering by ParentId keeps only this test's rows, because every test of the account
        // shares the same bin.
        var rows = (await bin.ListAsync()).Items.Where(i => i.ParentId == dir).ToList();
        Assert.Equal(2, rows.Count);
        // Reverting only the plain file puts it back in its folder and takes it out of the bin.
        await bin.RevertAsync([plain]);

        Assert.Equal("plain.txt", Assert.Single((await files.ListAsync(dir)).Items).Name);
        Assert.DoesNotContain((await bin.ListAsync()).Items, i => i.Id == plain);
    }

    [Fact]
    public async Task SearchFindsStarredFilesAndTheirStarTimes()
    {
        using var client = await SignedInAsync();
        var (files, dir) = await FolderAsync(client);
        var sub = await files.CreateFolderReturningIdAsync(dir, "deep");
        var hit = await PutFileAsync(sub, "Report-2024.pdf");
        await PutFileAsync(dir, "report-draft.txt");
        await PutFileAsync(dir, "other.txt");
        await files.SetStarAsync([hit], true);

        // The search is scoped to dir including subfolders and ignores case. Report-2024.pdf under
        // deep and report-draft.txt both match, and other.txt does not, giving 2.
        var results = await files.SearchAllAsync("report", dir, FileTypeFilter.All, null);
        Assert.Equal(2, results.TotalCount);
        // The last argument narrows the search by extension, leaving only the pdf, which carries
        // the star set above.
        var starred = await files.SearchAllAsync("report", dir, FileTypeFilter.All, "pdf");
        Assert.True(Assert.Single(starred.Items).IsStarred);

        Assert.True((await files.StarTimesAsync([hit])).ContainsKey(hit));
        Assert.Equal(hit, Assert.Single((await files.ListAsync(sub, starredOnly: true)).Items).Id);
    }

    [Fact]
    public async Task LabelsAreCreatedAssignedAndListed()
    {
        using var client = await SignedInAsync();
        var (files, dir) = await FolderAsync(client);
        var file = await PutFileAsync(dir, "tagged.txt");
        // The label name includes the folder id, so each run creates a distinct label.
        var label = await files.CreateLabelAsync("L-" + dir);

        await files.SetFileLabelsAsync([file], [label], FileLabelAction.Add);

        Assert.Equal(file, Assert.Single((await files.ListByLabelAsync(label)).Items).Id);
        Assert.Contains(await files.LabelListAsync(force: true), l => l.Id == label && l.FileCount == 1);
        await files.DeleteLabelsAsync([label]);
        // Deleting the label also removes it from the file that carried it.
        Assert.Empty((await files.ListAsync(dir)).Items[0].Labels);
    }

    [Fact]
    public async Task AnArchiveIsBrowsedAndExtractedInTheCloud()
    {
        using var client = await SignedInAsync();
        var (files, dir) = await FolderAsync(client);
        var zipBytes = new MemoryStream();
        // leaveOpen true keeps zipBytes usable after the archive is disposed; disposal writes out
        // the archive before ToArray reads it.
        using (var zip = new System.IO.Compression.ZipArchive(zipBytes, System.IO.Compression.ZipArchiveMode.Create, true))
            foreach (var name in new[] { "a.txt", "docs/b.txt", "docs/c.txt" })
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(name);
        var (_, pickCode) = await PutAsync(dir, "pack.zip", new ByteArrayContent(zipBytes.ToArray()));
        var extract = new Zalbelor.Net.Extract.ExtractService(client);

        Assert.Equal(Zalbelor.Net.Extract.UnzipStatus.Success, await extract.PushExtractAsync(pickCode, null));
        // Page size 1 at the archive root returns only docs, and HasMore reports that the root
        // holds more entries.
        var root = await extract.ExtractInfoAsync(pickCode, 1, "", null, null);
        Assert.True(root.HasMore);
        Assert.Equal(("docs", true), (root.List[0].FileName, root.List[0].IsFolder));
        // Listing the docs path returns its two files by their bare names.
        var inDocs = await extract.ExtractInfoAsync(pickCode, 100, "", "docs", null);
        Assert.Equal(["b.txt", "c.txt"], inDocs.List.Select(e => e.FileName));

        // Copies c.txt from inside docs into dir. The returned id is checked once, and
        // AddStatusAsync must already report 100 for it.
        var id = await extract.AddToCloudAsync(pickCode, ["c.txt"], [], dir, "docs");
        Assert.Equal(100, await extract.AddStatusAsync(id));
        // A size of "docs/c.txt".Length, 10 bytes, shows the file came from that archive entry.
        Assert.Contains((await files.ListAsync(dir)).Items, i => i.Name == "c.txt" && i.Size == "docs/c.txt".Length);
    }

    [Fact]
    public async Task RecentOperationsAreGroupedDeletedAndCleared()
    {
        using var client = await SignedInAsync();
        var (files, dir) = await FolderAsync(client);
        var ops = new Zalbelor.Net.RecentOps.RecentOperationsService(client);
        // Clearing first removes records that earlier tests left for the same account.
        await ops.ClearAsync();
        var a = await PutFileAsync(dir, "a.txt");
        var b = await PutFileAsync(dir, "b.txt");
        await files.RenameAsync(a, "a2.txt");

        var page = await ops.ListAsync();
        // The rename is recorded in its own group, and the item keeps both the new and the old
        // name.
        var renamed = Assert.Single(page.Groups, g => g.BehaviorType == "rename");
        Assert.Equal(("a2.txt", "a.txt"), (renamed.Items[0].FileItem.Name, renamed.Items[0].OldName));
        var uploads = Assert.Single(page.Groups, g => g.BehaviorType == "upload");
        // Both seeded uploads fall into one upload group, which ItemsAsync expands by date and
        // behavior type.
        Assert.Equal(2, (await ops.ItemsAsync(uploads.Date, "upload")).Count);

        // Records are deleted by their (behavior type, relation id) pair.
        await ops.DeleteAsync([(renamed.BehaviorType, renamed.RelationId)]);
        Assert.DoesNotContain((await ops.ListAsync()).Groups, g => g.BehaviorType == "rename");
        await ops.ClearAsync();
        Assert.Empty((await ops.ListAsync()).Groups);
    }

    [Fact]
    public async Task BatchRenamePreviewsSavesAndKeepsHistory()
    {
        using var client = await SignedInAsync();
        var (files, dir) = await FolderAsync(client);
        await PutFileAsync(dir, "IMG_1.jpg");
        await PutFileAsync(dir, "IMG_2.jpg");
        var items = (await files.ListAsync(dir, sort: new FileSort(FileSort.Field.Name, true))).Items;
        // Two rules applied in order: replace img_ with trip-, which here also matches the
        // uppercase IMG_, then add -2024. The preview below shows -2024 ending up just before the
        // extension, so IMG_1.jpg becomes trip-1-2024.jpg.
        var rules = new List<RenameRule>
        {
            new(RenameRuleType.FindAndReplace, new Dictionary<string, RuleConfigValue> { ["find_str"] = new RuleConfigValue.StringVariant("img_"), ["replace_str"] = new RuleConfigValue.StringVariant("trip-") }),
            new(RenameRuleType.AddStr, new Dictionary<string, RuleConfigValue> { ["str"] = new RuleConfigValue.StringVariant("-2024"), ["pos"] = new RuleConfigValue.IntVariant(2) }),
        };

        // Registers each file with its current name and returns the request id that the preview
        // and clean calls use.
        var reqId = await files.BatchRenameSetNamesAsync(items.Select(i => new BatchRenameEntry(i, i.Name)).ToList());
        var preview = await files.BatchRenameResetNamesAsync(reqId, rules);
        Assert.Equal(["trip-1-2024.jpg", "trip-2-2024.jpg"], preview.Names.Select(n => n.NewName));
        // Saving takes the previewed names keyed by file id.
        await files.BatchRenameSaveAsync(preview.Names.ToDictionary(n => n.FileId, n => n.NewName));
        await files.BatchRenameCleanNamesAsync(reqId);

        Assert.Equal(["trip-1-2024.jpg", "trip-2-2024.jpg"], (await files.ListAsync(dir, sort: new FileSort(FileSort.Field.Name, true))).Items.Select(i => i.Name));
        // History keeps each file's name from before the rename.
        var history = await files.BatchRenameHistoryAsync(items.Select(i => i.Id).ToList(), 0, 100);
        Assert.Equal(["IMG_1.jpg", "IMG_2.jpg"], history.Items.Select(h => h.OldName).Order());
        await files.BatchRenameAddCommonRuleAsync("trip", rules);
        var saved = Assert.Single(await files.BatchRenameCommonRulesAsync(), r => r.Name == "trip");
        // A saved common rule reads back equal to the list of rules that was stored.
        Assert.Equal(rules, await files.BatchRenameCommonRuleDetailAsync(saved.Id));
        await files.BatchRenameDeleteCommonRuleAsync(saved.Id);
    }

    [Fact]
    public async Task RecentUploadsAreListedAndRecordsDeleted()
    {
        using var client = await SignedInAsync();
        var (files, dir) = await FolderAsync(client);
        var id = await PutFileAsync(dir, "up-" + dir + ".txt");

        // Upload history includes the seeded file; its HistoryId, not the file id, identifies the
        // record to delete.
        var row = Assert.Single((await files.ListHistoryAsync(0, 100)).Items, i => i.Id == id);
        await files.DeleteHistoryAsync([row.HistoryId!], receive: false);

        Assert.DoesNotContain((await files.ListHistoryAsync(0, 100)).Items, i => i.Id == id);
        // Deleting the history record with receive false leaves the file itself in the folder.
        Assert.Single((await files.ListAsync(dir)).Items);
    }

    [Fact]
    public async Task BlankDocumentTreeExportAndDuplicates()
    {
        using var client = await SignedInAsync();
        var (files, dir) = await FolderAsync(client);
        // Creating a blank Word document returns its id and the name it was given.
        var (docId, _, docName) = await files.CreateBlankDocAsync(dir, "plan.docx", BlankDocType.Word);
        var one = await PutFileAsync(dir, "one.txt", "same");
        await PutFileAsync(dir, "two.txt", "same");

        Assert.Equal("plan.docx", docName);
        // one.txt and two.txt have the same content, so DuplicatesAsync for one returns only two,
        // not the file itself.
        Assert.Equal("two.txt", Assert.Single(await files.DuplicatesAsync(one)).Name);
        // Starts an export of dir's tree, then reads its status; the exported file lands in the
        // root folder.
        var export = await files.GetExportDirStatusAsync(await files.ExportDirTreeAsync([dir]));
        Assert.Contains((await files.ListAsync("0")).Items, i => i.Id == export!.FileId);
        Assert.Contains((await files.ListAsync(dir)).Items, i => i.Id == docId);
    }

    [Fact]
    public async Task ImagePreviewExifAndTheLivePhotoVideo()
    {
        using var client = await SignedInAsync();
        var (files, dir) = await FolderAsync(client);
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 1, 64, 0, 0, 0, 240, 8, 2, 0, 0, 0];
        byte[] mov = [0, 0, 0, 20, (byte)'f', (byte)'t', (byte)'y', (byte)'p', (byte)'q', (byte)'t', 32, 32, 0, 0, 0, 0, (byte)'q', (byte)'t', 32, 32, 0, 0, 0, 8, (byte)'m', (byte)'o', (byte)'o', (byte)'v'];
        // The uploaded file is the png bytes followed directly by the mov bytes.
        var (id, pickCode) = await PutAsync(dir, "live.png", new ByteArrayContent([.. png, .. mov]));

        // The preview source url is fetched with a plain HttpClient, so the cookies returned with
        // it are added to the request by hand.
        var (preview, cookies) = await files.ImagePreviewWithCookiesAsync(pickCode);
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, HostOverride.Apply(preview.SourceUrl!));
        request.Headers.Add("Cookie", string.Join("; ", cookies.Select(c => $"{c.Key}={c.Value}")));
        var bytes = await (await http.SendAsync(request)).Content.ReadAsByteArrayAsync();

        // ExtractLivePhotoVideo returns exactly the bytes appended after the image, and null when
        // nothing follows the image.
        Assert.Equal(mov, FileService.ExtractLivePhotoVideo(bytes));
        Assert.Null(FileService.ExtractLivePhotoVideo(png));
        // The EXIF lookup takes both the file id and the sha1 reported by the preview.
        var exif = await files.PhotoExifAsync(id, preview.FileSha1);
        Assert.Equal((320, 240), (exif!.Width, exif.Height));
    }

    [Fact]
    public void RenameRulesBecomeFormFields()
    {
        var rule = new RenameRule(RenameRuleType.DelStr, new Dictionary<string, RuleConfigValue>
        {
            ["del_first"] = new RuleConfigValue.BoolVariant(true),
            ["start_position"] = new RuleConfigValue.IntVariant(3),
        });

        // FuncListForm flattens the rules into indexed, bracketed form keys with camelCase config
        // names, and writes true as 1.
        var form = RenameRule.FuncListForm([rule]);

        Assert.Equal("delStr", form["func_list[0][name]"]);
        Assert.Equal("1", form["func_list[0][config][delFirst]"]);
        Assert.Equal("3", form["func_list[0][config][startPosition]"]);
        // endPosition appears in the form as 1 even though the rule does not set it.
        Assert.Equal("1", form["func_list[0][config][endPosition]"]);
        // Rules also round-trip unchanged through their JSON string form.
        Assert.Equal([rule], RenameRule.ParseRulesJSON(RenameRule.RulesJSONString([rule])));
    }
}
