using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Talrovik.Desktop.Features.Player;

namespace Talrovik.Tests;

/// <summary>FFCoreVideoPlayerEngine over the ffcore stand-in (stubs/ffcore/out), reading from a 127.0.0.1 server.</summary>
public class PlayerTests
{
    [ModuleInitializer]
    internal static void UseStandIn()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "stubs/ffcore/out/libffcore.so")))
                Environment.SetEnvironmentVariable("FFCORE_NATIVE_PATH", Path.Combine(dir.FullName, "stubs/ffcore/out/libffcore.so"));
    }

    private sealed class Sink : IVideoFrameSink
    {
        public volatile int Frames;
        public void PushFrame(VideoFrameData frame) => Frames++;
        public void SetVideoGravity(PlayerVideoGravity gravity) { }
        public void SetColorFilters(ColorEQ? filters) { }
        public void Clear() { }
    }

    /// <summary>Answers 403 for paths starting with /expired, the bytes otherwise.</summary>
    private static (string Base, HttpListener Listener) Serve()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var ctx = await listener.GetContextAsync();
                ctx.Response.StatusCode = ctx.Request.Url!.AbsolutePath.StartsWith("/expired") ? 403 : 200;
                if (ctx.Response.StatusCode == 200) await ctx.Response.OutputStream.WriteAsync(new byte[64 * 1024]);
                ctx.Response.Close();
            }
        });
        return ($"http://127.0.0.1:{port}", listener);
    }

    private static FFCoreVideoPlayerEngine NewEngine(Sink sink) =>
        new(() => new FFCoreVideoSession(), sink, () => sink, a => { lock (sink) a(); });

    [Fact]
    public async Task PlaysSeeksAndHoldsWhilePaused()
    {
        var (url, listener) = Serve();
        using var _ = listener;
        var sink = new Sink();
        var engine = NewEngine(sink);
        var states = new List<EngineState>();
        engine.OnStateChanged = states.Add;

        engine.Load(new Uri(url + "/clip.mp4?duration=30"), null, 0);
        await engine.LoadTask;
        await Task.Delay(1000);
        Assert.Contains(EngineState.Playing, states);
        Assert.InRange(engine.Position, 0.5, 2);
        Assert.True(sink.Frames > 10);

        engine.Seek(20);
        await Task.Delay(400);
        Assert.InRange(engine.LastFramePts, 20, 21);

        engine.Pause();
        await Task.Delay(200);
        var held = engine.Position;
        await Task.Delay(500);
        Assert.Equal(held, engine.Position, 2);
        engine.TearDown();
    }

    [Fact]
    public async Task A403AsksForOneFreshLinkAndPlaysIt()
    {
        var (url, listener) = Serve();
        using var _ = listener;
        var sink = new Sink();
        var engine = NewEngine(sink);
        var asked = 0;
        engine.OnRequestFreshUrl = _ => { asked++; return url + "/fresh.mp4?duration=30"; };

        engine.Load(new Uri(url + "/expired.mp4?duration=30"), null, 0);
        await engine.LoadTask;
        await Task.Delay(500);

        Assert.Equal(1, asked);
        Assert.True(engine.RecentNetwork403);
        Assert.True(engine.Position > 0);
        engine.TearDown();
    }
}
