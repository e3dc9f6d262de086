/*
 * Names every per-row share action, including paired on/off toggles.
 */
namespace Talrovik.Desktop.Features.Share;

public enum ShareRowActionKind
{
    Copy,
    Renew,
    Cancel,
    Activate,
    Delete,
    AutoRenewOff,
    AutoRenewOn,
    ChangeCode,
    LongTerm,
    ResetReceive,
    SkipOff,
    SkipOn,
}
