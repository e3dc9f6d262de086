/*
 * Two immutable result records: ListenFilePage carries one page of listen entries with the
 * folder's total count and the cursor for the next page, and ListenCoverResult reports the counts
 * from a cover submission.
 */
namespace Zalbelor.Net.Listen;

/// <summary>
/// 聆听内容的一页列表
/// </summary>
public sealed record ListenFilePage
{
    public IReadOnlyList<ListenFile> Files { get; init; }

    /// <summary>该目录的总内容数</summary>
    public int TotalCount { get; init; }

    /// <summary>末条记录的文件 ID；空表示没有下一页</summary>
    public string LastFileId { get; init; }

    /// <summary>
    /// Files is kept by reference, not copied, so the page shares the caller's list instance.
    /// </summary>
    public ListenFilePage(IReadOnlyList<ListenFile> Files, int TotalCount, string LastFileId)
    {
        this.Files = Files;
        this.TotalCount = TotalCount;
        this.LastFileId = LastFileId;
    }
}

public sealed record ListenCoverResult
{
    /// <summary>本次提交的数量</summary>
    public int Submitted { get; init; }

    /// <summary>跳过的数量</summary>
    public int Skipped { get; init; }

    /// <summary>今日已提交数量</summary>
    public int TodayCount { get; init; }

    /// <summary>每日提交上限</summary>
    public int DailyLimit { get; init; }

    /// <summary>
    /// Values are stored as passed; nothing here relates TodayCount to DailyLimit.
    /// </summary>
    public ListenCoverResult(int Submitted, int Skipped, int TodayCount, int DailyLimit)
    {
        this.Submitted = Submitted;
        this.Skipped = Skipped;
        this.TodayCount = TodayCount;
        this.DailyLimit = DailyLimit;
    }
}
