namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Saves playback progress before the app terminates.
/// </summary>
public interface IPlaybackProgressFlushable
{
    /// <summary>
    /// Awaited at termination, so the progress write finishes before the app exits.
    /// </summary>
    Task FlushProgressForTerminationAsync();
}
