namespace Talrovik.Desktop.Features.Player;

/// <summary>A cached span between two playback positions.</summary>
public readonly record struct CachedRange(double Start, double End);
