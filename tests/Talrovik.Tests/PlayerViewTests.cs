/*
 * Shows a video view model inside a real window on Avalonia's headless platform. It checks that
 * the view carries the video surface and the title, and that a Space key press takes the player
 * out of Playing. Sign-in and upload happen outside the UI thread; building the controls and
 * driving the player run inside the headless session's dispatcher.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Talrovik.Desktop;
using Talrovik.Desktop.Features.Player;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Contacts;
using Zalbelor.Net.Files;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Tests;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Video;

namespace Talrovik.Tests;

/// <summary>The player window's view over its view model, headless, against the stub server and the ffcore stand-in.</summary>
public class PlayerViewTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own settings folder, and Dispose
    /// deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("talrovik-playerview-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task VideoPlayerViewShowsThePlayingVideoAndSpacePauses()
    {
        _ = StubServer.Url;
        var api = StubServer.Client();
        await new AuthService(api).PasswordLoginAsync("tester", "test-pass-1");
        using var http = new HttpClient();
        using var put = await http.PostAsync($"{StubServer.Url}/_admin/media/put?user_id=100001&parent=0&name=view.mp4", new ByteArrayContent(new byte[200 * 1024]));
        var pc = JsonDocument.Parse(await put.Content.ReadAsStringAsync()).RootElement.GetProperty("pick_code").GetString()!;

        // The headless session is shared by the whole assembly. Dispatch runs the lambda on its UI
        // thread, where controls may be created.
        await HeadlessUnitTestSession.GetOrStartForAssembly(typeof(PlayerViewTests).Assembly).Dispatch(async () =>
        {
            FFCoreVideoPlayerEngine Engine()
            {
                var sink = new FFCoreVideoView();
                // The FFCoreVideoView control is both frame sink and sink factory. Callbacks are
                // posted to the UI thread and run later; they are not run inline.
                return new(() => new FFCoreVideoSession(), sink, () => sink, a => Dispatcher.UIThread.Post(a), sessionRunner: a => Task.Run(a));
            }
            // No dispatch argument is passed here, so the view model uses its default rather than
            // a test lock.
            var vm = new VideoPlayerViewModel(
                new VideoPlayService(api), new MediaListService(api), new PlayHistoryService(api), new VideoSubtitleService(api),
                new FileService(api), new FamilyShareService(api), new ContactService(api), new DownloadService(api),
                Engine(), Engine(), new HttpMediaDownloader(), new LoopbackHlsMasterProxy(new TcpLoopbackHlsServer()),
                ExternalAssRendererFactories.TextFallback, new PlayerPreferencesStore(new SettingsStore(Path.Combine(_dir, "s.json"))),
                () => "", () => "test", () => false);
            var view = new VideoPlayerView { DataContext = vm };
            var window = new Window { Content = view, Width = 1000, Height = 640 };
            // The window is shown before Open so the view is attached and can show frames when
            // playback starts.
            window.Show();
            vm.Open(pc, "view.mp4");
            // The same 15-second polling limit as elsewhere, inlined here. The assertions that
            // follow report any timeout.
            for (var i = 0; i < 150 && !(vm.EngineState == EngineState.Playing && vm.CurrentTime > 0.5); i++) await Task.Delay(100);

            Assert.Equal(EngineState.Playing, vm.EngineState);
            Assert.Contains(view.GetVisualDescendants(), v => v is FFCoreVideoView);
            Assert.Contains(view.GetVisualDescendants(), v => v is TextBlock { Text: "view.mp4" });
            // The key goes to the window, so this also proves that the view routes Space to the
            // view model.
            window.KeyPressQwerty(PhysicalKey.Space, RawInputModifiers.None);
            // Waits up to about 3 seconds for the state to leave Playing.
            for (var i = 0; i < 30 && vm.EngineState == EngineState.Playing; i++) await Task.Delay(100);
            Assert.NotEqual(EngineState.Playing, vm.EngineState);
            vm.Close();
            window.Close();
            // Dispatch needs a result, so 0 is returned and then discarded.
            return 0;
        }, CancellationToken.None);
    }
}
