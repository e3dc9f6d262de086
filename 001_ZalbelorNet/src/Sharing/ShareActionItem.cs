namespace Zalbelor.Net.Sharing;

/// <summary>
/// 分享动态列表 (<c>webapi/share/action</c>) 中的单条记录。
/// </summary>
/// <param name="Id">动态记录 ID（用作分页 cursor）。</param>
/// <param name="UserId">触发动态的用户 UID。</param>
/// <param name="UserName">触发动态的用户名。</param>
/// <param name="Face">触发动态的用户头像。</param>
/// <param name="Detail">动态描述文本。</param>
/// <param name="CreateTime">动态时间；未知时为 <c>null</c>。</param>
public sealed record ShareActionItem(string Id, string UserId, string UserName, Uri? Face, string Detail, DateTime? CreateTime);
