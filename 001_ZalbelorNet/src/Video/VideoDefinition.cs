namespace Zalbelor.Net.Video;

/// <summary>
/// Represents a video stream quality definition, combining the bitrate value
/// with the human-readable name and the <c>vdi</c> index.
/// </summary>
/// <param name="Bitrate">The <c>bitrate</c> value.</param>
/// <param name="Name">Human-readable definition, e.g. <c>4K</c>, <c>1080P</c>, <c>720P</c>.</param>
/// <param name="Vdi">The <c>vdi</c> index, or <c>null</c> when there is none.</param>
public readonly record struct VideoDefinition(int Bitrate, string Name, int? Vdi);
