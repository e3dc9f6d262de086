using System.Text.Json.Serialization;

namespace Zalbelor.Net.Upload;

/// <summary>保存一个上传任务的可恢复状态。</summary>
public sealed record UploadTaskState
{
    /// <summary>任务状态枚举。</summary>
    public enum Status
    {
        /// <summary>正在构建任务快照。</summary>
        Preparing,
        /// <summary>等待开始上传。</summary>
        Waiting,
        /// <summary>正在计算待上传文件的哈希。</summary>
        Hashing,
        /// <summary>正在上传。</summary>
        Running,
        /// <summary>用户暂停了本任务。</summary>
        Paused,
        /// <summary>任务失败，ErrorMessage 保存失败原因。</summary>
        Failed,
        /// <summary>任务上传完成。</summary>
        Completed,
        /// <summary>任务已取消。</summary>
        Canceled,
    }

    /// <summary>内部唯一稳定主键；多个任务即使文件相同也不能共享。</summary>
    public required string Id { get; init; }
    /// <summary>远端文件名。</summary>
    public required string FileName { get; init; }

    /// <summary>源文件书签。</summary>
    public byte[] SourceBookmark {init; get;} = [];

    /// <summary>源文件路径。</summary>
    public required string SourcePath { get; init; }

    /// <summary>目标计划中的直接父目录。</summary>
    public required string TargetDirectoryId { get; init; }
    /// <summary>文件总大小。</summary>
    public required long TotalBytes { get; init; }
    /// <summary>已经完成的大小。</summary>
    public long SentBytes { get; init; }
    /// <summary>当前状态；持久化时要与进度、pickcode 和 Resume 保持一致。</summary>
    public Status TaskStatus { get; init; } = Status.Waiting;

    /// <summary>失败原因。</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>服务端秒传标识。</summary>
    public string? PickCode { get; init; }

    /// <summary>分片上传状态。</summary>
    public MultipartResumeState? Resume { get; init; }

    /// <summary>加入任务时间。</summary>
    public required DateTime AddedAt { get; init; }

    /// <summary>分组标识。</summary>
    public string? GroupId { get; init; }

    /// <summary>分组的显示名。</summary>
    public string? GroupName { get; init; }

    /// <summary>相对路径。</summary>
    public string? RelativePath { get; init; }

    /// <summary>账户中上传目录的绝对路径。</summary>
    public string? UploadPath { get; init; }
    /// <summary>远端上传目录标识。</summary>
    public string? ResultCid { get; init; }

    /// <summary>分享上传完成后返回的分享标识。</summary>
    public string? ShareId { get; init; }


    /// <summary>进度比例。</summary>
    public double Progress => TotalBytes <= 0 ? 0 : (double)SentBytes / TotalBytes;

}
