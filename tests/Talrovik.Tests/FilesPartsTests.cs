/*
 * Exercises two Files page dialogs. The first test uploads a three-entry zip through the stub
 * server's admin endpoint, browses it with ArchivePreviewViewModel and extracts one entry into the
 * same folder. It signs in on the client that FileService and ExtractService then share. The other
 * two tests drive SecurityVerifyView on the headless UI session. One clicks a code box in a real
 * window and types, and the other calls OnCodeInput directly with a Verify that fails on its first
 * call.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;
using Talrovik.Desktop.Features.Files;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Extract;
using Zalbelor.Net.Files;
using Zalbelor.Net.Tests;

namespace Talrovik.Tests;

/// <summary>The Files page's dialogs' view models against the stub server.</summary>
public class FilesPartsTests
{
    /// <summary>
    /// Reads StubServer.Url before any test body runs and discards the value.
    /// </summary>
    public FilesPartsTests() => _ = StubServer.Url;

    [Fact]
    public async Task ArchivePreviewListsAFolderAndExtractsTheChosenFile()
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var files = new FileService(client);
        // The random eight-hex-character suffix keeps each run's folder apart on the shared stub
        // server, so the final listing sees only this test's files.
        var dir = await files.CreateFolderReturningIdAsync("0", "ap-" + Guid.NewGuid().ToString("N")[..8]);
        var bytes = new MemoryStream();
        // leaveOpen true keeps the MemoryStream usable after the archive is disposed. Disposing
        // the ZipArchive first writes the central directory, so bytes.ToArray below sees a
        // complete zip.
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, true))
            foreach (var name in new[] { "a.txt", "docs/b.txt", "docs/c.txt" })
                using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(name);
        using var http = new HttpClient();
        // The admin endpoint stores the raw zip bytes as pack.zip in the new folder of user
        // 100001, the id tester signs in as.
        await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=pack.zip", new ByteArrayContent(bytes.ToArray()));
        var archive = (await files.ListAsync(dir)).Items.Single(i => i.Name == "pack.zip");
        // Inline dispatch and an instant delay make the view model run its UI posts and waits
        // synchronously, so awaiting each call is enough before asserting.
        var vm = new ArchivePreviewViewModel(new ExtractService(client), archive, dispatch: a => a(), delay: (_, _) => Task.CompletedTask);

        await vm.OpenAsync();
        // The root shows the folder docs first and then a.txt, even though a.txt was written into
        // the zip first.
        Assert.Equal(["docs", "a.txt"], vm.Entries.Select(e => e.FileName));
        await vm.OpenFolderAsync(vm.Entries[0]);
        Assert.Equal(["docs"], vm.Paths);
        vm.ToggleSelect(vm.Entries.Single(e => e.FileName == "c.txt"));
        Assert.NotNull(await vm.ExtractSelectedAsync());

        // After extraction the folder holds c.txt beside the archive. Order makes the check
        // independent of listing order.
        Assert.Equal(["c.txt", "pack.zip"], (await files.ListAsync(dir)).Items.Select(i => i.Name).Order());
    }

    [Fact]
    public Task HiddenModeCodeIsTypedAfterClickingTheBoxes() => EbookReaderTests.Session.Dispatch(async () =>
    {
        string? sent = null;
        // Verify records the code it receives and returns null. Delay completes at once, so no
        // timed pause holds the test.
        var view = new SecurityVerifyView { Verify = c => Task.FromResult<string?>(sent = c), Delay = _ => Task.CompletedTask };
        var window = new Window { Content = new UserControl { Focusable = true, Content = new Border { Background = Avalonia.Media.Brushes.White, Child = view } }, Width = 600, Height = 700 };
        window.Show();
        // The short delays give the headless window time to lay out before hit testing, and time
        // to process the typed text before the assertion.
        await Task.Delay(50);
        // The code boxes are the 48-wide Borders. Point (24, 24) is the middle of the first one,
        // translated into window coordinates for the click.
        var box = view.GetVisualDescendants().OfType<Border>().First(b => b.Width == 48);
        var at = box.TranslatePoint(new Point(24, 24), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        // All six digits arrive as one text-input event.
        window.KeyTextInput("123456");
        await Task.Delay(50);
        window.Close();
        Assert.Equal("123456", sent);
        return 0;
    }, CancellationToken.None);

    [Fact]
    public Task AVerifyThatThrowsShowsAnErrorAndLetsTheCodeBeTriedAgain() => EbookReaderTests.Session.Dispatch(() =>
    {
        var calls = 0;
        // Verify throws an HttpRequestException on its first call and returns null on every later
        // call.
        var view = new SecurityVerifyView
        {
            Verify = _ => ++calls == 1 ? Task.FromException<string?>(new HttpRequestException("offline")) : Task.FromResult<string?>(null),
            Delay = _ => Task.CompletedTask,
        };
        view.OnCodeInput("123456");
        // The phase is captured before the retry so one assertion can check both outcomes.
        var afterFailure = view.Phase;
        view.OnCodeInput("123456");
        // The expected tuple means the failure returns the view to Input, the second attempt
        // reaches Success, and Verify ran exactly twice.
        Assert.Equal((SecurityVerifyView.VerifyPhase.Input, SecurityVerifyView.VerifyPhase.Success, 2), (afterFailure, view.Phase, calls));
        return Task.FromResult(0);
    }, CancellationToken.None);
}
