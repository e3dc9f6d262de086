using System;

namespace Zalbelor.Net.Sharing
{
    /// <summary>
    /// 表示一条跳转下载记录的数据结构。
    /// </summary>
    /// <param name="ShareCode">分享码。</param>
    /// <param name="FileName">文件名。</param>
    /// <param name="FileSize">文件大小（原始字符串）。</param>
    /// <param name="FileType">文件类型描述。</param>
    /// <param name="DownloadTime">记录中的下载时间字符串。</param>
    /// <param name="ShareUrl">分享页面的URL。</param>
    public sealed record SkipDownRecord(
        string ShareCode,
        string FileName,
        string FileSize,
        string FileType,
        string DownloadTime,
        string ShareUrl)
    {
        /// <summary>
        /// 获取此记录的唯一标识符（基于创建时的GUID）。
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
    }
}
