using System.IO.Compression;
using Talrovik.Desktop.Features.Files;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Extract;
using Zalbelor.Net.Files;
using Zalbelor.Net.Tests;

namespace Talrovik.Tests;

/// <summary>The Files page's dialogs' view models against the stub server.</summary>
public class FilesPartsTests
{
    public FilesPartsTests() => _ = StubServer.Url;

    [Fact]
    public async Task ArchivePreviewListsAFolderAndExtractsTheChosenFile()
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var files = new FileService(client);
        var dir = await files.CreateFolderReturningIdAsync("0", "ap-" + Guid.NewGuid().ToString("N")[..8]);
        var bytes = new MemoryStream();
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, true))
            foreach (var name in new[] { "a.txt", "docs/b.txt", "docs/c.txt" })
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(name);
        using var http = new HttpClient();
        await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=pack.zip", new ByteArrayContent(bytes.ToArray()));
        var archive = (await files.ListAsync(dir)).Items.Single(i => i.Name == "pack.zip");
        var vm = new ArchivePreviewViewModel(new ExtractService(client), archive, dispatch: a => a(), delay: (_, _) => Task.CompletedTask);

        await vm.OpenAsync();
        Assert.Equal(["docs", "a.txt"], vm.Entries.Select(e => e.FileName));
        await vm.OpenFolderAsync(vm.Entries[0]);
        Assert.Equal(["docs"], vm.Paths);
        vm.ToggleSelect(vm.Entries.Single(e => e.FileName == "c.txt"));
        Assert.NotNull(await vm.ExtractSelectedAsync());

        Assert.Equal(["c.txt", "pack.zip"], (await files.ListAsync(dir)).Items.Select(i => i.Name).Order());
    }
}
