/*
 * Holds a response body as raw bytes together with its content-type string.
 */
namespace Talrovik.Desktop.Features.Player;

public readonly record struct HlsLoopbackResponse(byte[] Body, string ContentType);
