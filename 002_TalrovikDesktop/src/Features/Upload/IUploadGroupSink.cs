/*
 * Drives one upload group, identified by a string id, through its stages. Items are enqueued under
 * the id as ready, preparing or already failed. A preparation delegate runs under a token and
 * reports success as a bool. Later calls use the same id to activate with a path-to-target map,
 * fail with a message, seal, query existence or suspension, or find a member by source path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Upload;

namespace Talrovik.Desktop.Features.Upload;

/// <summary>
/// 上传文件夹/多选（一次拖放 → 一个组）推进入口。
/// </summary>
public interface IUploadGroupSink
{
    Task<bool> RunPreparationAsync(string groupId, Func<CancellationToken, Task<bool>> prepare, CancellationToken ct);
    bool HasGroup(string groupId);
    bool IsGroupSuspended(string groupId);
    void EnqueueGroup(IReadOnlyList<UploadItem> items, string groupId, string groupName);
    void EnqueuePreparingGroup(IReadOnlyList<UploadItem> items, string groupId, string groupName);
    void EnqueueFailedGroup(IReadOnlyList<UploadItem> items, string groupId, string groupName, string message);
    void ActivatePreparing(string groupId, IReadOnlyDictionary<string, string> targetByPath);
    void FailPreparing(string groupId, string message);
    void SealGroup(string groupId);
    UploadGroupMemberState FindMember(string sourcePath, string groupId);
}
