/*
 * Immutable records describing shares: a full snapshot of one share's settings and counters, a
 * page of snapshots with a total count, a protocol title and body, and skip-login details with
 * duration options. ShareSnapshot replaces record equality so that its access user ID list
 * compares by content rather than by list reference, and its hash uses the same fields so that
 * equal snapshots hash alike.
 */
using Zalbelor.Net.Storage;

namespace Zalbelor.Net.Sharing;

public sealed record ShareSnapshot(
    string ShareCode,
    string Title,
    string ShareUrl,
    string ReceiveCode,
    long FileSize,
    int FileCategory,
    int FolderCount,
    int FileCount,
    DateTime? CreateTime,
    DateTime? ExpireTime,
    int State,
    string StateText,
    int ReceiveCount,
    int ReceiveUserLimit,
    int ReceiveUserNums,
    int AccessUserNums,
    IReadOnlyList<string> AccessUserIds,
    int SkipLoginState,
    long SkipLoginDownFlow,
    long SkipLoginDownFlowLimit,
    bool AutoRenewal,
    bool DefineReceiveCode,
    bool BindReceiveCode)
{
    /// <summary>
    /// Id is just the share code, so two snapshots with the same Id can still be unequal when any
    /// other field differs.
    /// </summary>
    public string Id => ShareCode;

    /// <summary>
    /// Sums both counts, so 2 folders and 5 files give 7.
    /// </summary>
    public int ItemCount => FolderCount + FileCount;

    /// <summary>
    /// Every positional member takes part, and SequenceEqual makes the user ID order matter: a list
    /// of "a", "b" is not equal to "b", "a".
    /// </summary>
    public bool Equals(ShareSnapshot? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return ShareCode == other.ShareCode
            && Title == other.Title
            && ShareUrl == other.ShareUrl
            && ReceiveCode == other.ReceiveCode
            && FileSize == other.FileSize
            && FileCategory == other.FileCategory
            && FolderCount == other.FolderCount
            && FileCount == other.FileCount
            && CreateTime == other.CreateTime
            && ExpireTime == other.ExpireTime
            && State == other.State
            && StateText == other.StateText
            && ReceiveCount == other.ReceiveCount
            && ReceiveUserLimit == other.ReceiveUserLimit
            && ReceiveUserNums == other.ReceiveUserNums
            && AccessUserNums == other.AccessUserNums
            && AccessUserIds.SequenceEqual(other.AccessUserIds)
            && SkipLoginState == other.SkipLoginState
            && SkipLoginDownFlow == other.SkipLoginDownFlow
            && SkipLoginDownFlowLimit == other.SkipLoginDownFlowLimit
            && AutoRenewal == other.AutoRenewal
            && DefineReceiveCode == other.DefineReceiveCode
            && BindReceiveCode == other.BindReceiveCode;
    }

    /// <summary>
    /// User IDs are added one by one in list order to agree with SequenceEqual in Equals; a field
    /// added to one method must be added to the other.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(ShareCode);
        hash.Add(Title);
        hash.Add(ShareUrl);
        hash.Add(ReceiveCode);
        hash.Add(FileSize);
        hash.Add(FileCategory);
        hash.Add(FolderCount);
        hash.Add(FileCount);
        hash.Add(CreateTime);
        hash.Add(ExpireTime);
        hash.Add(State);
        hash.Add(StateText);
        hash.Add(ReceiveCount);
        hash.Add(ReceiveUserLimit);
        hash.Add(ReceiveUserNums);
        hash.Add(AccessUserNums);
        foreach (var userId in AccessUserIds)
        {
            hash.Add(userId);
        }

        hash.Add(SkipLoginState);
        hash.Add(SkipLoginDownFlow);
        hash.Add(SkipLoginDownFlowLimit);
        hash.Add(AutoRenewal);
        hash.Add(DefineReceiveCode);
        hash.Add(BindReceiveCode);
        return hash.ToHashCode();
    }
}

/// <summary>
/// TotalCount is carried separately from Items and is not checked against Items.Count.
/// </summary>
public sealed record SharePage(IReadOnlyList<ShareSnapshot> Items, int TotalCount);

public sealed record ShareProtocol(string Title, string Content);

public sealed record ShareSkipInfo(
    bool SkipLoginOn,
    string UsedText,
    string LimitText,
    int? ReceivedCount,
    int? DurationDays,
    IReadOnlyList<ShareDurationOption> DurationOptions);
