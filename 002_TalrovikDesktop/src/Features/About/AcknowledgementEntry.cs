/*
 * Holds one acknowledgement entry and builds its bulleted display text.
 */
namespace Talrovik.Desktop.Features.About;

public sealed record AcknowledgementEntry(
    string Name,
    string Version,
    string Copyright,
    string License)
{
    /// <summary>
    /// An empty Version is left out, giving "• Name" with no trailing space.
    /// </summary>
    public string DisplayName => Version.Length == 0 ? "• " + Name : "• " + Name + " " + Version;
}
