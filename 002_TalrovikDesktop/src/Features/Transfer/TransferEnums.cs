/*
 * Four enums share this file. Their members take int values from 0 in the order written, so
 * reordering members changes any stored or compared numbers.
 */
namespace Talrovik.Desktop.Features.Transfer;

/// <summary>一个传输项在列表里的归属桶——进行中/已失败/已完成。</summary>
public enum TransferGroup
{
    Active,
    Failed,
    Completed,
}

/// <summary>传输项类别：上传/下载。</summary>
public enum TransferKind
{
    Upload,
    Download,
}

/// <summary>表头可点击排序的列。</summary>
public enum TransferSortKey
{
    FileName,
    AddedAt,
    StatusLabel,
    TotalBytes,
}

/// <summary>分块表一个块的状态。</summary>
public enum TransferBlockState
{
    Completed,
    Running,
    Waiting,
    Failed,
}
