/*
 * Tests single-instance handoff, launch argument parsing, download link gating and language
 * switching. In the handoff test, two guards share one lock file and one pipe. The first acquires
 * the lock and listens; the second fails to acquire it and forwards its parsed command line. The
 * received message then goes to ExternalOpenCoordinator, which activates the window and passes on
 * the magnet link. The language test changes the process UI culture and restores it in finally, so
 * later tests see the original culture.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform.ShellIntegration;
using Talrovik.Desktop.Platform.SingleInstance;

namespace Talrovik.Tests;

public class ShellTests
{
    private static SingleInstanceGuard Guard(string dir, string pipe) =>
        new(new FileInstanceLock(Path.Combine(dir, "instance.lock")), new PipeIpcTransport(pipe));

    [Fact]
    public async Task SecondLaunchIsForwardedToTheFirstAndHandled()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // A fresh pipe name for each run keeps any other listener on an older name from answering.
        var pipe = "talrovik-test-" + Guid.NewGuid().ToString("N")[..8];
        using var first = Guard(dir, pipe);
        Assert.True(first.TryAcquire());
        var received = new TaskCompletionSource<IpcMessage>();
        // Subscribed before StartListening so no forwarded message arrives without a handler.
        first.MessageReceived += (_, m) => received.TrySetResult(m);
        first.StartListening();

        using var second = Guard(dir, pipe);
        Assert.False(second.TryAcquire());
        Assert.True(await second.ForwardAsync(LaunchCommandLine.Parse(["magnet:?xt=urn:btih:abc"])));

        // The wait is bounded, so a lost message fails after five seconds instead of hanging.
        var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        var activated = false;
        var links = new List<string>();
        var coordinator = new ExternalOpenCoordinator(new PendingOpenInbox(() => false, () => true),
            new QuickUploadInbox(null), () => activated = true, downloadLinkSink: l => { links.Add(l); return true; })
        { IsReady = true };
        Assert.True(coordinator.Handle(message));
        Assert.True(activated);
        Assert.Equal(["magnet:?xt=urn:btih:abc"], links);
    }

    [Fact]
    public void LaunchArgumentsBecomeTheirCommand()
    {
        Assert.Equal(IpcMessageKind.Activate, LaunchCommandLine.Parse([]).Kind);
        Assert.Equal(IpcMessageKind.Quit, LaunchCommandLine.Parse(["--quit"]).Kind);
        Assert.Equal(IpcMessageKind.Autostart, LaunchCommandLine.Parse(["--autostart"]).Kind);
        Assert.Equal(IpcMessageKind.OpenUrl, LaunchCommandLine.Parse(["talrovik://download?x=1"]).Kind);
        var upload = LaunchCommandLine.Parse(["--upload", "/tmp/a", "/tmp/b"]);
        Assert.Equal(IpcMessageKind.Upload, upload.Kind);
        Assert.Equal(["/tmp/a", "/tmp/b"], upload.Args);
        // Round-trips through JSON. Args is copied back from the original because record equality
        // compares the list by reference, so only the other members are compared here.
        Assert.Equal(upload, IpcMessage.FromJson(upload.ToJson()) with { Args = upload.Args });
    }

    [Fact]
    public void DownloadLinkIsRefusedWhileItsAssociationIsOff()
    {
        var inbox = new PendingOpenInbox(() => false, () => false);
        // With both inbox checks returning false, Offer refuses the link and nothing is queued.
        Assert.False(inbox.Offer(new IpcMessage(IpcMessageKind.OpenDownloadLink, ["magnet:?xt=1"])));
        Assert.Empty(inbox.ConsumePendingDownloadLinks());
    }

    [Fact]
    public void LanguageSwitchChangesLookedUpStrings()
    {
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            var settings = new SettingsStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json"));
            var manager = new LocalizationManager(settings, _ => { }, new WeakReferenceMessenger());
            manager.SetLanguage("en");
            // Lookups are keyed on the source text. Under zh-Hans that text comes back as is, and
            // so does text with no entry.
            Assert.Equal("All files", L.T("全部文件"));
            manager.SetLanguage("zh-Hant");
            Assert.Equal("設置", L.T("设置"));
            manager.SetLanguage("zh-Hans");
            Assert.Equal("全部文件", L.T("全部文件"));
            Assert.Equal("未知的文本", L.T("未知的文本"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
            // Refreshed after the culture is restored so the shared L10n instance drops the
            // language the test set.
            L10n.Instance.Refresh();
        }
    }
}
