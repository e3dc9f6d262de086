namespace Zalbelor.Net.Sharing;

/// <summary>
/// 批量发送分享邀请 (<c>webapi/share/send_invite_msg</c>) 的结果。
/// </summary>
/// <param name="SentCount">成功发送数量。</param>
/// <param name="FailedUids">发送失败的 UID 列表。</param>
public sealed record SendInviteResult(int SentCount, IReadOnlyList<string> FailedUids);
