/*
 * Immutable message carrying TargetCid when a share receive completes.
 */
namespace Talrovik.Desktop;

public sealed record ShareReceiveDidCompleteMessage(string TargetCid);
