namespace Talrovik.Desktop.Features.Player;

/// <summary>Playback order of the video playlist.</summary>
public enum PlayMode
{
    /// <summary>
    /// SingleOnce plays one item and stops.
    /// </summary>
    ListSequential,
    SingleLoop,
    ListLoop,
    SingleOnce,
}

/// <summary>
/// HLS streams or origin files decoded by FFmpeg.
/// </summary>
internal enum PlaybackKind
{
    Hls,
    OriginFFmpeg,
}

/// <summary>Which C runtime's errno numbering applies.</summary>
internal enum LibcErrnoTable
{
    /// <summary>
    /// errno values differ between C runtimes, so the same number can mean different errors.
    /// </summary>
    Glibc,
    Bsd,
    Ucrt,
}

/// <summary>
/// Panels that open at the side of the player.
/// </summary>
public enum PlayerSidePanel
{
    Subtitle,
    Playlist,
    More,
}

/// <summary>Action resolved from a key-down in the video player.</summary>
public enum VideoShortcutAction
{
    None,
    TogglePlay,
    /// <summary>
    /// Seek steps of 5 and 10 seconds in each direction.
    /// </summary>
    SeekBackward5,
    SeekForward5,
    SeekBackward10,
    SeekForward10,
    VolumeUp,
    VolumeDown,
    ToggleMute,
    ToggleFullScreen,
    PlayNext,
    PlayPrevious,
    PlayFirst,
    PlayLast,
    /// <summary>
    /// Step one frame at a time.
    /// </summary>
    StepFramePrevious,
    StepFrameNext,
    RateDown,
    RateUp,
    /// <summary>
    /// Jumps to a position given as a percentage of the duration.
    /// </summary>
    SeekToPercent,
    ToggleSubtitle,
    ToggleShortcutHelp,
    /// <summary>
    /// Escape undoes one level, such as closing a panel or leaving full screen.
    /// </summary>
    EscapeStep,
}
