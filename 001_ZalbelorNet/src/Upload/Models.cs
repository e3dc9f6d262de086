using System.Text.Json.Serialization;

namespace Zalbelor.Net.Upload;

/// <summary>Result of an upload initialisation.</summary>
public abstract record InitUploadResult
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so Instant and NeedUpload are
    /// the only possible init results. Code matching on the type has just these two shapes to
    /// handle. A new shape must be added here as a nested record.
    /// </summary>
    private InitUploadResult()
    {
    }

    /// <summary>The file was already stored on the account — no bytes need to move.</summary>
    /// <param name="FileId">Server-assigned file id.</param>
    /// <param name="PickCode">
    /// The pick-code — the file's stable content address. Included in both <see cref="Instant"/> and <see cref="NeedUpload"/>.
    /// </param>
    public sealed record Instant(
        string FileId,
        string PickCode)
        : InitUploadResult;

    /// <summary>
    /// Bytes need to be uploaded to OSS.
    /// </summary>
    /// <param name="Bucket">OSS bucket name.</param>
    /// <param name="ObjectKey">OSS object key.</param>
    /// <param name="Callback">Callback for OSS on completion.</param>
    /// <param name="CallbackVar">Callback variables.</param>
    /// <param name="PickCode">
    /// The pick-code — the file's stable content address. Parallel to <see cref="Instant.PickCode"/>.
    /// </param>
    public sealed record NeedUpload(
        string Bucket,
        string ObjectKey,
        string Callback,
        string CallbackVar,
        string PickCode) : InitUploadResult;
}

/// <summary>Terminal result of an upload operation.</summary>
/// <remarks>
/// Two distinct shapes for the two success outcomes of 妙传 (<see cref="Instant"/>) and
/// upload (<see cref="Uploaded"/>).
/// </remarks>
public abstract record UploadOutcome
{
    /// <summary>
    /// Closed the same way: only Instant and Uploaded can derive. Every outcome therefore carries a
    /// pick-code, whether or not bytes moved.
    /// </summary>
    private UploadOutcome()
    {
    }

    /// <summary>
    /// Already on the account — zero bytes moved; the returned pick-code addresses the existing file.
    /// </summary>
    /// <param name="PickCode">The pick-code — the file's stable content address.</param>
    public sealed record Instant(string PickCode) : UploadOutcome;

    /// <summary>
    /// Bytes were uploaded; the returned pick-code addresses the new file.
    /// </summary>
    /// <param name="PickCode">The pick-code — the file's stable content address.</param>
    public sealed record Uploaded(string PickCode) : UploadOutcome;
}
