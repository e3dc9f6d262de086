namespace Talrovik.Desktop.Features.Player;

public abstract record EngineState
{
    /// <summary>
    /// The private constructor closes the hierarchy, so only nested records can derive and these
    /// are all the states.
    /// </summary>
    private EngineState() { }

    public static readonly EngineState Idle = new IdleState();
    public static readonly EngineState Loading = new LoadingState();
    public static readonly EngineState Playing = new PlayingState();
    public static readonly EngineState Paused = new PausedState();
    public static readonly EngineState Buffering = new BufferingState();
    public static readonly EngineState Ended = new EndedState();
    /// <summary>
    /// Failed is the only public case; two instances are equal when their Messages match.
    /// </summary>
    public sealed record Failed(string Message) : EngineState;
    private sealed record IdleState : EngineState;
    private sealed record LoadingState : EngineState;
    private sealed record PlayingState : EngineState;
    private sealed record PausedState : EngineState;
    private sealed record BufferingState : EngineState;
    private sealed record EndedState : EngineState;
}
/// <summary>
/// A size in pixels.
/// </summary>
public readonly record struct PixelSize(double Width, double Height)
{
    /// <summary>
    /// default(PixelSize) also equals Zero, since record struct equality compares Width and Height.
    /// </summary>
    public static readonly PixelSize Zero = new PixelSize(0, 0);
}
/// <summary>
/// A video chapter marker; Start and End in seconds.
/// </summary>
public readonly record struct EngineChapter(double Start, double End, string Title);

/// <summary>
/// One embedded subtitle track; text tracks vs bitmap tracks.
/// </summary>
public readonly record struct EngineSubtitleTrack(string Title, bool IsBitmap);
