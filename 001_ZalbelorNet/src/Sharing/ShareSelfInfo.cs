namespace Zalbelor.Net.Sharing;

/// <summary>
/// 分享中“我自己”在成员列表里的权限信息。
/// </summary>
/// <param name="NoticeOn">是否开启新成员加入通知。</param>
/// <param name="Role">当前账号的角色。</param>
/// <param name="Privileges">当前账号的权限位。</param>
/// <param name="JoinTime">加入时间；未知时为 <c>null</c>。</param>
public sealed record ShareSelfInfo(bool NoticeOn, ShareMemberRole Role, SharePrivilege Privileges, DateTime? JoinTime);
