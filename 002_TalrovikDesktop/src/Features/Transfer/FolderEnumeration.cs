/*
 * Holds the state of one folder enumeration in progress: the directory, pick code, group name and
 * destination root, plus a settable cancellation source, task and finished flag.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>一次进行中的文件夹枚举：目录、所属分组、目标根与其取消/任务状态。</summary>
internal sealed class FolderEnumeration
{
    public required string DirectoryId { get; init; }

    public required string PickCode { get; init; }

    public required string GroupName { get; init; }

    public required string DestRoot { get; init; }

    public CancellationTokenSource? Cts { get; set; }

    public Task? Task { get; set; }

    public bool Finished { get; set; }
}
