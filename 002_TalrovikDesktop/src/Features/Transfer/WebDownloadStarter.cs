/*
 * Turns a confirmed web-download batch into work for the download engine and the folder
 * orchestrator. DownloadAsync asks the destination callback for a base directory, builds one
 * request per file and one target subdirectory per folder, and reports up to eight feedback
 * entries. It then enqueues everything in one operation that runs inline or through the deferral
 * callback. Engine and orchestrator are fetched from their factories only when that operation
 * runs.
 */
using Zalbelor.Net.Files;
using Zalbelor.Net.Transfer;

namespace Talrovik.Desktop.Features.Transfer;

// 协议确认批次 → 现有下载管线的接线。文件项走下载引擎的 DownloadRequest 正常队列；
// 文件夹项走目录树管线（EnqueuePreparingFolder ＋ StartFolderEnumeration）。下载落点由用户选择。
public sealed class WebDownloadStarter
{
    private readonly Func<DownloadEngine> _engine;
    private readonly Func<TransferFolderOrchestrator> _folders;
    private readonly Func<int, CancellationToken, Task<string?>> _destinationForCount;
    /// <summary>
    /// When set, receives the enqueue operation instead of it running inline inside DownloadAsync.
    /// </summary>
    private readonly Action<Action>? _deferOperation;
    // 投递反馈：入队前把整批（是否文件夹、扩展名）交出一次。
    private readonly Action<IReadOnlyList<(bool isFolder, string extension)>>? _transferFlyBatch;

    public WebDownloadStarter(
        Func<DownloadEngine> engine,
        Func<TransferFolderOrchestrator> folders,
        Func<int, CancellationToken, Task<string?>> destinationForCount,
        Action<Action>? deferOperation = null,
        Action<IReadOnlyList<(bool isFolder, string extension)>>? transferFlyBatch = null)
    {
        ArgumentNullException.ThrowIfNull(engine);
        ArgumentNullException.ThrowIfNull(folders);
        ArgumentNullException.ThrowIfNull(destinationForCount);
        _engine = engine;
        _folders = folders;
        _destinationForCount = destinationForCount;
        _deferOperation = deferOperation;
        _transferFlyBatch = transferFlyBatch;
    }

    // 返回入队的项数；用户取消选落点或批次为空时返回 0。
    public async Task<int> DownloadAsync(
        IReadOnlyList<WebDownloadScheme.FileEntry> files,
        IReadOnlyList<WebDownloadScheme.FolderEntry> folders,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(folders);
        var total = files.Count + folders.Count;
        if (total == 0)
        {
            return 0;
        }

        var baseDir = await _destinationForCount(total, ct).ConfigureAwait(true);
        if (string.IsNullOrEmpty(baseDir))
        {
            // 用户取消选落点：放弃整批，不动引擎。
            return 0;
        }

        var requests = new List<DownloadRequest>(files.Count);
        // Capacity min(total, 8) matches AddFlight's cap of eight entries: 20 items still yield a
        // list of 8.
        var flights = new List<(bool IsFolder, string Extension)>(Math.Min(total, 8));
        foreach (var file in files)
        {
            var name = WebDownloadScheme.SanitizeDisplayName(file.Name, file.PickCode);
            // Each file goes directly into baseDir with no relative path; FileSize is 0 and
            // ResolveNameOnStart is true.
            requests.Add(new DownloadRequest
            {
                PickCode = file.PickCode,
                FileName = name,
                FileSize = 0,
                DestinationDirectory = baseDir,
                RelativePath = null,
                ResolveNameOnStart = true,
            });
            AddFlight(flights, isFolder: false, ExtensionWithoutDot(name));
        }

        // 每个文件夹落到所选落点下以展示名命名的子目录；名字逃出落点时回落成 cid 名。
        var folderPlans = new List<(string Cid, string PickCode, string Segment, string Destination)>(folders.Count);
        foreach (var folder in folders)
        {
            var segment = WebDownloadScheme.SanitizeDisplayName(folder.Name, folder.Cid);
            var destination = Path.Combine(baseDir, segment);
            // Example: baseDir /dl with a segment such as .. combines to /dl/.., which normalizes
            // to / and fails IsUnder, so the cid becomes the segment instead.
            if (!IsUnder(baseDir, destination))
            {
                segment = folder.Cid;
                destination = Path.Combine(baseDir, segment);
            }

            folderPlans.Add((folder.Cid, folder.PickCode, segment, destination));
            AddFlight(flights, isFolder: true);
        }

        if (requests.Count == 0 && folderPlans.Count == 0)
        {
            return 0;
        }

        // Feedback fires before the enqueue operation, even when that operation is deferred.
        _transferFlyBatch?.Invoke(flights);
        Execute(() =>
        {
            if (requests.Count > 0)
            {
                _engine().EnqueueBatch(requests, null, null, true);
            }

            foreach (var plan in folderPlans)
            {
                // For each folder, a preparing placeholder is queued in the engine first, then
                // enumeration starts with the cid, segment and full destination.
                _engine().EnqueuePreparingFolder(plan.Cid, plan.Segment, baseDir);
                _folders().StartFolderEnumeration(plan.Cid, plan.Segment, plan.Cid, plan.PickCode, plan.Destination);
            }
        });
        // The count comes from the built plans, not from what the engine accepted, and is returned
        // even when a deferred operation has not run yet.
        return requests.Count + folderPlans.Count;
    }

    // 路径字面判定 candidate 是否位于 baseDir 之下，不解符号链接。
    private static bool IsUnder(string baseDir, string candidate)
    {
        try
        {
            var basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));
            var candidatePath = Path.GetFullPath(candidate);
            // Requires at least one character after the separator: base /dl accepts /dl/a but
            // rejects /dl, /dl/ and /dlx. The comparison is ordinal, so a case difference counts
            // as outside.
            return candidatePath.Length > basePath.Length + 1
                && candidatePath.StartsWith(basePath, StringComparison.Ordinal)
                && candidatePath[basePath.Length] == Path.DirectorySeparatorChar;
        }
        catch (Exception)
        {
            // Any exception from path normalization counts as outside, so the caller falls back to
            // the cid segment.
            return false;
        }
    }

    // 不带点的扩展名（大小写保真；无则空）。
    private static string ExtensionWithoutDot(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        // Drops the leading dot: report.PDF gives PDF, and a name without an extension gives an
        // empty string.
        return extension.Length > 0 ? extension[1..] : string.Empty;
    }

    private static void AddFlight(List<(bool IsFolder, string Extension)> flights, bool isFolder, string extension = "")
    {
        if (flights.Count < 8)
        {
            flights.Add((isFolder, extension));
        }
    }

    private void Execute(Action operation)
    {
        if (_deferOperation is null)
        {
            operation();
        }
        else
        {
            _deferOperation(operation);
        }
    }
}
