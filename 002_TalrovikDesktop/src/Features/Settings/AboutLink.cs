/*
 * Immutable pairing of a display title with a link address.
 */
namespace Talrovik.Desktop.Features.Settings;

public sealed record AboutLink(string Title, Uri Url);
