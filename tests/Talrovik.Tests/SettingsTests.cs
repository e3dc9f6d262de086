/*
 * Exercises the desktop settings layer through a SettingsStore backed by a JSON file in a temp
 * directory that belongs to one test. Persistence tests flush and dispose one store, open a second
 * over the same file, and check the state that the rebuilt objects report. Other tests pair the
 * store with small recording implementations of platform interfaces: the command runner, tray and
 * shell, notifier, download shell and clipboard. They then assert which calls the feature code
 * makes as settings change. Every autostart entry, desktop file, cache and settings file is
 * written under the temp directory, and Dispose removes it.
 */
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop;
using Talrovik.Desktop.Features.About;
using Talrovik.Desktop.Features.Settings;
using Talrovik.Desktop.Features.Share;
using Talrovik.Desktop.Features.Update;
using Talrovik.Desktop.Platform.Association;
using Talrovik.Desktop.Platform.Notifications;
using Talrovik.Desktop.Platform.Startup;
using Talrovik.Desktop.Platform.Tray;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Support;
using Zalbelor.Net.Update;

namespace Talrovik.Tests;

/// <summary>App lock, autostart, the scheme registration and the start-up update decision.</summary>
public class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory and no
    /// settings file is shared.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("talrovik-settings-").FullName;

    /// <summary>
    /// Deletes recursively, taking everything the test wrote with it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Each call opens a new store over the same file, which is how tests simulate a restart.
    /// </summary>
    private SettingsStore Store() => new(Path.Combine(_dir, "settings.json"));

    [Fact]
    public void AppLockPasswordSurvivesRestartAndOnlyTheRightPasswordUnlocks()
    {
        using (var settings = Store())
        {
            settings.SetBool("appLock", true);
            new AppLockManager(settings).SetPassword("1234");
            // Flushed explicitly so the file holds both the lock flag and the password before the
            // store is reopened below.
            settings.Flush();
        }
        using var reopened = Store();
        var appLock = new AppLockManager(reopened);
        // Bootstrap on the reopened store turns the saved flag into the locked state asserted
        // next.
        appLock.Bootstrap();

        Assert.True(appLock.IsLocked);
        // A wrong password leaves it locked; only "1234", set before the restart, unlocks.
        Assert.False(appLock.Unlock("4321"));
        Assert.True(appLock.IsLocked);
        Assert.True(appLock.Unlock("1234"));
        Assert.False(appLock.IsLocked);
    }

    [Fact]
    public void AutostartEntryIsWrittenRepairedAndRemoved()
    {
        string exe = "/opt/talrovik/Talrovik";
        // The executable path comes from a lambda over the local exe. Reassigning exe below
        // changes what the object sees as the current executable without rebuilding it.
        var autostart = new XdgAutostartLaunchAtLogin(Path.Combine(_dir, "autostart"), () => exe);

        autostart.Register();
        Assert.True(autostart.IsEnabled);
        // The entry quotes the path and adds --autostart, which LaunchCommandLine parses as the
        // Autostart command.
        Assert.Contains("Exec=\"/opt/talrovik/Talrovik\" --autostart\n", File.ReadAllText(autostart.EntryPath));

        exe = "/home/u/Talrovik";
        // The entry still names the old path, so it no longer counts as registered. TryRepair
        // rewrites it and returns true. After Unregister there is no entry to repair, so TryRepair
        // returns false.
        Assert.False(autostart.IsRegisteredForCurrentExecutable);
        Assert.True(autostart.TryRepair());
        Assert.True(autostart.IsRegisteredForCurrentExecutable);

        autostart.Unregister();
        Assert.False(autostart.IsEnabled);
        Assert.False(autostart.TryRepair());
    }

    private sealed class RecordingRunner : IExternalCommandRunner
    {
        public List<string> Calls { get; } = [];
        /// <summary>
        /// Stores each command as one space-joined string and always reports exit code 0 with
        /// talrovik.desktop as output.
        /// </summary>
        public ExternalCommandResult Run(string fileName, params IReadOnlyList<string> arguments)
        {
            Calls.Add(fileName + " " + string.Join(' ', arguments));
            return new ExternalCommandResult(0, "talrovik.desktop\n");
        }
    }

    [Fact]
    public void ProtocolRegistrationWritesTheDesktopEntryIntoTheXdgHome()
    {
        // All three locations point into the temp directory, so registration writes nothing
        // outside it.
        var paths = new LinuxAssociationPaths(
            Path.Combine(_dir, "applications"), Path.Combine(_dir, "mimeapps.list"), Path.Combine(_dir, "prev"));
        var runner = new RecordingRunner();
        var registrar = new LinuxProtocolRegistrar(paths, runner);

        Assert.False(registrar.IsRegisteredFor("/opt/talrovik/Talrovik"));
        registrar.Register("/opt/talrovik/Talrovik");

        string entry = File.ReadAllText(Path.Combine(paths.ApplicationsDirectory, "talrovik.desktop"));
        Assert.Contains("Exec=\"/opt/talrovik/Talrovik\" %U\n", entry);
        Assert.Contains("x-scheme-handler/talrovik;", entry);
        // Matched against the whole recorded string: the file name xdg-mime followed by its
        // arguments joined with spaces.
        Assert.Contains("xdg-mime default talrovik.desktop x-scheme-handler/talrovik", runner.Calls);
        Assert.True(registrar.IsRegisteredFor("/opt/talrovik/Talrovik"));
        // Registration is tied to the executable path, so the same entry does not count for a
        // different one.
        Assert.False(registrar.IsRegisteredFor("/elsewhere/Talrovik"));
    }

    /// <summary>
    /// Returns the given info on every check, so each run sees a fixed answer.
    /// </summary>
    private sealed class FixedChecker(UpdateInfo? info) : IUpdateChecking
    {
        public Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct) => Task.FromResult(info);
    }

    /// <summary>
    /// The version is passed twice, once as an AppVersion and once as the plain string; only it and
    /// the urgency vary.
    /// </summary>
    private static UpdateInfo Info(string version, UpdateUrgency urgency) =>
        new(new AppVersion(version), version, "", null, urgency, "");

    [Fact]
    public async Task StartupCheckSkipsASkippedVersionUnlessForcedAndObeysTheSetting()
    {
        using var settings = Store();
        settings.SetString(UpdateCheckViewModel.SkippedVersionKey, "2.0.0");
        // Builds a new coordinator for each call over the same settings. Actions run inline and
        // the other two callbacks return null or do nothing, so RunAsync's result is the only
        // output checked.
        async Task<bool> Run(UpdateInfo? info) => await new StartupUpdateCoordinator(
            () => new FixedChecker(info), settings, _ => null, _ => { }, a => a()).RunAsync();

        // Expected results: no update gives false. 2.0.0 matches the skipped version, so Optional
        // gives false but Force still gives true. 2.1.0 is not skipped and gives true, until
        // autoCheckUpdate is turned off.
        Assert.False(await Run(null));
        Assert.False(await Run(Info("2.0.0", UpdateUrgency.Optional)));
        Assert.True(await Run(Info("2.0.0", UpdateUrgency.Force)));
        Assert.True(await Run(Info("2.1.0", UpdateUrgency.Optional)));
        settings.SetBool("autoCheckUpdate", false);
        Assert.False(await Run(Info("2.1.0", UpdateUrgency.Optional)));
    }

    [Fact]
    public async Task ClearingTheVideoCacheKeepsFilesInUseAndTheRoot()
    {
        // Sizes: the in-use file has 10 bytes and the two old files have 20 and 30, which makes
        // the 60 counted first. Clearing removes both old files and the emptied b folder, which
        // leaves 10.
        string video = Path.Combine(_dir, "streamcache"), inUse = Path.Combine(video, "a", "playing.bin");
        Directory.CreateDirectory(Path.Combine(video, "a"));
        Directory.CreateDirectory(Path.Combine(video, "b"));
        File.WriteAllBytes(inUse, new byte[10]);
        File.WriteAllBytes(Path.Combine(video, "a", "old.bin"), new byte[20]);
        File.WriteAllBytes(Path.Combine(video, "b", "old.bin"), new byte[30]);
        // The in-use callback returns playing.bin, and the last callback returns the cache root,
        // which the clear keeps.
        var cache = new DirectoryCacheMaintenance(video, [], Path.Combine(_dir, "tmp"), () => [inUse], () => [video]);

        Assert.Equal(new CacheSizes(60, 0, 0), await cache.ComputeSizesAsync());
        await cache.ClearVideoCacheAsync();

        Assert.Equal(new CacheSizes(10, 0, 0), await cache.ComputeSizesAsync());
        Assert.True(File.Exists(inUse));
        Assert.False(Directory.Exists(Path.Combine(video, "b")));
        Assert.True(Directory.Exists(video));
    }

    [Fact]
    public void DeveloperEnvironmentSwitchesAreKeptAcrossARestart()
    {
        // Each Start builds a full AppServices with session and transfer folders in the temp
        // directory. The second call therefore sees only what the first wrote to settings.
        AppServices Start(SettingsStore settings) => new(settings, new SessionStore(SessionStorageFactory.CreateDefault(Path.Combine(_dir, "session"))),
            new ClientInfo("1.0.0", "test-device", "test"), messenger: new WeakReferenceMessenger(), transferStateDirectory: Path.Combine(_dir, "transfer"));
        using (var settings = Store())
        {
            var developer = Start(settings).SettingsHost.DeveloperEnvironment;
            developer.SetGrayEnvironment(true);
            developer.SetEc115Enabled(false);
            developer.SetIntranetEnvironment(true);
            settings.Flush();
        }
        using var reopened = Store();
        // The reopened values reach the API client's options, which shows all three switches were
        // saved and not just held in memory.
        var options = Start(reopened).ApiClient.Options;

        Assert.True(options.GrayEnvironment);
        Assert.False(options.Ec115Enabled);
        Assert.True(options.IntranetEnvironment);
    }

    [Fact]
    public void AcknowledgementsShowTheShippedLicenceText()
    {
        var acknowledgements = new AcknowledgementsViewModel(new AssetLicenseTextProvider());
        acknowledgements.Load();
        // Trimmed so leading whitespace in the licence text cannot break the prefix check.
        Assert.StartsWith("GNU LESSER GENERAL PUBLIC LICENSE", acknowledgements.LicenseText.Trim());
    }

    /// <summary>
    /// One object serves as both tray and shell. TryShow succeeds only when built with trayWorks
    /// true, and each shell action writes its name into Last.
    /// </summary>
    private sealed class Shell(bool trayWorks) : ITrayController, IShellHost
    {
        public string Last = "";
        public bool IsShown { get; private set; }
        public bool TryShow() => IsShown = trayWorks;
        public void Hide() => IsShown = false;
        public void RefreshTexts() { }
        public event EventHandler? ShowMainWindowRequested { add { } remove { } }
        public event EventHandler? QuitRequested { add { } remove { } }
        public void Dispose() { }
        public void HideToTray() => Last = "tray";
        public void MinimizeToTaskbar() => Last = "minimize";
        public void ShowAndActivate() => Last = "show";
        public void Quit() => Last = "quit";
    }

    [Theory]
    [InlineData(null, true, true, "tray")]
    [InlineData("tray", false, true, "minimize")]
    [InlineData("quit", true, false, "quit")]
    public void CloseActionSettingDecidesWhatClosingTheMainWindowDoes(string? closeAction, bool trayWorks, bool cancelsClose, string outcome)
    {
        using var settings = Store();
        if (closeAction is not null) settings.SetString("closeAction", closeAction);
        var shell = new Shell(trayWorks);
        using var coordinator = new CloseActionCoordinator(settings, shell, shell);

        // The returned bool says whether the window close is cancelled.
        Assert.Equal(cancelsClose, coordinator.HandleCloseRequested());
        Assert.Equal(outcome, shell.Last);
    }

    private sealed class RecordingNotifier : ISystemNotifier
    {
        public List<SystemNotification> Shown { get; } = [];
        public bool IsAvailable => true;
        /// <summary>
        /// Records each notification instead of showing it; GetSettingsAsync and
        /// RequestAuthorizationAsync throw.
        /// </summary>
        public Task ShowAsync(SystemNotification notification, CancellationToken ct = default)
        {
            Shown.Add(notification);
            return Task.CompletedTask;
        }
        public Task<SystemNotificationSettings> GetSettingsAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<bool> RequestAuthorizationAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public void OpenSystemNotificationSettings() { }
    }

    [Fact]
    public void CompletionNotificationsFollowTheNotifySettings()
    {
        using var settings = Store();
        var notifier = new RecordingNotifier();
        var completion = new TransferCompletionNotifier(notifier, new SettingsNotificationPreferences(settings));

        settings.SetBool("notifyDone", true);
        settings.SetBool("notifySound", false);
        // With notifyDone on, a.zip notifies, without sound because notifySound is off. With
        // notifyDone off, b.zip adds nothing, so a.zip is the only notification.
        completion.HandleExtractCompleted("a.zip");
        settings.SetBool("notifyDone", false);
        completion.HandleExtractCompleted("b.zip");

        var shown = Assert.Single(notifier.Shown);
        Assert.Contains("a.zip", shown.Body);
        Assert.False(shown.PlaySound);
    }

    private sealed class RecordingShell : Talrovik.Desktop.Features.Transfer.IDownloadCompletionShell
    {
        public List<string> Opened { get; } = [];
        public void OpenFile(string path) => Opened.Add(path);
        /// <summary>
        /// A trailing slash marks folder opens so the assertion can tell them from file opens.
        /// </summary>
        public void OpenDirectory(string path) => Opened.Add(path + "/");
    }

    [Fact]
    public void AutoOpenOpensAFinishedSingleFileOnlyWhenTheSettingIsOn()
    {
        using var settings = Store();
        var shell = new RecordingShell();
        var opener = new DownloadCompletionAutoOpener(settings, shell);
        var file = Path.Combine(_dir, "a.txt");
        File.WriteAllText(file, "a");
        Zalbelor.Net.Transfer.DownloadTaskState Done(string? group) =>
            new() { Id = "1", FileName = "a.txt", TotalBytes = 1, DestinationPath = file, AddedAt = DateTime.Now, GroupId = group };

        // The first completion is ignored because auto-open is off. With it on, the grouped
        // download is skipped and only the single file opens.
        opener.HandleDownloadCompleted(Done(null));
        settings.SetBool("autoOpenAfterDownload", true);
        opener.HandleDownloadCompleted(Done("g"));
        opener.HandleDownloadCompleted(Done(null));

        Assert.Equal([file], shell.Opened);
    }

    [Fact]
    public void CopiedMagnetIsOfferedOnceAndNotWithTheSettingOff()
    {
        var settings = Store();
        var board = new TestBoard();
        var offered = new List<string>();
        using var clipboard = new AppClipboard(board, board);
        clipboard.Register(new MagnetClipboardListener(() => true, settings, offered.Add));
        board.WriteText("magnet:?xt=urn:btih:0123456789abcdef0123456789abcdef01234567");
        clipboard.Poll();
        // A second poll with no new write must not offer the same link again.
        clipboard.Poll();
        Assert.Single(offered);
        // With autoDetectMagnet off, a different magnet at a new sequence is not offered, so the
        // count stays at one.
        settings.SetBool("autoDetectMagnet", false);
        board.WriteText("magnet:?xt=urn:btih:1123456789abcdef0123456789abcdef01234567");
        clipboard.Poll();
        Assert.Single(offered);
    }

    private sealed class TestBoard : IClipboardAccess, IClipboardSequence
    {
        private string? _text;
        private long _sequence;
        public string? ReadText() => _text;
        /// <summary>
        /// Each write advances the sequence that Current returns, as a real clipboard change would.
        /// </summary>
        public void WriteText(string text) => (_text, _sequence) = (text, _sequence + 1);
        public long Current() => _sequence;
    }
}
