using System;

namespace Zalbelor.Net.Sharing;

/// <summary>
/// 家庭共享条目，支持“我的共享”（ShareKind.Mine）与“收到的共享”（ShareKind.Received）两个列表。
/// </summary>
/// <param name="ShareId">共享 ID。</param>
/// <param name="ShareUid">共享发起者 UID。</param>
/// <param name="ShareFid">被共享文件/目录 CID。</param>
/// <param name="ShareState">共享状态。</param>
/// <param name="ShareUserName">共享用户昵称。</param>
/// <param name="ShareUserAvatar">共享用户头像地址。</param>
/// <param name="JoinTime">加入共享的时间。</param>
/// <param name="FileName">被共享文件/目录名。</param>
/// <param name="PickCode">被共享文件/目录 PickCode。</param>
/// <param name="FileType">文件分类。</param>
/// <param name="ShareKind">条目类别：“我的共享”或“收到的共享”。</param>
/// <param name="FileCount">文件总数。</param>
/// <param name="TotalSize">文件总大小，单位：字节。</param>
public sealed record FamilyShareItem(
    string ShareId,
    string ShareUid,
    string ShareFid,
    int ShareState,
    string ShareUserName,
    Uri ShareUserAvatar,
    DateTime? JoinTime,
    string FileName,
    string PickCode,
    string FileType,
    FamilyShareKind ShareKind,
    int FileCount,
    long TotalSize)
{
    /// <summary>
    /// 获取共享 ID（别名，等同 <see cref="ShareId"/>）。
    /// </summary>
    public string Id => ShareId;

    /// <summary>
    /// 获取一个值，指示此共享是否由当前账号发起（即“我的共享”条目）。
    /// </summary>
    public bool IsCreator => ShareKind == FamilyShareKind.Mine;
}
