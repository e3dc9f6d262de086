using System;

namespace Zalbelor.Net.Sharing
{
    /// <summary>
    /// 表示分享的拥有者信息（用户ID、用户名和头像）。
    /// </summary>
    /// <param name="UserId">拥有者的用户 ID。</param>
    /// <param name="UserName">拥有者的显示名称。</param>
    /// <param name="Face">拥有者的头像地址。</param>
    public sealed record ShareOwner(string UserId, string UserName, Uri Face);
}
