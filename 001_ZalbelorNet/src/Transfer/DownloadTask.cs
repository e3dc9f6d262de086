/*
 * Defines the saved state of a download task and its byte-range segments, plus TransferStore,
 * which keeps task lists in a SQLite record store keyed by task Id, with a downloads.json path
 * also passed in. Records are immutable and changed through `with` copies. On load, tasks that
 * were in progress are reset: running or waiting ones become paused. Preparing ones become failed
 * and are also returned in a separate list. The reset is not written back, so callers must Save to
 * keep it.
 */
namespace Zalbelor.Net.Transfer;

using System.Diagnostics.CodeAnalysis;
using Storage;
using Video;

public sealed record DownloadTaskState
{
    public required string Id { get; init; } // 任务 ID
    public string? PickCode { get; init; }
    public required string FileName { get; init; }
    public required long TotalBytes { get; init; }
    public string? ExpectedSha1 { get; init; }
    public SubtitleDownloadSource? SubtitleSource { get; init; }
    public long ReceivedBytes { get; init; }
    public Status TaskStatus { get; init; } = Status.Waiting;
    public required string DestinationPath { get; init; }
    public string? ErrorMessage { get; init; }
    public int? ErrorCode { get; init; }
    public string? ErrorKind { get; init; }
    public bool Cancelling { get; init; }
    public bool Failed { get; init; }
    public bool Completed { get; init; }
    public DateTime? AttentionEndTime { get; init; }
    public required DateTime AddedAt { get; init; }
    public IReadOnlyList<DownloadSegment> Segments { get; init; } = [];

    // 文件夹下载归属；为空则表示普通文件任务
    public string? GroupId { get; init; }
    public string? GroupName { get; init; }
    public string? RelativePath { get; init; }
    public bool NeedsNameResolution { get; init; }

    /// <summary>
    /// 文件夹下载占位任务。
    /// </summary>
    public bool IsFolderPlaceholder => Id.StartsWith("__folder_download__", StringComparison.Ordinal)
        && GroupId is not null
        && RelativePath is null;

    /// <summary>
    /// A fraction of the total, so 250 of 1000 bytes gives 0.25; a total of zero or less gives 0
    /// rather than dividing by zero.
    /// </summary>
    public double Progress => TotalBytes <= 0 ? 0.0 : (double)ReceivedBytes / TotalBytes;

    public enum Status
    {
        Preparing,
        Waiting,
        Running,
        Paused,
        Completed,
        Failed,
        Canceled,
    }

}

public sealed record DownloadSegment
{
    public required int Index { get; init; }
    public required long Start { get; init; }
    public required long End { get; init; }
    public long Received { get; init; }

    public int Id => Index;
    /// <summary>
    /// Start and End are inclusive: Start 0 and End 999 give Length 1000, and End below Start means
    /// an empty segment.
    /// </summary>
    public long Length => End < Start ? 0 : End - Start + 1;
    /// <summary>
    /// An empty segment (End below Start) never counts as complete, however many bytes it has
    /// received.
    /// </summary>
    public bool IsComplete => End >= Start && Received >= Length;
    /// <summary>
    /// The file position for the next byte: Start 1000 with 200 received writes at 1200.
    /// </summary>
    public long WriteOffset => Start + Received;
}

public sealed class TransferStore : IDisposable
{
    private readonly SqliteRecordStore<DownloadTaskState> _store;
    private readonly Func<DateTime> _clock;

    public TransferStore(string directory, Func<DateTime>? clock = null, Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        _store = new SqliteRecordStore<DownloadTaskState>(
            System.IO.Path.Combine(directory, "downloads.sqlite3"),
            t => t.Id,
            legacyJsonPath: System.IO.Path.Combine(directory, "downloads.json"),
            logger: logger);
        // The clock can be injected, for example by tests; otherwise it is UTC now, and Now()
        // exposes it.
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    internal DateTime Now() => _clock();
    public void Save(IReadOnlyList<DownloadTaskState> tasks) => _store.Save(tasks);
    public Task SaveAndWaitAsync(IReadOnlyList<DownloadTaskState> tasks) => _store.SaveAndWaitAsync(tasks);

    internal sealed record LoadResult(List<DownloadTaskState> Tasks, List<DownloadTaskState> InterruptedPreparingTasks);

    internal LoadResult LoadWithRecoveryInfo()
    {
        var tasks = _store.Load();
        var interrupted = new List<DownloadTaskState>();
        for (int i = 0; i < tasks.Count; i++)
        {
            var task = tasks[i];
            // Running/waiting tasks restart paused.
            if (task.TaskStatus is DownloadTaskState.Status.Running or DownloadTaskState.Status.Waiting)
                tasks[i] = task with { TaskStatus = DownloadTaskState.Status.Paused };
            else if (task.TaskStatus == DownloadTaskState.Status.Preparing)
            {
                // The error message says the file-list computation was interrupted; the same
                // failed copy goes into both lists.
                var failed = task with { TaskStatus = DownloadTaskState.Status.Failed, ErrorMessage = "文件列表计算中断" };
                tasks[i] = failed;
                interrupted.Add(failed);
            }
        }
        // Paused, Completed, Failed and Canceled tasks pass through unchanged.
        return new LoadResult(tasks, interrupted);
    }

    /// <summary>
    /// Drops the list of interrupted preparing tasks, which only LoadWithRecoveryInfo returns.
    /// </summary>
    public List<DownloadTaskState> Load() => LoadWithRecoveryInfo().Tasks;

    /// <summary>
    /// Static: flushes every store of this record type, not only this instance's.
    /// </summary>
    public static void FlushForTesting() => SqliteRecordStore<DownloadTaskState>.FlushAllForTesting();

    public void Dispose() => _store.Dispose();
}
