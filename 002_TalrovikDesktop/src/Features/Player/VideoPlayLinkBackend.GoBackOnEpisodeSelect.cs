/*
 * Defines two retry stages; None is zero, so default values start there.
 */
namespace Talrovik.Desktop.Features.Player;

internal enum OriginRetryStage
{
    None = 0,
    Refreshed = 1,
}
