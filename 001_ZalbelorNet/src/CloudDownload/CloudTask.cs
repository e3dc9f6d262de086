using System.Linq;

namespace Zalbelor.Net.CloudDownload;

/// <summary>A 115 cloud-download task.</summary>
public sealed record CloudTask(
    string InfoHash,
    string Name,
    long Size,
    double PercentDone,
    double? DisplayPercent,
    long RateDownload,
    DateTime? AddTime,
    int Status,
    string DisplayStatus,
    string StatusText,
    IReadOnlyList<string> AvailableActions,
    string? FileId,
    string? PickCode,
    string? SourceUrl,
    string? FileIcon,
    bool IsFile,
    string? WpPathId)
{
    /// <summary>Alias for the task's <see cref="InfoHash"/>, used as its identifier.</summary>
    public string Id => InfoHash;

    /// <summary>Display percentage: the server's <see cref="DisplayPercent"/> when present, otherwise <see cref="PercentDone"/>.</summary>
    public double Percent => DisplayPercent ?? PercentDone;

    /// <summary>Value equality that compares <see cref="AvailableActions"/> element by element.</summary>
    public bool Equals(CloudTask? other)
    {
        if (other is null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        // Record equality would compare AvailableActions by reference, so two tasks with equal
        // action lists would differ. SequenceEqual compares elements in order: ["a","b"] and
        // ["b","a"] are not equal.
        return InfoHash == other.InfoHash
            && Name == other.Name
            && Size == other.Size
            && PercentDone.Equals(other.PercentDone)
            && DisplayPercent.Equals(other.DisplayPercent)
            && RateDownload == other.RateDownload
            && AddTime == other.AddTime
            && Status == other.Status
            && DisplayStatus == other.DisplayStatus
            && StatusText == other.StatusText
            && AvailableActions.SequenceEqual(other.AvailableActions)
            && FileId == other.FileId
            && PickCode == other.PickCode
            && SourceUrl == other.SourceUrl
            && FileIcon == other.FileIcon
            && IsFile == other.IsFile
            && WpPathId == other.WpPathId;
    }

    /// <summary>Hash code consistent with <see cref="Equals(CloudTask)"/>.</summary>
    public override int GetHashCode()
    {
        // Any field added to Equals must also be added here, or equal tasks could land in
        // different hash buckets.
        var hash = new HashCode();
        hash.Add(InfoHash);
        hash.Add(Name);
        hash.Add(Size);
        hash.Add(PercentDone);
        hash.Add(DisplayPercent);
        hash.Add(RateDownload);
        hash.Add(AddTime);
        hash.Add(Status);
        hash.Add(DisplayStatus);
        hash.Add(StatusText);
        // Each action is hashed in order, so lists equal under SequenceEqual hash alike, and
        // reordered lists usually hash differently.
        foreach (var action in AvailableActions)
            hash.Add(action);
        hash.Add(FileId);
        hash.Add(PickCode);
        hash.Add(SourceUrl);
        hash.Add(FileIcon);
        hash.Add(IsFile);
        hash.Add(WpPathId);
        return hash.ToHashCode();
    }
}

/// <summary>One page of cloud-download tasks plus quota counters.</summary>
public sealed record CloudTaskPage(
    IReadOnlyList<CloudTask> Tasks,
    int TotalCount,
    int Page,
    int PageCount,
    int QuotaRemaining,
    int QuotaTotal);

/// <summary>Task counters.</summary>
public sealed record CloudTaskCounts(
    int Total = 0,
    int Failed = 0,
    int Finished = 0,
    int Downloading = 0);

/// <summary>A task acknowledged by a batch add.</summary>
public sealed record CloudTaskAdded(string InfoHash, string Name);

/// <summary>Per-URL result of a batch add.</summary>
public sealed record CloudTaskAddResult(
    string Url,
    bool Success,
    string? InfoHash,
    string? Name,
    int ErrorCode,
    string? ErrorMessage);
