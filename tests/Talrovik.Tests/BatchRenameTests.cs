/*
 * Drives the batch-rename view model against the stub server. Each test logs in, creates a folder
 * with a unique name, seeds files through the admin endpoint and lists them sorted by name. It
 * then opens BatchRenameViewModel on those items and awaits its first preview. After every rule
 * change or import, the test awaits PreviewTask again before reading Rows, because the preview is
 * filled asynchronously. The view model gets a delay that completes at once, so no step waits on
 * real time.
 */
using Talrovik.Desktop;
using Talrovik.Desktop.Features.Files;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Tests;

namespace Talrovik.Tests;

/// <summary>Batch rename as the Files page opens it: BatchRenameViewModel over FileService against the stub server.</summary>
public class BatchRenameTests : IDisposable
{
    /// <summary>
    /// Set only once OpenAsync runs, so a test that never opens the page leaves it null and Dispose
    /// does nothing.
    /// </summary>
    private ApiClient? _client;

    /// <summary>
    /// The value is discarded. The read exists only for what StubServer does on first access, so it
    /// happens before any test body.
    /// </summary>
    public BatchRenameTests() => _ = StubServer.Url;

    public void Dispose() => _client?.Dispose();

    /// <summary>A fresh folder holding the named files, and the rename page opened on them.</summary>
    private async Task<(BatchRenameViewModel Vm, FileService Files, string Dir)> OpenAsync(params string[] names)
    {
        _client = StubServer.Client();
        await new AuthService(_client).PasswordLoginAsync("tester", "test-pass-1");
        var files = new FileService(_client);
        // An eight-hex-digit random suffix under root folder "0" keeps each test's files apart on
        // the shared stub store.
        var dir = await files.CreateFolderReturningIdAsync("0", "br-" + Guid.NewGuid().ToString("N")[..8]);
        using var http = new HttpClient();
        foreach (var name in names)
            (await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name={Uri.EscapeDataString(name)}", new StringContent("x"))).EnsureSuccessStatusCode();
        // Ascending name order fixes the row order, so assertions can index rows and compare name
        // lists in sequence.
        var items = (await files.ListAsync(dir, sort: new FileSort(FileSort.Field.Name, true))).Items;
        // Any delay the view model awaits returns a completed task, so previews and submits never
        // pause.
        var vm = new BatchRenameViewModel(files, AppCrypto.NewUploadService(_client), items, delay: (_, _) => Task.CompletedTask);
        await vm.StartAsync();
        // StartAsync leaves PreviewTask set, and awaiting it means Rows are filled before the test
        // reads them.
        await vm.PreviewTask!;
        return (vm, files, dir);
    }

    [Fact]
    public async Task NumberingRulePreviewsThenRenamesTheFiles()
    {
        var (vm, files, dir) = await OpenAsync("IMG_1.jpg", "IMG_2.jpg");

        // The name is reset to "trip" with a two-digit serial and the extension kept, so IMG_1.jpg
        // becomes trip01.jpg and IMG_2.jpg becomes trip02.jpg.
        vm.Rules = [new RenameRule(RenameRuleType.ResetAllFileName, new Dictionary<string, RuleConfigValue>
        {
            ["file_name"] = new RuleConfigValue.StringVariant("trip"), ["reset_func"] = new RuleConfigValue.IntVariant(1),
            ["serial_len"] = new RuleConfigValue.IntVariant(2),
        })];
        vm.RulesChanged();
        await vm.PreviewTask!;
        Assert.Equal(["trip01.jpg", "trip02.jpg"], vm.Rows.Select(r => r.NewName));

        // SubmitAsync reports how many files it renamed: both of them here.
        Assert.Equal(2, await vm.SubmitAsync());
        vm.Finish();
        // Listing again from the server shows the renames were applied, not only previewed.
        Assert.Equal(["trip01.jpg", "trip02.jpg"], (await files.ListAsync(dir, sort: new FileSort(FileSort.Field.Name, true))).Items.Select(i => i.Name));
    }

    [Fact]
    public async Task CsvRuleRenamesFromTheImportedFile()
    {
        var (vm, _, _) = await OpenAsync("a.txt", "b.txt");
        var csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        // One header row, then one mapping whose new name is quoted because it holds a comma.
        // b.txt has no row and keeps its name.
        await File.WriteAllTextAsync(csv, "原文件名,新文件名\r\na.txt,\"c, d.txt\"\r\n");

        vm.Rules = [new RenameRule(RenameRuleType.Csv)];
        await vm.ImportCsvAsync(0, csv);
        await vm.PreviewTask!;
        File.Delete(csv);

        Assert.Equal(["c, d.txt", "b.txt"], vm.Rows.Select(r => r.NewName));
        vm.Finish();
    }

    [Fact]
    public async Task ManualEditKeepsOnlyTheLastExtension()
    {
        var (vm, _, _) = await OpenAsync(".env", "a.tar.gz");

        // Rows are sorted as ".env", then "a.tar.gz". "  b " is trimmed and gets only the last
        // extension, giving "b.gz". ".env" renamed to "settings" gains no extension. The
        // whitespace-only edit is rejected, so the name stays "settings" and a toast is set.
        await vm.ApplyManualEditAsync(vm.Rows[1].Id, "  b ");
        await vm.ApplyManualEditAsync(vm.Rows[0].Id, "settings");
        await vm.ApplyManualEditAsync(vm.Rows[0].Id, " \t");

        Assert.Equal(["settings", "b.gz"], vm.Rows.Select(r => r.NewName));
        Assert.All(vm.Rows, r => Assert.True(r.Ignored && r.ManuallyEdited));
        Assert.Equal("名称不能为空", vm.Toast);
        vm.Finish();
    }
}
