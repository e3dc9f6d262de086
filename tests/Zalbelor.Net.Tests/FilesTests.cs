using System.Text.Json;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Recycle;

namespace Zalbelor.Net.Tests;

/// <summary>File operations through FileService / RecycleBinService over a signed-in ApiClient against the stub server.</summary>
public class FilesTests
{
    public FilesTests() => _ = StubServer.Url;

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
        var response = await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={pid}&name={Uri.EscapeDataString(name)}", content);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return (doc.RootElement.GetProperty("id").GetString()!, doc.RootElement.GetProperty("pick_code").GetString()!);
    }

    private static async Task<(FileService Files, string Dir)> FolderAsync(ApiClient client)
    {
        var files = new FileService(client);
        return (files, await files.CreateFolderReturningIdAsync("0", "t-" + Guid.NewGuid().ToString("N")[..8]));
    }

    [Fact]
    public async Task ListPagesAndSortsAFolder()
    {
        using var client = await SignedInAsync();
        var (files, dir) = await FolderAsync(client);
        await files.CreateFolderReturningIdAsync(dir, "sub");
        foreach (var name in new[] { "b10.txt", "b2.txt" }) await PutFileAsync(dir, name);

        var page = await files.ListAsync(dir, offset: 0, limit: 2, sort: new FileSort(FileSort.Field.Name, true));

        Assert.Equal(3, page.TotalCount);
        Assert.Equal(["sub", "b10.txt"], page.Items.Select(i => i.Name));
        Assert.True(page.Items[0].IsFolder);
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
        await files.RenameAsync(moving, "x.txt");

        var check = await files.MoveAsync([moving], b, checkConflict: true);
        Assert.True(check.HasConflict);
        Assert.Equal(MoveConflictKind.FileFile, Assert.Single(check.Conflicts).Kind);
        Assert.Equal(moving, Assert.Single((await files.ListAsync(a)).Items).Id);

        await files.MoveAsync([moving], b, true, new Dictionary<string, MoveConflictAction> { [moving] = MoveConflictAction.KeepBoth });

        Assert.Empty((await files.ListAsync(a)).Items);
        Assert.Equal(["x(1).txt", "x.txt"], (await files.ListAsync(b)).Items.Select(i => i.Name).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task DeletedFilesGoToTheRecycleBinAndComeBack()
    {
        using var client = await SignedInAsync();
        var (files, dir) = await FolderAsync(client);
        var hidden = await PutFileAsync(dir, "secret.txt");
        var plain = await PutFileAsync(dir, "plain.txt");
        await files.SetHiddenAsync([hidden], true);

        var warning = await Assert.ThrowsAsync<ApiException>(() => files.DeleteAsync([hidden, plain], dir));
        Assert.True(FileService.IsHiddenFileDeleteWarning(warning));
        await files.DeleteAsync([hidden, plain], dir, ignoreWarning: true);
        Assert.Empty((await files.ListAsync(dir)).Items);

        var bin = new RecycleBinService(client);
        var rows = (await bin.ListAsync()).Items.Where(i => i.ParentId == dir).ToList();
        Assert.Equal(2, rows.Count);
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

        var results = await files.SearchAllAsync("report", dir, FileTypeFilter.All, null);
        Assert.Equal(2, results.TotalCount);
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
        var label = await files.CreateLabelAsync("L-" + dir);

        await files.SetFileLabelsAsync([file], [label], FileLabelAction.Add);

        Assert.Equal(file, Assert.Single((await files.ListByLabelAsync(label)).Items).Id);
        Assert.Contains(await files.LabelListAsync(force: true), l => l.Id == label && l.FileCount == 1);
        await files.DeleteLabelsAsync([label]);
        Assert.Empty((await files.ListAsync(dir)).Items[0].Labels);
    }

    [Fact]
    public async Task AnArchiveIsBrowsedAndExtractedInTheCloud()
    {
        using var client = await SignedInAsync();
        var (files, dir) = await FolderAsync(client);
        var zipBytes = new MemoryStream();
        using (var zip = new System.IO.Compression.ZipArchive(zipBytes, System.IO.Compression.ZipArchiveMode.Create, true))
            foreach (var name in new[] { "a.txt", "docs/b.txt", "docs/c.txt" })
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(name);
        var (_, pickCode) = await PutAsync(dir, "pack.zip", new ByteArrayContent(zipBytes.ToArray()));
        var extract = new Zalbelor.Net.Extract.ExtractService(client);

        Assert.Equal(Zalbelor.Net.Extract.UnzipStatus.Success, await extract.PushExtractAsync(pickCode, null));
        var root = await extract.ExtractInfoAsync(pickCode, 1, "", null, null);
        Assert.True(root.HasMore);
        Assert.Equal(("docs", true), (root.List[0].FileName, root.List[0].IsFolder));
        var inDocs = await extract.ExtractInfoAsync(pickCode, 100, "", "docs", null);
        Assert.Equal(["b.txt", "c.txt"], inDocs.List.Select(e => e.FileName));

        var id = await extract.AddToCloudAsync(pickCode, ["c.txt"], [], dir, "docs");
        Assert.Equal(100, await extract.AddStatusAsync(id));
        Assert.Contains((await files.ListAsync(dir)).Items, i => i.Name == "c.txt" && i.Size == "docs/c.txt".Length);
    }

    [Fact]
    public void RenameRulesBecomeFormFields()
    {
        var rule = new RenameRule(RenameRuleType.DelStr, new Dictionary<string, RuleConfigValue>
        {
            ["del_first"] = new RuleConfigValue.BoolVariant(true),
            ["start_position"] = new RuleConfigValue.IntVariant(3),
        });

        var form = RenameRule.FuncListForm([rule]);

        Assert.Equal("delStr", form["func_list[0][name]"]);
        Assert.Equal("1", form["func_list[0][config][delFirst]"]);
        Assert.Equal("3", form["func_list[0][config][startPosition]"]);
        Assert.Equal("1", form["func_list[0][config][endPosition]"]);
        Assert.Equal([rule], RenameRule.ParseRulesJSON(RenameRule.RulesJSONString([rule])));
    }
}
