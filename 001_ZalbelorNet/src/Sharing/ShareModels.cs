/*
 * Records for a share's file listing, a parsed share code with optional receive code, and a
 * duration choice keyed by days.
 */
namespace Zalbelor.Net.Sharing;

/// <summary>
/// With the default Fvs of 0, ReviewStatus is null and IsViolation is false.
/// </summary>
public sealed record ShareDetailFile(
    string Fid,
    string Name,
    bool IsFolder,
    string PickCode,
    long Size,
    DateTime? ModTime,
    string UploaderName,
    string UploaderUid,
    string Ext,
    bool IsVideo,
    int PlayLong,
    string Sha1,
    Uri ThumbUrl,
    int Fvs = 0,
    int? VideoDefinition = null)
{ public string Id => Fid; public ShareFileReviewStatus? ReviewStatus => ShareFileReview.FromFvs(Fvs); public bool IsViolation => ReviewStatus is ShareFileReviewStatus.Violation; }

public readonly record struct ParsedShare(string ShareCode, string? ReceiveCode);

public sealed record ShareDurationOption(int Days, string Label) { public int Id => Days; }
