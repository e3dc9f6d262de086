using Zalbelor.Net.Sharing;
using System;

namespace Talrovik.Desktop.Features.Share;

/// <summary>Captured request to manage an existing link.</summary>
public sealed record ShareManageRequest(ShareSnapshot Existing);

/// <summary>Captured request to apply a new expiry to an existing link.</summary>
public sealed record ShareRenewRequest(ShareSnapshot Link)
{
    /// <summary>
    /// Where the sharing terms live. It is one static Uri shared by every renew request and not
    /// part of record equality. It is parsed on first use of the type, so a malformed string fails
    /// type initialization.
    /// </summary>
    public static Uri ProtocolUrl { get; } = new("https://cdnres.115.com/site/static/plug/public_share/protocol_share.html");
}


/// <summary>Traffic state after a guest-side action.</summary>
public sealed record GuestTrafficPrompt(bool Exhausted);

/// <summary>Confirmation copy for a share action.</summary>
public sealed record ShareConfirm(string Title, string Message, string ConfirmText, bool IsError);

/// <summary>One per-row action, with an optional confirmation.</summary>
public sealed record ShareRowAction(ShareRowActionKind Kind, string Title, bool IsDanger = false, ShareConfirm? Confirm = null);
