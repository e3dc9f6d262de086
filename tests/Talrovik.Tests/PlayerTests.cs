/*
 * Drives the video and audio player view models and the HLS segment cache against the in-process
 * stub server, with the native ffcore library found by walking up the directory tree. Each test
 * signs in through the same helper and uploads media through the stub's admin endpoints. It then
 * polls view-model state through Until, whose failure message appends whatever the current Diag
 * delegate reports. Work that the view models and engines hand to the UI runs inside one lock,
 * which acts as a single UI thread. Session work runs on the thread pool.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Talrovik.Desktop;
using Talrovik.Desktop.Features.Player;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Contacts;
using Zalbelor.Net.Files;
using Zalbelor.Net.Music;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Tests;
using Zalbelor.Net.Video;

namespace Talrovik.Tests;

/// <summary>
/// The players through their view models against the stub server (run in this process on 127.0.0.1) and the
/// ffcore stand-in (stubs/ffcore/out).
/// </summary>
public class PlayerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder, and
    /// Dispose removes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("talrovik-player-").FullName;
    /// <summary>
    /// Every dispatched callback, from the engines and from the view models, enters this lock, so
    /// no two of them ever run at the same time.
    /// </summary>
    private readonly Lock _ui = new();

    /// <summary>
    /// Runs once when the assembly loads, before any test. The loop does not stop at the first
    /// match, so if several ancestors hold the library, the outermost one sets the variable last
    /// and wins.
    /// </summary>
    [ModuleInitializer]
    internal static void UseStandIn()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs/ffcore/out/libffcore.so")))
                Environment.SetEnvironmentVariable("FFCORE_NATIVE_PATH", Path.Combine(dir.FullName, "stubs/ffcore/out/libffcore.so"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The login mutates the returned client, and each test uses that signed-in client for all of
    /// its services.
    /// </summary>
    private static async Task<ApiClient> SignedInAsync()
    {
        // The value is thrown away; the property is read only for its effect, before
        // StubServer.Client() runs.
        _ = StubServer.Url;
        var api = StubServer.Client();
        await new AuthService(api).PasswordLoginAsync("tester", "test-pass-1");
        return api;
    }

    /// <summary>
    /// Uploads `size` zero bytes into the root folder of user 100001 and returns the pick code from
    /// the JSON reply. The name goes into the query unescaped, so callers pass plain file names.
    /// </summary>
    private static async Task<string> PutAsync(string name, int size)
    {
        using var http = new HttpClient();
        using var put = await http.PostAsync($"{StubServer.Url}/_admin/media/put?user_id=100001&parent=0&name={name}", new ByteArrayContent(new byte[size]));
        using var doc = JsonDocument.Parse(await put.Content.ReadAsStringAsync());
        return doc.RootElement.GetProperty("pick_code").GetString()!;
    }

    /// <summary>
    /// This field is static and shared, so each test assigns it before its first wait. A timeout
    /// then reports that test's engine state, error and position.
    /// </summary>
    private static Func<string>? Diag;

    /// <summary>
    /// Checks the condition up to 150 times, 100 ms apart, so the limit is roughly 15 seconds. It
    /// then checks once more inside the assertion so the last state decides the result.
    /// </summary>
    private static async Task Until(Func<bool> condition, string what)
    {
        for (var i = 0; i < 150 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition(), what + " " + Diag?.Invoke());
    }

    private sealed class Sink : IVideoFrameSink
    {
        /// <summary>
        /// Frames is incremented from the session thread and read from the test thread. It is
        /// volatile so the test sees recent counts.
        /// </summary>
        public volatile int Frames;
        public void PushFrame(VideoFrameData frame) => Frames++;
        public void SetVideoGravity(PlayerVideoGravity gravity) { }
        public void SetColorFilters(ColorEQ? filters) { }
        public void Clear() { }
    }

    /// <summary>
    /// The same sink serves as the frame target and as the value of the sink factory. Callbacks go
    /// through the Ui lock, and session work is started with Task.Run.
    /// </summary>
    private FFCoreVideoPlayerEngine Engine(Sink sink) =>
        new(() => new FFCoreVideoSession(), sink, () => sink, Ui, sessionRunner: a => Task.Run(a));

    private void Ui(Action action)
    {
        lock (_ui) action();
    }

    /// <summary>
    /// The two engine slots get separate engines that share one sink. The settings file sits in the
    /// per-test folder, so preferences never carry over between tests.
    /// </summary>
    private VideoPlayerViewModel VideoPlayer(ApiClient api, Sink sink) => new(
        new VideoPlayService(api), new MediaListService(api), new PlayHistoryService(api), new VideoSubtitleService(api),
        new FileService(api), new FamilyShareService(api), new ContactService(api), new DownloadService(api),
        Engine(sink), Engine(sink), new HttpMediaDownloader(), new LoopbackHlsMasterProxy(new TcpLoopbackHlsServer()),
        ExternalAssRendererFactories.TextFallback, new PlayerPreferencesStore(new SettingsStore(Path.Combine(_dir, "settings.json"))),
        () => "", () => "test", () => false, dispatch: Ui);

    [Fact]
    public async Task VideoOpensPlaysSeeksHoldsAndResumesWhereItStopped()
    {
        var api = await SignedInAsync();
        var pc = await PutAsync("movie.mp4", 200 * 1024);
        var sink = new Sink();
        var vm = VideoPlayer(api, sink);

        // The player's position must pass 0.5 s, not merely reach Playing. This proves that frames
        // are really advancing before the seek.
        Diag = () => $"{vm.EngineState} err={vm.ErrorMessage} t={vm.CurrentTime}";
        vm.Open(pc, "movie.mp4");
        await Until(() => vm.EngineState == EngineState.Playing && vm.CurrentTime > 0.5, "plays");
        Assert.True(sink.Frames > 0);
        // The wait requires 20.2 rather than 20, so it passes only after playback has moved on
        // from the seek target. The range check then confirms the player did not overshoot past
        // 22.
        vm.Seek(20);
        await Until(() => vm.CurrentTime >= 20.2, "seek lands");
        Assert.InRange(vm.CurrentTime, 20, 22);
        // The 300 ms settle lets any frame already in flight land before the position is sampled.
        // Over the next 700 ms the position must match `held` to one decimal place.
        vm.Pause();
        await Task.Delay(300);
        var held = vm.CurrentTime;
        await Task.Delay(700);
        Assert.Equal(held, vm.CurrentTime, 1);
        vm.Close();
        // The stored history is an integer, so it is compared with the truncated held position.
        // For example, a held time of 20.7 s must be reported as 20. `.Result` blocks inside the
        // polled condition.
        await Until(() => new PlayHistoryService(api).PlayHistoryAsync(pc, 1).Result == (int)held, "progress reported");

        // A fresh view model with a fresh sink shares only the server-side history, so resuming
        // within one second of `held` proves that Open reads that history back.
        var again = VideoPlayer(api, new Sink());
        again.Open(pc, "movie.mp4");
        await Until(() => again.EngineState == EngineState.Playing && again.CurrentTime >= held - 1, "resumes");
        Assert.NotNull(again.ResumeToast);
        again.Close();
    }

    [Fact]
    public async Task StarAndDeleteActOnTheEpisodeChosenFromThePlaylist()
    {
        var api = await SignedInAsync();
        using var http = new HttpClient();
        var list = new List<MediaListItem>();
        // Each upload's file_id (an integer in the reply) is turned into the string FileId. The
        // item and its pick code are then put into the playlist handed to Open.
        foreach (var name in new[] { "pick-ep01.mp4", "pick-ep02.mp4" })
        {
            using var put = await http.PostAsync($"{StubServer.Url}/_admin/media/put?user_id=100001&parent=0&name={name}", new ByteArrayContent(new byte[100 * 1024]));
            using var doc = JsonDocument.Parse(await put.Content.ReadAsStringAsync());
            var ids = doc.RootElement;
            list.Add(new MediaListItem { FileId = ids.GetProperty("file_id").GetInt64().ToString(), Name = name, PickCode = ids.GetProperty("pick_code").GetString()!, Size = 100 * 1024, PlayDuration = 25 });
        }
        var files = new FileService(api);
        var vm = VideoPlayer(api, new Sink());
        Diag = () => $"{vm.EngineState} err={vm.ErrorMessage} file={vm.FileName}";
        vm.Open(new FileItem { Id = list[0].FileId, ParentId = "0", Name = list[0].Name, IsFolder = false, Size = list[0].Size, Ext = "mp4", PickCode = list[0].PickCode }, list);
        await Until(() => vm.EngineState == EngineState.Playing, "first plays");

        vm.PlayItem(1);
        // `is not { IsCompleted: false }` holds when the task is null or finished. The star toggle
        // therefore runs only after the second episode's file properties have loaded.
        await Until(() => vm.FileName == list[1].Name && vm.EngineState == EngineState.Playing && vm.LastFilePropsTask is not { IsCompleted: false }, "second plays");
        vm.ToggleStar();
        // Polls the server until the second episode is starred. The next line checks that the
        // first episode, which was playing before, was left alone.
        await Until(() => files.FileInfoAsync(list[1].FileId).Result.IsStarred, "the playing episode is starred");
        Assert.False((await files.FileInfoAsync(list[0].FileId)).IsStarred);
        Assert.IsType<VideoPlayerViewModel.DeleteOutcome.Success>(await vm.DeleteCurrentAsync());
        // The admin node listing must have lost the deleted second episode and still hold the
        // first.
        var left = await http.GetStringAsync($"{StubServer.Url}/_admin/node?user_id=100001");
        Assert.DoesNotContain(list[1].Name, left);
        Assert.Contains(list[0].Name, left);
        vm.Close();
    }

    [Fact]
    public async Task ExpiredOriginLinkAsksForOneFreshLinkAndPlaysOn()
    {
        var api = await SignedInAsync();
        var pc = await PutAsync("origin.mkv", 200 * 1024);
        using var http = new HttpClient();
        (await http.PostAsync($"{StubServer.Url}/_admin/vip?user_id=100001&mark=1&name=VIP", null)).Dispose();
        try
        {
            var sink = new Sink();
            // Only this engine, placed in the second slot, is kept, and it is the one inspected
            // once the Origin definition is chosen.
            var ffmpeg = Engine(sink);
            var vm = new VideoPlayerViewModel(
                new VideoPlayService(api), new MediaListService(api), new PlayHistoryService(api), new VideoSubtitleService(api),
                new FileService(api), new FamilyShareService(api), new ContactService(api), new DownloadService(api),
                Engine(new Sink()), ffmpeg, new HttpMediaDownloader(), new LoopbackHlsMasterProxy(new TcpLoopbackHlsServer()),
                ExternalAssRendererFactories.TextFallback, new PlayerPreferencesStore(new SettingsStore(Path.Combine(_dir, "s.json"))),
                () => "", () => "test", () => false, dispatch: Ui);
            Diag = () => $"{vm.EngineState} err={vm.ErrorMessage} t={vm.CurrentTime}";
            vm.Open(pc, "origin.mkv");
            await Until(() => vm.EngineState == EngineState.Playing && vm.CurrentTime > 0.3, "plays");
            vm.SwitchDefinition(new DefinitionChoice.Origin());
            // The wrap below needs the engine's own callback to be installed first, so the wait
            // includes OnRequestFreshUrl being non-null.
            await Until(() => vm.CurrentDefinition is DefinitionChoice.Origin && vm.EngineState == EngineState.Playing && ffmpeg.OnRequestFreshUrl != null, "origin plays");
            var asked = 0;
            var inner = ffmpeg.OnRequestFreshUrl!;
            // The wrapper counts each request and then defers to the engine's own handler, so
            // playback behaves as before.
            ffmpeg.OnRequestFreshUrl = reason => { asked++; return inner(reason); };

            (await http.PostAsync($"{StubServer.Url}/_admin/media/expire", null)).Dispose();
            // The links are expired before the seek, so the seek is what meets the stale link.
            // Playing past 30.5 s with exactly one request shows that a single fresh link was
            // enough.
            vm.Seek(30);
            await Until(() => asked > 0 && vm.CurrentTime > 30.5 && vm.EngineState == EngineState.Playing, "plays on after the fresh link");

            Assert.Equal(1, asked);
            vm.Close();
        }
        finally
        {
            (await http.PostAsync($"{StubServer.Url}/_admin/vip?user_id=100001&mark=0", null)).Dispose();
        }
    }

    /// <summary>
    /// Nothing is played; each load is recorded and each seek counted. Play reports Playing at
    /// once, synchronously, through the state callback.
    /// </summary>
    private sealed class FakeAudioEngine : IAudioPlayerEngine
    {
        public readonly List<Uri> Loads = [];
        public int Seeks;
        public Action<double>? OnTimeChanged { get; set; }
        public Action<double>? OnDurationChanged { get; set; }
        public Action<AudioEngineState>? OnStateChanged { get; set; }
        public float Rate { get; set; }
        public float Volume { get; set; }
        /// <summary>
        /// Loads may arrive from threads other than the test thread, so the list is locked while it
        /// is added to.
        /// </summary>
        public void Load(Uri url, IReadOnlyDictionary<string, string> headers, double startAt) { lock (Loads) Loads.Add(url); }
        public void Play() => OnStateChanged?.Invoke(AudioEngineState.Playing.Instance);
        public void Pause() { }
        public void Seek(double seconds) => Seeks++;
        public void SetEqualizer(bool enabled, float preamp, IReadOnlyList<float> gains) { }
        public void TearDown() { }
    }

    /// <summary>
    /// Each case is mode, starting index and expected index over three tracks. ListLoop wraps from
    /// 2 to 0, and Sequential steps from 0 to 1 but stays on the last track. SingleLoop stays on 1
    /// and replays by seeking. Shuffle lands on 2 because randomDraw always returns 2.
    /// </summary>
    [Theory]
    [InlineData(AudioPlayMode.ListLoop, 2, 0)]
    [InlineData(AudioPlayMode.Sequential, 0, 1)]
    [InlineData(AudioPlayMode.Sequential, 2, 2)]
    [InlineData(AudioPlayMode.SingleLoop, 1, 1)]
    [InlineData(AudioPlayMode.Shuffle, 0, 2)]
    public async Task AudioEndedPlaysTheNextTrackOfThePlayMode(AudioPlayMode mode, int from, int expected)
    {
        var api = await SignedInAsync();
        var items = new List<FileItem>();
        for (var i = 0; i < 3; i++)
        {
            var name = $"track{i}.mp3";
            // The Ids are the loop counters, but each pick code is a real upload, so the loaded
            // URL can be matched against the track.
            items.Add(new FileItem { Id = i.ToString(), ParentId = "0", Name = name, IsFolder = false, Size = 4096, Ext = "mp3", PickCode = await PutAsync(name, 4096) });
        }
        var engine = new FakeAudioEngine();
        var vm = new AudioPlayerViewModel(new MusicService(api), new MusicInfoService(api), new PlayHistoryService(api),
            new FileService(api), new FamilyShareService(api), items, from, engine,
            new SettingsStore(Path.Combine(_dir, "audio.json")), () => "", () => "test", dispatch: Ui, randomDraw: _ => 2);
        vm.PlayMode = mode;

        Diag = () => $"{vm.EngineState} err={vm.ErrorMessage} toast={vm.Toast}";
        vm.OpenCurrent();
        await Until(() => engine.Loads.Count == 1, "first track loads");
        // The end of the track is raised inside the Ui lock, the same way a dispatched engine
        // callback would arrive.
        Ui(() => engine.OnStateChanged!(AudioEngineState.Ended.Instance));

        // When the index should not change, no second load ever comes, so a fixed 500 ms wait
        // gives any unwanted load or index change time to show.
        if (expected != from)
            await Until(() => engine.Loads.Count == 2, "next track loads");
        else
            await Task.Delay(500);
        Assert.Equal(expected, vm.CurrentIndex);
        // When the track is unchanged, the last load is still the first one, so its URL must name
        // the starting track.
        Assert.Contains(items[expected].PickCode!, engine.Loads[^1].AbsoluteUri);
        Assert.Equal(mode == AudioPlayMode.SingleLoop ? 1 : 0, engine.Seeks);
        vm.Close();
    }

    [Fact]
    public async Task DriveSubtitleBytesDownloadFromTheirDownloadAddress()
    {
        var api = await SignedInAsync();
        var info = await AppCrypto.NewDownloadService(api).FetchDownloadInfoAsync(await PutAsync("drive-sub.srt", 64));
        // Sends the CDN cookies as one Cookie header, with each pair written as name=value and
        // pairs joined by "; ".
        var cookie = string.Join("; ", info.CdnCookies.Select(kv => kv.Key + "=" + kv.Value));
        var data = await new HttpMediaDownloader().DownloadAsync(info.Url, new Dictionary<string, string> { ["Cookie"] = cookie });
        Assert.Equal(64, data.Length);
    }

    [Fact]
    public async Task MediaDownloadOfADeletedFileFailsInsteadOfReturningTheErrorBody()
    {
        var api = await SignedInAsync();
        using var http = new HttpClient();
        using var put = await http.PostAsync($"{StubServer.Url}/_admin/media/put?user_id=100001&parent=0&name=gone-sub.srt", new ByteArrayContent(new byte[64]));
        using var doc = JsonDocument.Parse(await put.Content.ReadAsStringAsync());
        // The download address is fetched before the delete. The stale address then reaches the
        // stub, and the downloader must throw rather than return the error reply as file bytes.
        var info = await AppCrypto.NewDownloadService(api).FetchDownloadInfoAsync(doc.RootElement.GetProperty("pick_code").GetString()!);
        await new FileService(api).DeleteAsync([doc.RootElement.GetProperty("file_id").GetInt64().ToString()]);
        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpMediaDownloader().DownloadAsync(info.Url, null));
    }

    /// <summary>
    /// Always succeeds with 188 bytes and counts its calls atomically, because prefetch may call it
    /// off the test thread.
    /// </summary>
    private sealed class FixedDownloader : IMediaDownloader
    {
        public int Calls;
        public Task<byte[]> DownloadAsync(Uri url, IReadOnlyDictionary<string, string>? headers, CancellationToken ct = default)
        {
            Interlocked.Increment(ref Calls);
            return Task.FromResult(new byte[188]);
        }
    }

    [Fact]
    public async Task HlsPrefetchBacksOffWhenTheCacheFolderIsGone()
    {
        var playlist = HlsMediaPlaylist.TryParse("#EXTM3U\n#EXT-X-TARGETDURATION:6\n#EXTINF:6,\n0.ts\n#EXT-X-ENDLIST\n", new Uri("http://127.0.0.1/v/index.m3u8"))!;
        var dir = Path.Combine(_dir, "hls");
        var waits = new List<TimeSpan>();
        var downloader = new FixedDownloader();
        using var session = new HlsSegmentCacheSession(dir, playlist, null, downloader, 1 << 20, (wait, _) =>
        {
            waits.Add(wait);
            return waits.Count < 3 ? Task.CompletedTask : throw new OperationCanceledException();
        });
        // The folder is removed after the session is created. Because the downloads themselves
        // succeed, every attempt fails only at the missing folder.
        Directory.Delete(dir, true);
        session.StartPrefetch();
        // Awaiting must not throw, so the cancellation from the wait delegate ends the prefetch
        // task normally.
        await session.PrefetchTask!;
        Assert.Equal(3, downloader.Calls);
        // The recorded waits must equal the session's own backoff list, entry for entry and in
        // order.
        Assert.Equal(HlsSegmentCacheSession.PrefetchFailureBackoffs, waits);
    }
}
