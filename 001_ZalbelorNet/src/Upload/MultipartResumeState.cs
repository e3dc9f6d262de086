namespace Zalbelor.Net.Upload;

/// <summary>可恢复的 OSS 分片上传会话。</summary>
public sealed record MultipartResumeState
{
    /// <summary>OSS 返回的会话标识。</summary>
    public required string UploadId { get; init; }

    /// <summary>OSS bucket。</summary>
    public required string Bucket { get; init; }

    /// <summary>服务端返回的对象名。</summary>
    public required string ObjectKey { get; init; }

    /// <summary>完成上传时提交的回调 DSL。</summary>
    public required string Callback { get; init; }

    /// <summary>完成上传回调需要的 x:* 参数。</summary>
    public required string CallbackVar { get; init; }

    /// <summary>每个 OSS 分片的大小。</summary>
    public required long PartSize { get; init; }

    /// <summary>文件大小；未知时为 -1。</summary>
    public long FileSize { get; init; } = -1;

    /// <summary>已经成功上传的分片及 ETag。</summary>
    public required IReadOnlyList<CompletedPart> Parts { get; init; }

    /// <summary>OSS 返回的已完成分片。</summary>
    public sealed record CompletedPart(int PartNumber, string ETag);
}
