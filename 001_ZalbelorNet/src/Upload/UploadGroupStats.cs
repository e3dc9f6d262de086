using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;

namespace Zalbelor.Net.Upload;

/// <summary>
/// Running tally for one upload group. Call Add once per member, then Apply on each later change of
/// that member, so counts and byte totals are updated by increments.
/// </summary>
public sealed class UploadGroupStats
{
	/// <summary> Members attached and counted; equals the sum of the status count fields below. </summary>
	public int MemberCount { get; private set; }
	public int PreparingCount { get; private set; }
	public int WaitingCount { get; private set; }
	public int HashingCount { get; private set; }
	public int RunningCount { get; private set; }
	public int PausedCount { get; private set; }
	public int CompletedCount { get; private set; }
	public int FailedCount { get; private set; }

	/// <summary> Sum of each counted member’s <see cref="UploadTaskState.TotalBytes"/>. </summary>
	public long TotalBytes { get; private set; }
	/// <summary> Sum of each counted member’s <see cref="UploadTaskState.SentBytes"/>. </summary>
	public long DoneBytes { get; private set; }

	/// <summary> Earliest <see cref="UploadTaskState.AddedAt"/> among counted members; null while none is counted. </summary>
	public DateTime? MinAdded { get; private set; }
	/// <summary> The first counted member’s non-null <see cref="UploadTaskState.GroupName"/>. </summary>
	public string? GroupName { get; private set; }

	/// <summary> The first counted member’s <see cref="UploadTaskState.SourcePath"/>. </summary>
	public string? FirstSourcePath { get; private set; }
	/// <summary> The first member’s '/'-segment count of its relative path (1 when it has none). </summary>
	public int FirstRelDepth { get; private set; } = 1;
	public string? MemberError { get; private set; }
	/// <summary>Upload context of the latest added member that has an upload path (null if none).</summary>
	public string? RootTargetDirectoryId { get; private set; }
	public string? RootShareId { get; private set; }

	/// <summary>Waiting, Hashing, Running, or Paused.</summary>
	public bool HasActiveish => WaitingCount + HashingCount + RunningCount + PausedCount > 0;
	/// <summary>Waiting, Hashing, or Running.</summary>
	public bool InProgress => WaitingCount + HashingCount + RunningCount > 0;
	/// <summary>
	/// This needs at least one member, so an empty group is never all completed.
	/// </summary>
	public bool AllCompleted => MemberCount > 0 && CompletedCount == MemberCount;
	/// <summary>All members Paused or Completed.</summary>
	public bool AllPausedOrDone => MemberCount > 0 && PausedCount + CompletedCount == MemberCount;

	internal UploadGroupStats Clone() => new()
	{
		MemberCount = MemberCount,
		PreparingCount = PreparingCount,
		WaitingCount = WaitingCount,
		HashingCount = HashingCount,
		RunningCount = RunningCount,
		PausedCount = PausedCount,
		CompletedCount = CompletedCount,
		FailedCount = FailedCount,
		TotalBytes = TotalBytes,
		DoneBytes = DoneBytes,
		MinAdded = MinAdded,
		GroupName = GroupName,
		FirstSourcePath = FirstSourcePath,
		FirstRelDepth = FirstRelDepth,
		MemberError = MemberError,
		RootTargetDirectoryId = RootTargetDirectoryId,
		RootShareId = RootShareId,
	};

	/// <summary>
	/// A status outside these cases changes no counter, but Add still increments MemberCount for
	/// it.
	/// </summary>
	internal void Count(UploadTaskState.Status status, int delta)
	{
		switch (status)
		{
			case UploadTaskState.Status.Preparing: PreparingCount += delta; break;
			case UploadTaskState.Status.Waiting: WaitingCount += delta; break;
			case UploadTaskState.Status.Hashing: HashingCount += delta; break;
			case UploadTaskState.Status.Running: RunningCount += delta; break;
			case UploadTaskState.Status.Paused: PausedCount += delta; break;
			case UploadTaskState.Status.Completed: CompletedCount += delta; break;
			case UploadTaskState.Status.Failed: FailedCount += delta; break;
		}
	}

	internal void Add(UploadTaskState t)
	{
		MemberCount++;
		Count(t.TaskStatus, 1);
		// Keeps the earlier of the two times, so 10:00 and 09:30 give 09:30.
		MinAdded = MinAdded is { } m ? (m < t.AddedAt ? m : t.AddedAt) : t.AddedAt;
		// The first member with a name names the group.
		GroupName ??= t.GroupName;
		TotalBytes += t.TotalBytes;
		DoneBytes += t.SentBytes;
		// Path identity is the first member added.
		if (FirstSourcePath == null)
		{
			FirstSourcePath = t.SourcePath;
			// "a/b/c.txt" gives 3, and a null path gives 1.
			FirstRelDepth = t.RelativePath?.Split('/').Length ?? 1;
		}
		if (t.UploadPath != null)
		{
			// Unlike GroupName, the latest member with an upload path wins.
			RootTargetDirectoryId = t.TargetDirectoryId;
			RootShareId = t.ShareId;
		}
		if (t is { TaskStatus: UploadTaskState.Status.Failed, ErrorMessage: { } e })
			MemberError ??= e;
	}

	internal void Apply(UploadTaskState before, UploadTaskState after)
	{
		if (before.TaskStatus != after.TaskStatus)
		{
			Count(before.TaskStatus, -1);
			Count(after.TaskStatus, 1);
			// A member turning Failed sets the latest error.
			if (after.TaskStatus == UploadTaskState.Status.Failed)
				MemberError = after.ErrorMessage;
		}
		// These deltas assume before is exactly the state last counted. Any other snapshot makes
		// the totals drift.
		TotalBytes += after.TotalBytes - before.TotalBytes;
		DoneBytes += after.SentBytes - before.SentBytes;
	}
}
