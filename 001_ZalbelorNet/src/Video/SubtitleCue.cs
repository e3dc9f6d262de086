namespace Zalbelor.Net.Video;

/// <summary>One timed text subtitle cue (seconds).</summary>
public sealed record SubtitleCue(double Start, double End, string Text);
