using System;

namespace Zalbelor.Net.Sharing
{
    /// <summary>
    /// 表示分享的摘要信息。
    /// </summary>
    /// <param name="SnapId">分享的唯一标识（snap id）。</param>
    /// <param name="Title">分享标题。</param>
    /// <param name="FileSize">分享总大小。</param>
    /// <param name="ShareState">分享状态。</param>
    /// <param name="HasReceiveCode">是否设置了接收密码（receive code）。</param>
    /// <param name="FileCategory">文件分类标识。</param>
    /// <param name="IsPermanent">是否为永久分享。</param>
    /// <param name="ExpireTime">分享过期时间；可能为 <see langword="null"/>。</param>
    public sealed record ShareSnapInfo(
        string SnapId,
        string Title,
        long FileSize,
        int ShareState,
        bool HasReceiveCode,
        int FileCategory,
        bool IsPermanent,
        DateTime? ExpireTime);
}
