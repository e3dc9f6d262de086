using System.Collections.Generic;

namespace Zalbelor.Net.Sharing
{
    /// <summary>
    /// 表示一页跳转下载记录的数据结构，包括分页信息与记录列表。
    /// </summary>
    /// <param name="Total">总记录数。</param>
    /// <param name="TotalSize">总大小（字符串形式）。</param>
    /// <param name="TotalPages">总页数。</param>
    /// <param name="Records">本页的跳转下载记录列表。</param>
    public sealed record SkipDownDetailsPage(
        int Total,
        string TotalSize,
        int TotalPages,
        IReadOnlyList<SkipDownRecord> Records);
}
