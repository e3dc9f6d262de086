/*
 * Keeps running per-group aggregates of download task states: a count per status, counts and byte
 * totals for real (non-placeholder) members, earliest add times, and first-seen names, paths and
 * errors. Add folds in one member while loading, and Apply folds in one before/after change of an
 * already counted member, so totals move by difference instead of rescanning members. Folder
 * placeholders count toward MemberCount and the status counters but never toward real counts or
 * bytes. Clone returns a copy that later updates to the original do not touch.
 */
using System;

namespace Zalbelor.Net.Transfer;

/// <summary>
/// 健康聚合不下钻真实成员：50万路径时按成员数加载即为重大故障。
/// 枚举次数在加载期 O(成员)，事件期在 DownloadState 锁内增量更新。
/// </summary>
public sealed class DownloadGroupStats
{
    public int MemberCount { get; private set; }
    public int PreparingCount { get; private set; }
    public int WaitingCount { get; private set; }
    public int RunningCount { get; private set; }
    public int PausedCount { get; private set; }
    public int CompletedCount { get; private set; }
    public int FailedCount { get; private set; }
    public int RealCount { get; private set; }
    public int RealCompleted { get; private set; }
    public int RealRunning { get; private set; }
    public long TotalBytes { get; private set; }
    public long DoneBytes { get; private set; }
    public DateTime? MinAddedReal { get; private set; }
    public DateTime? MinAddedAll { get; private set; }
    public string? GroupName { get; private set; }
    public string? FirstRealDest { get; private set; }
    /// <summary>
    /// Starts at 1, which is also the depth used when the first real member has no RelativePath.
    /// </summary>
    public int FirstRealRelDepth { get; private set; } = 1;
    public string? PlaceholderError { get; private set; }
    public DateTime? PlaceholderAdded { get; private set; }
    public string? PlaceholderDest { get; private set; }
    public string? MemberError { get; private set; }
    /// <summary>
    /// True while any member, placeholder or real, is preparing, waiting, running or paused.
    /// </summary>
    public bool HasActiveish => PreparingCount + WaitingCount + RunningCount + PausedCount > 0;

    /// <summary>
    /// Copies each property into a new instance; all values are immutable strings, numbers or
    /// DateTimes, so the copy shares no mutable state with the original.
    /// </summary>
    internal DownloadGroupStats Clone() => new()
    {
        MemberCount = MemberCount,
        PreparingCount = PreparingCount,
        WaitingCount = WaitingCount,
        RunningCount = RunningCount,
        PausedCount = PausedCount,
        CompletedCount = CompletedCount,
        FailedCount = FailedCount,
        RealCount = RealCount,
        RealCompleted = RealCompleted,
        RealRunning = RealRunning,
        TotalBytes = TotalBytes,
        DoneBytes = DoneBytes,
        MinAddedReal = MinAddedReal,
        MinAddedAll = MinAddedAll,
        GroupName = GroupName,
        FirstRealDest = FirstRealDest,
        FirstRealRelDepth = FirstRealRelDepth,
        PlaceholderError = PlaceholderError,
        PlaceholderAdded = PlaceholderAdded,
        PlaceholderDest = PlaceholderDest,
        MemberError = MemberError,
    };
    /// <summary>
    /// False for an empty group; placeholders count as members, so an uncompleted placeholder also
    /// keeps this false.
    /// </summary>
    public bool AllCompleted => MemberCount > 0 && CompletedCount == MemberCount;
    /// <summary>
    /// With 3 members, 1 paused and 2 completed, this is true; one failed or running member makes
    /// it false.
    /// </summary>
    public bool AllPausedOrDone => MemberCount > 0 && PausedCount + CompletedCount == MemberCount;

    /// <summary>
    /// Delta is +1 or -1 from the callers; a status not matched by any case leaves every counter
    /// unchanged.
    /// </summary>
    internal void Count(DownloadTaskState.Status status, int delta)
    {
        switch (status)
        {
            case DownloadTaskState.Status.Preparing: PreparingCount += delta; break;
            case DownloadTaskState.Status.Waiting: WaitingCount += delta; break;
            case DownloadTaskState.Status.Running: RunningCount += delta; break;
            case DownloadTaskState.Status.Paused: PausedCount += delta; break;
            case DownloadTaskState.Status.Completed: CompletedCount += delta; break;
            case DownloadTaskState.Status.Failed: FailedCount += delta; break;
        }
    }

    internal void Add(DownloadTaskState t)
    {
        MemberCount++;
        Count(t.TaskStatus, +1);
        // Keeps the stored time only if it is strictly earlier, so a tie replaces it with an equal
        // value.
        MinAddedAll = MinAddedAll is { } a && a < t.AddedAt ? a : t.AddedAt;
        // The first member with a non-null group name sets it, and later names are ignored.
        GroupName ??= t.GroupName;
        // Placeholders record only their first error, add time and destination, then return before
        // any real counter or byte total changes.
        if (t.IsFolderPlaceholder)
        {
            PlaceholderError ??= t.ErrorMessage;
            PlaceholderAdded ??= t.AddedAt;
            PlaceholderDest ??= t.DestinationPath;
            return;
        }
        RealCount++;
        if (t.TaskStatus == DownloadTaskState.Status.Completed) RealCompleted++;
        if (t.TaskStatus == DownloadTaskState.Status.Running) RealRunning++;
        // Only the first failed real member's message is kept during loading.
        if (t.TaskStatus == DownloadTaskState.Status.Failed) MemberError ??= t.ErrorMessage;
        TotalBytes += t.TotalBytes;
        DoneBytes += t.ReceivedBytes;
        MinAddedReal = MinAddedReal is { } b && b < t.AddedAt ? b : t.AddedAt;
        // The first real member added fixes the sample path and depth; its RelativePath
        // "a/b/c.txt" splits into 3 parts, giving depth 3.
        if (FirstRealDest is null)
        {
            FirstRealDest = t.DestinationPath;
            FirstRealRelDepth = t.RelativePath?.Split('/').Length ?? 1;
        }
    }

    /// <summary>
    /// Before and after must be two states of the same member that was already counted through Add;
    /// nothing here changes MemberCount or the earliest add times.
    /// </summary>
    internal void Apply(DownloadTaskState before, DownloadTaskState after)
    {
        // For Running to Completed, RunningCount drops by 1 and CompletedCount rises by 1;
        // unchanged status leaves the counters alone.
        if (before.TaskStatus != after.TaskStatus)
        {
            Count(before.TaskStatus, -1);
            Count(after.TaskStatus, +1);
        }
        // Unlike Add, a placeholder's latest error and destination overwrite the stored ones,
        // while PlaceholderAdded keeps its first value.
        if (after.IsFolderPlaceholder)
        {
            PlaceholderError = after.ErrorMessage;
            PlaceholderDest = after.DestinationPath;
            return;
        }
        // Real members track only the completed and running transitions; other statuses are
        // covered by the per-status counters above.
        if (before.TaskStatus != after.TaskStatus)
        {
            if (before.TaskStatus == DownloadTaskState.Status.Completed) RealCompleted--;
            if (after.TaskStatus == DownloadTaskState.Status.Completed) RealCompleted++;
            if (before.TaskStatus == DownloadTaskState.Status.Running) RealRunning--;
            if (after.TaskStatus == DownloadTaskState.Status.Running) RealRunning++;
            // Here the newest failing member's message replaces MemberError, unlike the first-wins
            // rule in Add.
            if (after.TaskStatus == DownloadTaskState.Status.Failed) MemberError = after.ErrorMessage;
        }
        // Bytes move by difference: received 400 before and 1000 after adds 600 to DoneBytes.
        TotalBytes += after.TotalBytes - before.TotalBytes;
        DoneBytes += after.ReceivedBytes - before.ReceivedBytes;
    }
}
