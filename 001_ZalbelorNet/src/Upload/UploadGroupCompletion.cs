using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalbelor.Net.Upload;

/// <summary>
/// A settled upload group: a snapshot of its counters, not retained task state.
/// </summary>
public sealed record UploadGroupCompletion
{
    /// <summary>Group id.</summary>
    public required string GroupId { get; init; }

    /// <summary>Group display name.</summary>
    public required string GroupName { get; init; }

    /// <summary>Members that reached Completed. Zero means no member succeeded.</summary>
    public required int CompletedCount { get; init; }

    /// <summary>Members that reached Failed.</summary>
    public required int FailedCount { get; init; }

    /// <summary>At least one member completed and none failed.</summary>
    public bool IsSuccessful => CompletedCount > 0 && FailedCount == 0;
}
