using System;

namespace Zalbelor.Net.Sharing;

/// <summary>
/// 分享链接信息。
/// </summary>
/// <param name="ShareId">共享 ID。</param>
/// <param name="ShareUid">分享方 UID。</param>
/// <param name="ShareFid">共享文件/目录 CID。</param>
/// <param name="CreateTime">共享创建时间。</param>
/// <param name="FileName">共享文件/目录名。</param>
/// <param name="FileCount">文件总数。</param>
/// <param name="CountLimit">文件数量限制。</param>
public sealed record ShareInfo(
    string ShareId,
    string ShareUid,
    string ShareFid,
    DateTime? CreateTime,
    string FileName,
    int FileCount,
    int CountLimit);
