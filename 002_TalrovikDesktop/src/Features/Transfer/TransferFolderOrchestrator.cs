/*
 * Turns a remote folder into batches of download requests for a download engine, with one
 * background enumeration per group id that callers can cancel, suspend and resume, plus a separate
 * set of suspended upload group ids. StartFolderEnumeration records an entry under _sync, gives it
 * a new CancellationTokenSource and runs RunEnumerationAsync on the thread pool. Each run compares
 * its token source by reference with the entry's before marking it finished, reporting to the
 * engine or clearing it, so stale runs change nothing. Enumeration first tries a whole-tree,
 * pick-code based path and falls back to recursive paged listing by directory id when that throws
 * anything but cancellation.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Transfer;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Transfer;

public sealed class TransferFolderOrchestrator : ITransferFolderOrchestrator
{
    private readonly DownloadEngine _downloadEngine;
    private readonly ApiClient _apiClient;
    /// <summary>
    /// The public constructor binds this to EnumerateFolderCoreAsync; the internal one accepts a
    /// substitute and leaves _apiClient null, so the built-in listing paths need the public
    /// constructor.
    /// </summary>
    private readonly FolderEnumerationDelegate _enumerator;

    /// <summary>
    /// Guards both collections and every field of each FolderEnumeration entry; the completion
    /// helpers called from background runs take it as well.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Keyed by group id; a suspended entry stays with Cts and Task null so resume can restart it
    /// from its stored fields, while cancel and successful completion remove it.
    /// </summary>
    private readonly Dictionary<string, FolderEnumeration> _folderEnumerations = new();
    /// <summary>
    /// Only a set of ids: it is recorded and queried here and nothing else in this class reads it.
    /// </summary>
    private readonly HashSet<string> _suspendedUploadFolders = [];

    public TransferFolderOrchestrator(ApiClient apiClient, DownloadEngine downloadEngine)
    {
        ArgumentNullException.ThrowIfNull(apiClient);
        ArgumentNullException.ThrowIfNull(downloadEngine);
        _apiClient = apiClient;
        _downloadEngine = downloadEngine;
        _enumerator = EnumerateFolderCoreAsync;
    }

    internal int FolderEnumerationCountForTesting
    {
        get { lock (_sync) { return _folderEnumerations.Count; } }
    }

    internal TransferFolderOrchestrator(DownloadEngine downloadEngine, FolderEnumerationDelegate enumerator)
    {
        ArgumentNullException.ThrowIfNull(downloadEngine);
        ArgumentNullException.ThrowIfNull(enumerator);
        _downloadEngine = downloadEngine;
        _enumerator = enumerator;
    }

    public void StartFolderEnumeration(string groupId, string groupName, string directoryId, string pickCode, string destRoot)
    {
        ArgumentException.ThrowIfNullOrEmpty(groupId);
        lock (_sync)
        {
            // A restart cancels the previous run but reuses its entry, so the stored fields win
            // over the new arguments: Start("g","A","d1",…) followed by Start("g","B","d2",…)
            // still enumerates d1 under name A.
            _folderEnumerations.TryGetValue(groupId, out var previous);
            previous?.Cts?.Cancel();
            var e = previous ?? new FolderEnumeration
            {
                DirectoryId = directoryId,
                PickCode = pickCode,
                GroupName = groupName,
                DestRoot = destRoot
            };
            e.Finished = false;
            // This token source identifies the run; helpers compare it with e.Cts so a run that
            // ends after a restart, suspend or cancel leaves the entry alone.
            var ownCts = new CancellationTokenSource();
            e.Cts = ownCts;
            var context = new FolderEnumerationContext(e.DirectoryId, e.PickCode, groupId, e.GroupName, e.DestRoot);
            // The run starts on the thread pool, so _sync is not reentered by it; its completion
            // helpers block until this lock is released.
            e.Task = Task.Run(() => RunEnumerationAsync(groupId, context, ownCts));
            _folderEnumerations[groupId] = e;
        }
    }

    private async Task RunEnumerationAsync(string groupId, FolderEnumerationContext context, CancellationTokenSource ownCts)
    {
        var ct = ownCts.Token;
        try
        {
            await _enumerator(context, ct).ConfigureAwait(false);
            // SetFinishedIfCurrent and RemoveIfCurrent take the lock separately, and
            // FinishPreparingFolder runs between them without it.
            if (!ct.IsCancellationRequested && SetFinishedIfCurrent(groupId, ownCts))
            {
                _downloadEngine.FinishPreparingFolder(groupId);
                RemoveIfCurrent(groupId, ownCts);
            }
            else
            {
                // Reached when the run was cancelled or superseded; the clear only acts if this
                // run still owns the entry.
                ClearTaskIfCurrent(groupId, ownCts);
            }
        }
        catch (OperationCanceledException)
        {
            ClearTaskIfCurrent(groupId, ownCts);
        }
        catch (Exception ex)
        {
            // Only the current run reports failure, so a superseded run's error does not fail the
            // group; the entry then stays with Finished false and Task null, so
            // ResumeFolderEnumeration can restart it.
            if (IsCurrent(groupId, ownCts))
            {
                _downloadEngine.FailPreparingFolder(groupId, L.T("文件列表计算失败：") + ApiClient.UserFacingMessage(ex));
            }
            ClearTaskIfCurrent(groupId, ownCts);
        }
        finally
        {
            // Every path above has already removed the entry or detached ownCts from it if this
            // run was current, so the entry never keeps a disposed source.
            ownCts.Dispose();
        }
    }

    public void CancelFolderEnumeration(string groupId)
    {
        ArgumentException.ThrowIfNullOrEmpty(groupId);
        lock (_sync)
        {
            if (_folderEnumerations.TryGetValue(groupId, out var e))
            {
                e.Cts?.Cancel();
            }
            // Removal happens whether or not an entry existed, so a later resume finds nothing,
            // and the cancelled run's helpers no longer match; nothing is reported to the engine
            // here.
            _folderEnumerations.Remove(groupId);
        }
    }

    public void SuspendFolderEnumeration(string groupId)
    {
        ArgumentException.ThrowIfNullOrEmpty(groupId);
        lock (_sync)
        {
            if (!_folderEnumerations.TryGetValue(groupId, out var e))
            {
                return;
            }
            // The entry and its Finished flag are kept; with Task null, resume will restart it,
            // and the cancelled run no longer matches e.Cts.
            e.Cts?.Cancel();
            e.Cts = null;
            e.Task = null;
        }
    }

    public void ResumeFolderEnumeration(string groupId)
    {
        ArgumentException.ThrowIfNullOrEmpty(groupId);
        string dir, pickCode, name, root;
        lock (_sync)
        {
            // Unknown, finished or still-running entries are skipped. The fields are copied under
            // the lock but Start runs after it is released, and Start reuses the entry's own
            // fields anyway.
            if (!_folderEnumerations.TryGetValue(groupId, out var e) || e.Finished || e.Task != null)
            {
                return;
            }
            dir = e.DirectoryId;
            pickCode = e.PickCode;
            name = e.GroupName;
            root = e.DestRoot;
        }
        StartFolderEnumeration(groupId, name, dir, pickCode, root);
    }

    public void SuspendAllFolderEnumerations()
    {
        // Iterating a copy lets each per-group call take _sync itself and lets restarts replace
        // dictionary values without altering the sequence being walked.
        foreach (var groupId in SnapshotEnumerationKeys())
        {
            SuspendFolderEnumeration(groupId);
        }
    }

    public void ResumeAllFolderEnumerations()
    {
        foreach (var groupId in SnapshotEnumerationKeys())
        {
            ResumeFolderEnumeration(groupId);
        }
    }

    private List<string> SnapshotEnumerationKeys()
    {
        lock (_sync)
        {
            return _folderEnumerations.Keys.ToList();
        }
    }

    private bool IsCurrent(string groupId, CancellationTokenSource ownCts)
    {
        lock (_sync)
        {
            return _folderEnumerations.TryGetValue(groupId, out var e) && ReferenceEquals(e.Cts, ownCts);
        }
    }

    private bool SetFinishedIfCurrent(string groupId, CancellationTokenSource ownCts)
    {
        lock (_sync)
        {
            if (_folderEnumerations.TryGetValue(groupId, out var e) && ReferenceEquals(e.Cts, ownCts))
            {
                e.Finished = true;
                return true;
            }
            return false;
        }
    }

    private void ClearTaskIfCurrent(string groupId, CancellationTokenSource ownCts)
    {
        lock (_sync)
        {
            if (_folderEnumerations.TryGetValue(groupId, out var e) && ReferenceEquals(e.Cts, ownCts))
            {
                e.Task = null;
                e.Cts = null;
            }
        }
    }

    private void RemoveIfCurrent(string groupId, CancellationTokenSource ownCts)
    {
        lock (_sync)
        {
            if (_folderEnumerations.TryGetValue(groupId, out var e) && ReferenceEquals(e.Cts, ownCts))
            {
                _folderEnumerations.Remove(groupId);
            }
        }
    }

    public void SuspendUploadFolder(string groupId)
    {
        ArgumentException.ThrowIfNullOrEmpty(groupId);
        lock (_sync)
        {
            _suspendedUploadFolders.Add(groupId);
        }
    }

    public void ResumeUploadFolder(string groupId)
    {
        ArgumentException.ThrowIfNullOrEmpty(groupId);
        lock (_sync)
        {
            _suspendedUploadFolders.Remove(groupId);
        }
    }

    public void ResumeAllUploadFolders()
    {
        lock (_sync)
        {
            _suspendedUploadFolders.Clear();
        }
    }

    public bool IsUploadFolderSuspended(string groupId)
    {
        ArgumentException.ThrowIfNullOrEmpty(groupId);
        lock (_sync)
        {
            return _suspendedUploadFolders.Contains(groupId);
        }
    }

    private async Task EnumerateFolderCoreAsync(FolderEnumerationContext context, CancellationToken ct)
    {
        // The fast path is tried only with a pick code; any non-cancellation exception from it
        // falls through to the directory-id listing from the top.
        if (!string.IsNullOrEmpty(context.PickCode))
        {
            try
            {
                await EnqueueFolderFastAsync(context.PickCode, context.GroupId, context.GroupName, context.DestRoot, ct).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                // 快速路径失败时回退 API 分页枚举
            }
        }
        await EnqueueFolderSlowAsync(context.DirectoryId, context.GroupId, context.GroupName, context.DestRoot, "", ct).ConfigureAwait(false);
    }

    private async Task EnqueueFolderFastAsync(string folderPickCode, string groupId, string groupName, string destRoot, CancellationToken ct)
    {
        var service = new FolderDownloadService(_apiClient);
        var tree = await service.AllFoldersAsync(folderPickCode, ct).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        var nameById = new Dictionary<string, string>();
        var parentById = new Dictionary<string, string>();
        foreach (var f in tree.Folders)
        {
            nameById[f.Fid] = f.Name;
            parentById[f.Fid] = f.ParentId;
        }

        // The tree root maps to "", so files directly in it go straight into destRoot.
        var relDirById = new Dictionary<string, string> { [tree.RootId] = "" };

        // Walks parents up to an already cached ancestor, then builds the path downward, caching
        // every step: with root R, A under R and B under A, RelativeDirOf(B) stacks B and A,
        // anchors on R's "", and caches "A/" and "B"'s "A/B/".
        string RelativeDirOf(string fid)
        {
            if (relDirById.TryGetValue(fid, out var cached))
            {
                return cached;
            }
            var stack = new List<string>();
            var cur = fid;
            // The walk stops after 128 steps, at a cached id, or at an id missing from either map,
            // which also bounds a parent cycle; an uncached anchor contributes "".
            for (int depth = 0;
                depth < 128 && !relDirById.ContainsKey(cur) && nameById.ContainsKey(cur) && parentById.TryGetValue(cur, out var parent);
                depth++)
            {
                stack.Add(cur);
                cur = parent;
            }
            var dir = relDirById.TryGetValue(cur, out var anchor) ? anchor : "";
            for (int i = stack.Count - 1; i >= 0; i--)
            {
                dir += nameById.TryGetValue(stack[i], out var n) ? n : "未知目录";
                dir += "/";
                relDirById[stack[i]] = dir;
            }
            // An id not in the tree, such as an unknown file ParentId, leaves the stack empty and
            // is cached with the anchor's path.
            if (!relDirById.ContainsKey(fid))
            {
                relDirById[fid] = dir;
            }
            return relDirById.TryGetValue(fid, out var result) ? result : "";
        }

        // The length filter drops the root; directories are created on the thread pool before any
        // file is enqueued.
        var subDirs = tree.Folders.Select(f => RelativeDirOf(f.Fid)).Where(rel => rel.Length > 0).ToList();
        if (subDirs.Count > 0)
        {
            await Task.Run(() =>
            {
                foreach (var rel in subDirs)
                {
                    TryCreateDirectory(CombineRelative(destRoot, rel));
                }
            }, ct).ConfigureAwait(false);
        }
        ct.ThrowIfCancellationRequested();

        int page = 1;
        const int pageSize = 5000;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Each page of up to 5000 files is enqueued as soon as it arrives, and the loop ends
            // when the service reports no further page.
            var (items, hasMore) = await service.FilesPageAsync(folderPickCode, page, pageSize, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            var batch = items.Select(file =>
            {
                var rel = RelativeDirOf(file.ParentId);
                // Name and relative path use the pick code here, with ResolveNameOnStart set,
                // whereas the slow path uses the item's real name.
                return new DownloadRequest
                {
                    PickCode = file.PickCode,
                    FileName = file.PickCode,
                    FileSize = file.Size,
                    DestinationDirectory = rel.Length == 0 ? destRoot : CombineRelative(destRoot, rel),
                    RelativePath = rel + file.PickCode,
                    ResolveNameOnStart = true,
                    ExpectedSha1 = file.Sha1
                };
            }).ToList();
            _downloadEngine.EnqueueBatch(batch, groupId, groupName, false);
            if (!hasMore)
            {
                break;
            }
            page++;
        }
    }

    private async Task EnqueueFolderSlowAsync(string directoryId, string groupId, string groupName, string destRoot, string relativeDir, CancellationToken ct)
    {
        // Depth-first: each page of 100 items is enqueued, then its sub-folders are fully listed
        // before the next page is requested.
        var service = new FileService(_apiClient);
        if (!string.IsNullOrEmpty(relativeDir))
        {
            var dir = CombineRelative(destRoot, relativeDir);
            await Task.Run(() => TryCreateDirectory(dir), ct).ConfigureAwait(false);
        }
        int offset = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var listPage = await service.ListAsync(directoryId, offset, 100, null, FileTypeFilter.All, "", false, true, 0, false, ct).ConfigureAwait(false);
            // Ends on an empty page or once offset reaches TotalCount: for 250 items offsets 0,
            // 100 and 200 are read and 300 ≥ 250 stops the loop.
            if (listPage.Items.Count == 0)
            {
                break;
            }
            ct.ThrowIfCancellationRequested();
            string destDir = string.IsNullOrEmpty(relativeDir) ? destRoot : CombineRelative(destRoot, relativeDir);
            // Folders and items without a pick code are skipped here; folders are handled by the
            // recursion below.
            var batch = listPage.Items.Where(item => !item.IsFolder && item.PickCode != null).Select(item => new DownloadRequest
            {
                PickCode = item.PickCode,
                FileName = item.Name,
                FileSize = item.Size,
                ExpectedSha1 = item.Sha1,
                DestinationDirectory = destDir,
                RelativePath = relativeDir + item.Name
            }).ToList();
            _downloadEngine.EnqueueBatch(batch, groupId, groupName, false);
            foreach (var item in listPage.Items.Where(item => item.IsFolder))
            {
                await EnqueueFolderSlowAsync(item.Id, groupId, groupName, destRoot, relativeDir + item.Name + "/", ct).ConfigureAwait(false);
            }
            offset += listPage.Items.Count;
            if (offset >= listPage.TotalCount)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Splits on '/', drops empty segments and sanitizes each before Path.Combine, so ("out",
    /// "A/B/") joins "out" with the sanitized "A" and "B", and an empty relative path returns root
    /// unchanged.
    /// </summary>
    private static string CombineRelative(string root, string relative)
    {
        var segments = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0)
        {
            return root;
        }
        var all = new string[segments.Length + 1];
        all[0] = root;
        for (int i = 0; i < segments.Length; i++)
        {
            all[i + 1] = LocalFileName.Sanitize(segments[i]);
        }
        return System.IO.Path.Combine(all);
    }

    /// <summary>
    /// IOException and UnauthorizedAccessException are ignored so one failed directory does not
    /// stop enumeration; other exceptions still propagate.
    /// </summary>
    private static void TryCreateDirectory(string path)
    {
        try
        {
            System.IO.Directory.CreateDirectory(path);
        }
        catch (System.IO.IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
