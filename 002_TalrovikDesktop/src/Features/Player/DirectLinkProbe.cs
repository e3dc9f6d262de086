/*
 * Defines the verdict categories for a direct media link and the interface that probes such a URL
 * with optional request headers and cancellation.
 */
using System.Threading.Channels;

namespace Talrovik.Desktop.Features.Player;

/// <summary>Result of probing a direct media link.</summary>
public enum DirectLinkVerdict
{
    Unknown,
    Usable,
    AntiLeech,
    Throttled,
    Network,
}

public interface IDirectLinkProbe
{
    /// <summary>
    /// The probe returns a DirectLinkProbeResult rather than a bare verdict.
    /// </summary>
    Task<DirectLinkProbeResult> ProbeAsync(
        Uri url, IReadOnlyDictionary<string, string>? headers, CancellationToken ct);
}
