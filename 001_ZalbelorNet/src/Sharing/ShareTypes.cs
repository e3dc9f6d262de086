/*
 * Describes the outcome of creating a share: a success record with the share code, link, receive
 * code, expiry and duration options, and a closed set of non-success dispositions. ShareResult
 * compares its duration option list element by element, in order, and hashes to match.
 */
namespace Zalbelor.Net.Sharing;

/// <summary>创建分享成功后的登录态解释结果。</summary>
public sealed record ShareResult(
    string ShareCode,
    string ShareUrl,
    string ReceiveCode,
    DateTime? ExpireTime,
    string DurationText,
    string Title,
    long TotalSize,
    int FileCategory,
    bool BindReceiveCode,
    int ReceiveCount,
    IReadOnlyList<ShareDurationOption> DurationOptions)
{
    public bool Equals(ShareResult? other)
    {
        if (other is null)
        {
            return false;
        }
        if (ReferenceEquals(this, other))
        {
            return true;
        }
        // Options must match in the same order, because SequenceEqual compares position by
        // position.
        return ShareCode == other.ShareCode
            && ShareUrl == other.ShareUrl
            && ReceiveCode == other.ReceiveCode
            && ExpireTime == other.ExpireTime
            && DurationText == other.DurationText
            && Title == other.Title
            && TotalSize == other.TotalSize
            && FileCategory == other.FileCategory
            && BindReceiveCode == other.BindReceiveCode
            && ReceiveCount == other.ReceiveCount
            && DurationOptions.SequenceEqual(other.DurationOptions);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(ShareCode);
        hash.Add(ShareUrl);
        hash.Add(ReceiveCode);
        hash.Add(ExpireTime);
        hash.Add(DurationText);
        hash.Add(Title);
        hash.Add(TotalSize);
        hash.Add(FileCategory);
        hash.Add(BindReceiveCode);
        hash.Add(ReceiveCount);
        // Each option is hashed in order, so equal sequences give equal hashes. An empty list adds
        // nothing to the hash.
        foreach (var option in DurationOptions)
        {
            hash.Add(option);
        }
        return hash.ToHashCode();
    }
}

/// <summary>创建分享中非成功状态的调用方处置结果。</summary>
public abstract record ShareCreateErrorDisposition
{
    /// <summary>
    /// A private constructor means only the four nested records can derive, so callers can match on
    /// all cases.
    /// </summary>
    private ShareCreateErrorDisposition()
    {
    }

    /// <summary>操作被调用方取消。</summary>
    public sealed record Cancelled : ShareCreateErrorDisposition;
    /// <summary>认证过期且调用方未继续重登。</summary>
    public sealed record NotLoggedIn : ShareCreateErrorDisposition;
    /// <summary>分享数达到上限。</summary>
    public sealed record CountLimit(string Message) : ShareCreateErrorDisposition;
    /// <summary>其他错误。</summary>
    public sealed record Failed(string Message) : ShareCreateErrorDisposition;
}
