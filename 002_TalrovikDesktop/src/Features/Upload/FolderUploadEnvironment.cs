/*
 * Adapts an UploadEngine to IUploadGroupSink by forwarding group calls unchanged, and answers
 * suspension and member queries by reading the engine's GroupStats and Tasks at call time. The
 * adapter keeps no state of its own. FolderUploadEnvironment bundles the sink with the delegates
 * and optional services a folder upload flow calls, so tests can inject each piece.
 */
using Zalbelor.Net.Upload;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Upload;

/// <summary>任务组看板所需的最小成员状态；测试注入无需构造完整 UploadTaskState。</summary>
public sealed record UploadGroupMemberState(string? ResultCid, UploadTaskState.Status Status);

public sealed class UploadEngineGroupSink(UploadEngine engine) : IUploadGroupSink
{
    /// <summary>
    /// Rejecting a null engine here lets every forwarding member use it without checks.
    /// </summary>
    private readonly UploadEngine _engine = engine ?? throw new ArgumentNullException(nameof(engine));

    public Task<bool> RunPreparationAsync(string groupId,
        Func<CancellationToken, Task<bool>> prepare, CancellationToken ct)
        => _engine.RunGroupPreparationAsync(groupId, prepare, ct);
    public bool HasGroup(string groupId) => _engine.GroupStats.ContainsKey(groupId);
    /// <summary>
    /// A group counts as suspended only if it exists, has at least one paused task, and has none
    /// preparing, waiting, hashing or running. For example, PausedCount 2 with RunningCount 1 gives
    /// false, and an unknown group id gives false.
    /// </summary>
    public bool IsGroupSuspended(string groupId)
        => _engine.GroupStats.TryGetValue(groupId, out UploadGroupStats s)
           && s.PausedCount > 0 && s.PreparingCount + s.WaitingCount + s.HashingCount + s.RunningCount == 0;
    public void EnqueueGroup(IReadOnlyList<UploadItem> items, string groupId, string groupName)
        => _engine.EnqueueGroup(items, groupId, groupName);
    public void EnqueuePreparingGroup(IReadOnlyList<UploadItem> items, string groupId, string groupName)
        => _engine.EnqueuePreparingGroup(items, groupId, groupName);
    public void EnqueueFailedGroup(IReadOnlyList<UploadItem> items, string groupId,
        string groupName, string message)
        => _engine.EnqueueFailedGroup(items, groupId, groupName, message);
    public void ActivatePreparing(string groupId, IReadOnlyDictionary<string, string> targetByPath)
        => _engine.ActivatePreparing(groupId, targetByPath);
    public void FailPreparing(string groupId, string message) => _engine.FailPreparing(groupId, message);
    public void SealGroup(string groupId) => _engine.SealGroup(groupId);
    public UploadGroupMemberState? FindMember(string sourcePath, string groupId)
    {
        // The source path is compared ordinally, so matching is case-sensitive. If several tasks
        // match, the first one in Tasks wins. If none match, the result is null, and only its
        // result CID and status are copied out.
        UploadTaskState? t = _engine.Tasks.FirstOrDefault(x =>
            string.Equals(x.SourcePath, sourcePath, StringComparison.Ordinal) && x.GroupId == groupId);
        return t is null ? null : new UploadGroupMemberState(t.ResultCid, t.TaskStatus);
    }
}

/// <summary>
/// 文件夹上传流程所依赖的运行环境。
/// </summary>
public sealed record FolderUploadEnvironment
{
    public required IUploadGroupSink Engine { get; init; }
    public required Func<string, string, CancellationToken, Task<string>> CreateFolder { get; init; }
    public required Func<string, int, int, CancellationToken,
        Task<(IReadOnlyList<(string Name, string Cid)> Folders, int Total)>> ListChildFolders { get; init; }
    /// <summary>
    /// The serial gate and the suspension check are optional and may be left null.
    /// </summary>
    public FolderUploadSerialGate? SerialQueue { get; init; }
    public Func<string, bool>? IsGroupSuspended { get; init; }
    public required Func<string, string, CancellationToken, Task<string?>> FindChildFolder { get; init; }
    public Func<string, CancellationToken, Task<int?>>? ParentDepth { get; init; }
    public Func<long, MembershipGuideConfig> UploadSizeGuide { get; init; }
    public Func<long, CancellationToken, Task<MembershipGuideConfig?>> EnsureSpace { get; init; }
    public Action<MembershipGuideConfig> PresentGuide { get; init; }
    public Action<string, bool> ShowToast { get; init; }
    public Func<string, UploadFolderScanner.ScanResult> Scan { get; init; }
    public Func<string, bool> IsFileFiltered { get; init; }
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; }
    public Func<string> NewGroupId { get; init; }
}
