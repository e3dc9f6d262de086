/*
 * Round-trip tests for UploadEngine and DownloadEngine against the stub server. Each test writes
 * random files into its own temporary folder, which Dispose deletes, and signs in. It then
 * enqueues transfers and polls task state with Until until each transfer completes or fails. Speed
 * limits slow transfers enough to pause, restart or expire links mid-way, and are then lifted so
 * the transfer finishes. Success is judged by comparing SHA-1 hashes of the source and downloaded
 * files, and by the engines' reported state.
 */
using System.Security.Cryptography;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Crypto;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Upload;

namespace Zalbelor.Net.Tests;

/// <summary>Uploads and downloads through UploadEngine / DownloadEngine against the stub server.</summary>
public class TransferTests : IDisposable
{
    /// <summary>
    /// One CryptoServices instance supplies the token, Ec115, signature and M115 providers for
    /// every upload and download service in the class.
    /// </summary>
    private static readonly CryptoServices Crypto = CryptoServices.Create();
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder and
    /// its engine state folders inside it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("transfer-tests").FullName;

    public TransferTests() => _ = StubServer.Url;

    public void Dispose() => Directory.Delete(_dir, true);

    private static async Task<ApiClient> SignedInAsync()
    {
        var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        return client;
    }

    /// <summary>
    /// PartSize is 1 &lt;&lt; 20 = 1,048,576 bytes and MultipartThreshold is 2 &lt;&lt; 20 =
    /// 2,097,152 bytes. The 300,000-byte files stay under the threshold, while the 3, 4 and 6 MiB
    /// files exceed it.
    /// </summary>
    private static UploadService Uploads(ApiClient client) =>
        new(client, Crypto.TokenProvider, Crypto.Ec115, Crypto.SigProvider) { AppId = 100, AppKey = "", AppVersion = "1.0.0", PartSize = 1 << 20, MultipartThreshold = 2 << 20 };

    /// <summary>
    /// Fills the file with random bytes, so separately generated files differ.
    /// SameBytesUploadInstantly copies one file to get identical content.
    /// </summary>
    private string RandomFile(string name, int size)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    /// <summary>
    /// Hashes the whole file to uppercase hex, so equal hashes mean the downloaded bytes match the
    /// source.
    /// </summary>
    private static string Sha1(string path) => Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// Checks every 50 ms, allowing seconds * 20 tries. The default of 20 seconds gives 400 tries,
    /// and seconds = 2 gives 40 tries, about 2 seconds, before the assert fails with "timed out".
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 20)
    {
        for (var i = 0; !condition(); i++)
        {
            Assert.True(i < seconds * 20, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Uses a state folder named after the file and returns the task once it completes or fails,
    /// without asserting which. Callers then take its PickCode.
    /// </summary>
    private async Task<UploadTaskState> UploadAsync(ApiClient client, string path)
    {
        using var engine = new UploadEngine(Uploads(client), Path.Combine(_dir, "up-" + Path.GetFileName(path)));
        engine.Enqueue([path], "0", null);
        await Until(() => engine.Tasks[0].TaskStatus is UploadTaskState.Status.Completed or UploadTaskState.Status.Failed);
        return engine.Tasks[0];
    }

    /// <summary>
    /// Each caller passes its own state folder name. Reusing the same name, as the restart test
    /// does, lets a second engine load the first one's saved tasks.
    /// </summary>
    private DownloadEngine Downloads(ApiClient client, string state) =>
        new(new DownloadService(client, Crypto.M115, Crypto.Ec115), Path.Combine(_dir, state))
        {
            IntegrityCheckEnabled = true, MaxConcurrent = 2, HttpRetryBaseDelay = TimeSpan.FromMilliseconds(50),
        };

    [Fact]
    public async Task UploadPausedAndResumedThenDownloadPausedAndResumedIsByteIdentical()
    {
        using var client = await SignedInAsync();
        // 6 << 20 = 6,291,456 bytes at a 3 MiB/s limit takes about 2 seconds, which leaves time to
        // pause once the first part is recorded.
        var source = RandomFile("big.bin", 6 << 20);
        using (var up = new UploadEngine(Uploads(client), Path.Combine(_dir, "up")) { SpeedLimitBytesPerSec = 3 << 20 })
        {
            up.Enqueue([source], "0", null);
            var id = up.Tasks[0].Id;
            await Until(() => up.GetTask(id)!.Resume?.Parts.Count >= 1);
            up.Pause([id]);
            Assert.Equal(UploadTaskState.Status.Paused, up.GetTask(id)!.TaskStatus);
            // The limit is lifted before resuming, so the rest of the upload is not held back.
            up.SpeedLimitBytesPerSec = 0;
            up.Resume([id]);
            await Until(() => up.GetTask(id)!.TaskStatus is UploadTaskState.Status.Completed or UploadTaskState.Status.Failed);
            var uploaded = up.GetTask(id)!;
            Assert.Equal(UploadTaskState.Status.Completed, uploaded.TaskStatus);

            using var down = Downloads(client, "down");
            down.SpeedLimitBytesPerSec = 2 << 20;
            var target = Path.Combine(_dir, "out");
            // The download is addressed by the PickCode the finished upload reported, and it is
            // written as big.bin under the out folder.
            down.Enqueue(uploaded.PickCode!, "big.bin", uploaded.TotalBytes, target);
            await Until(() => down.GetTask(uploaded.PickCode!)!.ReceivedBytes > 0);
            down.Pause(uploaded.PickCode!);
            Assert.Equal(DownloadTaskState.Status.Paused, down.GetTask(uploaded.PickCode!)!.TaskStatus);
            down.SpeedLimitBytesPerSec = 0;
            down.Resume(uploaded.PickCode!);
            await Until(() => down.GetTask(uploaded.PickCode!)!.TaskStatus is DownloadTaskState.Status.Completed or DownloadTaskState.Status.Failed);
            Assert.Equal(DownloadTaskState.Status.Completed, down.GetTask(uploaded.PickCode!)!.TaskStatus);
            Assert.Equal(Sha1(source), Sha1(Path.Combine(target, "big.bin")));
        }
    }

    [Fact]
    public async Task SameBytesUploadInstantly()
    {
        using var client = await SignedInAsync();
        var first = RandomFile("a.bin", 300_000);
        var copy = Path.Combine(_dir, "b.bin");
        File.Copy(first, copy);
        await UploadAsync(client, first);

        // The copy is uploaded directly through UploadService instead of the engine, so the
        // returned outcome type can be checked.
        var outcome = await Uploads(client).UploadAsync(copy, "b.bin", "0");

        Assert.IsType<UploadOutcome.Instant>(outcome);
    }

    [Fact]
    public async Task DownloadRestoredAfterEngineRestartCompletes()
    {
        using var client = await SignedInAsync();
        var source = RandomFile("restart.bin", 3 << 20);
        var pickCode = (await UploadAsync(client, source)).PickCode!;
        var target = Path.Combine(_dir, "out");
        // At 1 MiB/s, the 3 MiB download is still running when state is saved, and then the engine
        // is disposed.
        using (var first = Downloads(client, "restart"))
        {
            first.SpeedLimitBytesPerSec = 1 << 20;
            first.Enqueue(pickCode, "restart.bin", 3 << 20, target);
            await Until(() => first.GetTask(pickCode)!.ReceivedBytes > 0);
            await first.SaveForApplicationExitAsync();
        }

        // Same state folder as the first engine, so the task comes back Paused with the bytes it
        // had already received.
        using var second = Downloads(client, "restart");
        var restored = second.GetTask(pickCode)!;
        Assert.Equal(DownloadTaskState.Status.Paused, restored.TaskStatus);
        Assert.True(restored.ReceivedBytes > 0);
        second.Resume(pickCode);
        await Until(() => second.GetTask(pickCode)!.TaskStatus is DownloadTaskState.Status.Completed or DownloadTaskState.Status.Failed);
        Assert.Equal(Sha1(source), Sha1(Path.Combine(target, "restart.bin")));
    }

    [Fact]
    public async Task AWebRequestWithNoSizeTakesTheNameAndSizeFromItsAddress()
    {
        using var client = await SignedInAsync();
        var source = RandomFile("web.bin", 300_000);
        var pickCode = (await UploadAsync(client, source)).PickCode!;
        var target = Path.Combine(_dir, "out");
        using var engine = Downloads(client, "web");
        // FileSize is 0 and FileName is only the pick code. With ResolveNameOnStart set, the test
        // expects the engine to fetch the real name web.bin and the size of 300,000 bytes.
        engine.EnqueueBatch([new DownloadRequest { PickCode = pickCode, FileName = pickCode, FileSize = 0, DestinationDirectory = target, ResolveNameOnStart = true }], null, null, true);

        await Until(() => engine.GetTask(pickCode)!.TaskStatus is DownloadTaskState.Status.Completed or DownloadTaskState.Status.Failed);

        Assert.Equal(300_000, engine.GetTask(pickCode)!.TotalBytes);
        Assert.Equal(Sha1(source), Sha1(Path.Combine(target, "web.bin")));
    }

    [Fact]
    public async Task ExpiredLinkIsRefreshedAndTheDownloadCompletes()
    {
        using var client = await SignedInAsync();
        var source = RandomFile("expire.bin", 2 << 20);
        var pickCode = (await UploadAsync(client, source)).PickCode!;
        var target = Path.Combine(_dir, "out");
        using var engine = Downloads(client, "expire");
        engine.SpeedLimitBytesPerSec = 1 << 20;
        engine.Enqueue(pickCode, "expire.bin", 2 << 20, target);
        // The download is paused after some bytes, so its cached address exists before the server
        // expires it.
        await Until(() => engine.GetTask(pickCode)!.ReceivedBytes > 0);
        engine.Pause(pickCode);
        // The cached address has expired on the server: the CDN answers 403.
        await StubServer.AdminAsync(HttpMethod.Post, "/_admin/transfer/expire-links");
        engine.SpeedLimitBytesPerSec = 0;
        // Completing after resume shows that a fresh address was fetched after the expired one was
        // refused.
        engine.Resume(pickCode);

        await Until(() => engine.GetTask(pickCode)!.TaskStatus is DownloadTaskState.Status.Completed or DownloadTaskState.Status.Failed);

        Assert.Equal(DownloadTaskState.Status.Completed, engine.GetTask(pickCode)!.TaskStatus);
        Assert.Equal(Sha1(source), Sha1(Path.Combine(target, "expire.bin")));
    }

    [Fact]
    public async Task AFileDownloadedAgainWhileItsFinishedTaskIsListedArrivesAgain()
    {
        using var client = await SignedInAsync();
        var source = RandomFile("again.bin", 300_000);
        var pickCode = (await UploadAsync(client, source)).PickCode!;
        var target = Path.Combine(_dir, "out");
        using var engine = Downloads(client, "again");
        // The file is deleted after each round, so the second round must fetch it again even
        // though the finished task from round one is still listed.
        for (var round = 0; round < 2; round++)
        {
            engine.Enqueue(pickCode, "again.bin", 300_000, target);
            await Until(() => engine.GetTask(pickCode)!.TaskStatus is DownloadTaskState.Status.Completed or DownloadTaskState.Status.Failed);
            Assert.Equal(Sha1(source), Sha1(Path.Combine(target, "again.bin")));
            File.Delete(Path.Combine(target, "again.bin"));
        }
    }

    [Fact]
    public async Task UploadRestoredAfterEngineRestartContinuesFromItsParts()
    {
        using var client = await SignedInAsync();
        var source = RandomFile("resume.bin", 4 << 20);
        var state = Path.Combine(_dir, "up-restart");
        string id;
        // At 2 MiB/s, the 4 MiB upload records at least one part before PrepareForTerminationAsync
        // saves state.
        using (var first = new UploadEngine(Uploads(client), state) { SpeedLimitBytesPerSec = 2 << 20 })
        {
            first.Enqueue([source], "0", null);
            id = first.Tasks[0].Id;
            await Until(() => first.GetTask(id)!.Resume?.Parts.Count >= 1);
            await first.PrepareForTerminationAsync();
        }

        // The 512 << 10 = 524,288 B/s limit keeps the resumed upload slow, so PropertyChanged
        // fires many times while it runs.
        using var second = new UploadEngine(Uploads(client), state) { SpeedLimitBytesPerSec = 512 << 10 };
        var restored = second.GetTask(id)!;
        Assert.Equal(UploadTaskState.Status.Paused, restored.TaskStatus);
        Assert.NotEmpty(restored.Resume!.Parts);
        var sentAtResume = new List<long>();
        // Records SentBytes on every change. Each sample must be at least 1,048,576, one part's
        // size, so the count never restarts from zero.
        second.PropertyChanged += (_, _) => sentAtResume.Add(second.GetTask(id)?.SentBytes ?? 0);
        second.Resume([id]);
        await Until(() => second.GetTask(id)!.TaskStatus is UploadTaskState.Status.Completed or UploadTaskState.Status.Failed);
        // The parts sent before the restart are not sent again.
        Assert.All(sentAtResume, sent => Assert.True(sent >= 1 << 20));
        Assert.Equal(UploadTaskState.Status.Completed, second.GetTask(id)!.TaskStatus);
    }

    [Fact]
    public async Task UploadsRunningTogetherShareOneSpeedLimitThatFollowsItsSetting()
    {
        using var client = await SignedInAsync();
        // 256 << 10 = 262,144 bytes per second is shared by both uploads, so the bound below is 4
        // * 262,144 = 1,048,576 bytes over the 3-second window.
        using var up = new UploadEngine(Uploads(client), Path.Combine(_dir, "up-limit")) { SpeedLimitBytesPerSec = 256 << 10 };
        up.Enqueue([RandomFile("limit-a.bin", 2000 << 10), RandomFile("limit-b.bin", 2000 << 10)], "0", null);
        long Sent() => up.Tasks.Sum(t => t.SentBytes);
        // Measuring starts only after both uploads have sent bytes, so both are competing for the
        // limit.
        await Until(() => up.Tasks.All(t => t.SentBytes > 0));
        var before = Sent();
        await Task.Delay(3000);
        // Three seconds at 256 KiB/s for both together, plus at most one second's allowance.
        Assert.InRange(Sent() - before, 1, 4 * (256 << 10));
        // With the limit lifted, the remaining bytes of both 2,048,000-byte files must finish
        // within 2 seconds, which is 40 polls.
        up.SpeedLimitBytesPerSec = 0;
        await Until(() => up.Tasks.All(t => t.TaskStatus == UploadTaskState.Status.Completed), 2);
    }

    [Fact]
    public async Task BatchProgressFollowsTheBytesOfARunningUploadBetweenParts()
    {
        using var client = await SignedInAsync();
        var source = RandomFile("batch.bin", 4 << 20);
        using var up = new UploadEngine(Uploads(client), Path.Combine(_dir, "up-batch")) { SpeedLimitBytesPerSec = 1 << 20 };
        up.Enqueue([source], "0", null);
        // sent % 1,048,576 != 0 means the upload is part-way through a part. The batch's DoneBytes
        // must equal that exact count, not the last part boundary.
        var id = up.Tasks[0].Id;
        // Mid-part, the batch the floating ball shows holds the same bytes as the transfer list.
        await Until(() => up.GetTask(id)!.SentBytes is var sent && sent % (1 << 20) != 0 && up.BatchProgress.DoneBytes == sent);
        // The batch total equals the single file's size, 4 << 20 = 4,194,304 bytes.
        Assert.Equal(4 << 20, up.BatchProgress.TotalBytes);
    }
}
