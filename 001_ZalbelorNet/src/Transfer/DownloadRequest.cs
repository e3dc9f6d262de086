/*
 * Describes a download request as an immutable record: code, file name, size and destination
 * directory are required at creation, while the expected SHA-1, relative path and start-time name
 * resolution are optional.
 */
namespace Zalbelor.Net.Transfer;

/// <summary>Caller input describing a file to download.</summary>
public sealed record DownloadRequest
{
    public required string PickCode { get; init; }
    public required string FileName { get; init; }
    public required long FileSize { get; init; }
    public required string DestinationDirectory { get; init; }
    public string? ExpectedSha1 { get; init; }
    public string? RelativePath { get; init; }
    public bool ResolveNameOnStart { get; init; }
}
