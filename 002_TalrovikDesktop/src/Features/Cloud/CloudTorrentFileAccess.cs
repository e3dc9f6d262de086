/*
 * Reads a local file's bytes straight from disk and uploads a file through the injected
 * UploadService. Either upload outcome is reduced to its pickcode string. Arguments are
 * null-checked before any I/O starts.
 */
using Zalbelor.Net.Upload;

namespace Talrovik.Desktop.Features.Cloud;

/// <summary>
/// <see cref="ICloudTorrentFileAccess"/> 的默认实现：读取本地文件、把本地文件上传到 115 网盘，
/// 上传委派给 Zalbelor.Net 的 <see cref="UploadService"/>。
/// </summary>
public sealed class CloudTorrentFileAccess : ICloudTorrentFileAccess
{
    private readonly UploadService _uploads;

    public CloudTorrentFileAccess(UploadService uploads)
    {
        ArgumentNullException.ThrowIfNull(uploads);
        _uploads = uploads;
    }

    /// <inheritdoc />
    public Task<byte[]> ReadAllBytesAsync(string filePath, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        return File.ReadAllBytesAsync(filePath, ct);
    }

    /// <inheritdoc />
    public async Task<string> UploadAsync(
        string filePath, string fileName, string targetDirectoryId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(filePath);
        ArgumentNullException.ThrowIfNull(fileName);
        ArgumentNullException.ThrowIfNull(targetDirectoryId);

        // ConfigureAwait(false) lets the continuation resume off the caller's context; the mapping
        // that follows needs nothing from that context.
        UploadOutcome outcome = await _uploads
            .UploadAsync(filePath, fileName, targetDirectoryId, ct: ct)
            .ConfigureAwait(false);
        // Instant and Uploaded outcomes both yield a pickcode, so callers get the same string
        // whichever path the upload took. Any other outcome type throws
        // ArgumentOutOfRangeException.
        return PickCodeOf(outcome);
    }

    /// <summary>从上传结果中取出 pickcode；未识别的分支视为编程错误。</summary>
    internal static string PickCodeOf(UploadOutcome outcome) => outcome switch
    {
        UploadOutcome.Instant instant => instant.PickCode,
        UploadOutcome.Uploaded uploaded => uploaded.PickCode,
        _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "未知的上传结果分支。"),
    };
}
