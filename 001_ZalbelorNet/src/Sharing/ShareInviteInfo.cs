namespace Zalbelor.Net.Sharing;

/// <summary>
/// 分享邀请入口信息 (<c>webapi/share/invite_url</c>)。
/// </summary>
/// <param name="InviteUrl">短链邀请 URL。</param>
/// <param name="InviteCode">邀请码。</param>
/// <param name="ShareId">分享 ID。</param>
/// <param name="FileName">分享文件名。</param>
/// <param name="InviterName">邀请人昵称。</param>
/// <param name="InviterFace">邀请人头像 URL。</param>
/// <param name="Joined">当前会话用户是否已通过该邀请加入分享。</param>
public sealed record ShareInviteInfo(string InviteUrl, string InviteCode, string ShareId, string FileName, string InviterName, Uri? InviterFace, bool Joined, string WechatLink);
