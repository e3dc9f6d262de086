using Avalonia.Controls;
using Talrovik.Desktop.Features.Player;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>
/// Plays a live photo's clip in the viewer's video host (read through <c>sink</c>, null until the view
/// exists) with a fresh video engine per clip; the engine's Ended state raises DidReachEnd on the UI.
/// </summary>
public sealed class LivePhotoPlayer(Func<ContentControl?> sink, Func<IVideoPlayerEngine> engineFactory, Action<Action> postToUi) : ILivePhotoPlayer
{
    private IVideoPlayerEngine? _engine;

    public event EventHandler? DidReachEnd;

    public void Play(LivePhotoAsset asset)
    {
        StopPlayback();
        if (sink() is not { } host) return;
        var engine = engineFactory();
        _engine = engine;
        host.Content = engine.CreateVideoView();
        host.RenderTransform = new Avalonia.Media.RotateTransform(asset.RotationDegrees);
        engine.OnStateChanged = state =>
        {
            if (state == EngineState.Ended) postToUi(() => { if (_engine == engine) DidReachEnd?.Invoke(this, EventArgs.Empty); });
        };
        engine.Load(asset.VideoUrl, null, 0);
        engine.Play();
    }

    public void StopPlayback()
    {
        if (_engine is not { } engine) return;
        _engine = null;
        engine.OnStateChanged = null;
        engine.TearDown();
        if (sink() is { } host) host.Content = null;
    }
}
