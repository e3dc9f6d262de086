using System.Collections.Generic;

namespace Zalbelor.Net.Sharing;

/// <summary>
/// 分享快照的一页结果。
/// </summary>
public sealed record ShareSnapPage(
    ShareOwner Owner,
    ShareSnapInfo Info,
    IReadOnlyList<ShareDetailFile> Files,
    int TotalCount);
