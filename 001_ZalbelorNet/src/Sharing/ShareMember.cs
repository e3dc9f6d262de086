using System;

namespace Zalbelor.Net.Sharing;

/// <summary>
/// 家庭共享成员，含创建者和被添加成员。
/// </summary>
/// <param name="UserId">成员用户 ID。</param>
/// <param name="DisplayUid">显示用 UID。</param>
/// <param name="UserName">成员昵称。</param>
/// <param name="Face">成员头像 URL。</param>
/// <param name="Role">成员角色：创建者 / 普通成员。</param>
/// <param name="Privileges">成员权限（参见 <see cref="SharePrivilege"/>）。</param>
public sealed record ShareMember(
    string UserId,
    string DisplayUid,
    string UserName,
    Uri Face,
    ShareMemberRole Role,
    SharePrivilege Privileges)
{
    /// <summary>
    /// 获取成员用户 ID（别名，等同 <see cref="UserId"/>）。
    /// </summary>
    public string Id => UserId;

    /// <summary>
    /// 获取一个值，指示此成员是否为创建者。
    /// </summary>
    public bool IsCreator => Role == ShareMemberRole.Creator;
}
