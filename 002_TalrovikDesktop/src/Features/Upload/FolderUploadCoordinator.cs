/*
 * Uploads a local folder tree into a remote parent directory as one upload group. It scans the
 * folder and refuses the upload if the file count, nesting depth or free space is too great; files
 * over the size limit are set aside. The smallest file, taken from the root if the root has files,
 * is queued live so that its upload reports the root folder id, while every other file waits in a
 * preparing state. Inside the engine's preparation callback the code gets that root id or finds or
 * creates the folder itself, then builds subfolders through the resolver. It then binds each
 * waiting file to its folder id, adds oversize files as failed, and seals the group. Group
 * suspension and removal are checked throughout, and folder calls can be run one at a time through
 * an optional serial queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Upload;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Upload;

public sealed class FolderUploadCoordinator
{
    public const int MaxFolderDepth = 25;
    /// <summary>
    /// Shared wait between polls, used both while the group is suspended and while waiting for the
    /// first file's upload to report the root id.
    /// </summary>
    static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Holds the engine, the folder create and list calls, and optional hooks; each hook left null
    /// falls back to a default or is skipped.
    /// </summary>
    readonly FolderUploadEnvironment _env;

    public FolderUploadCoordinator(FolderUploadEnvironment env)
    {
        _env = env ?? throw new ArgumentNullException(nameof(env));
    }

    /// <summary>
    /// Returns true only after the group is sealed. It returns false when the scan fails, a limit
    /// is hit, space is refused, the root folder cannot be obtained, a subfolder fails or the group
    /// is removed; empty arguments throw.
    /// </summary>
    public async Task<bool> UploadAsync(string rootPath, string parentCid, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(rootPath);
        ArgumentException.ThrowIfNullOrEmpty(parentCid);
        var folderName = Path.GetFileName(rootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (folderName.Length == 0) folderName = rootPath;

        Toast(L.F("正在读取「{0}」…", folderName), false);
        // A Scan hook replaces the scanner; otherwise the scan runs on the thread pool with the
        // filter, and ct only stops the work from being scheduled.
        var scan = _env.Scan is { } scanSeam
            ? scanSeam(rootPath)
            : await Task.Run(() => UploadFolderScanner.Scan(rootPath, _env.IsFileFiltered), ct).ConfigureAwait(false);
        if (scan is null)
        {
            Toast(L.F("无法读取文件夹「{0}」", folderName), true);
            return false;
        }
        if (UploadFolderScanner.ExceedsUploadFileCountLimit(scan.Files.Count))
        {
            Toast(L.F("文件数量超过{0}个，不允许上传", 50000), true);
            return false;
        }

        // A missing hook or a null depth both count as 0, which also picks the plainer of the two
        // messages below.
        var parentDepth = _env.ParentDepth is { } depthOf
            ? await depthOf(parentCid, ct).ConfigureAwait(false) ?? 0
            : 0;
        // The +1 counts the uploaded folder itself: a parent at depth 3 plus a scan depth of 22
        // gives 26, which is over 25 and is rejected.
        if (parentDepth + scan.MaxDirDepth + 1 > MaxFolderDepth)
        {
            Toast(parentDepth > 0
                ? L.F("当前目录层级较深，上传后将超过{0}层，不允许上传", MaxFolderDepth)
                : L.F("文件夹层级超过{0}层，不允许上传", MaxFolderDepth), true);
            return false;
        }

        // 超限文件单独拒绝，其余文件照常上传。
        MembershipGuideConfig? oversizeGuide = null;
        // A non-null guide from UploadSizeGuide marks a file as oversize; only the first guide is
        // kept and shown once, and oversize files count toward neither the queue nor the space
        // check.
        var entries = new List<UploadFolderScanner.Entry>(scan.Files.Count);
        var oversize = new List<UploadFolderScanner.Entry>();
        foreach (var e in scan.Files)
        {
            var guide = _env.UploadSizeGuide?.Invoke(e.Size);
            if (guide is not null)
            {
                oversizeGuide ??= guide;
                oversize.Add(e);
                continue;
            }
            entries.Add(e);
        }
        if (oversizeGuide is not null) _env.PresentGuide?.Invoke(oversizeGuide);

        // Only accepted files are summed, and a guide returned by EnsureSpace rejects the upload
        // before anything is queued.
        var total = entries.Sum(e => e.Size);
        if (_env.EnsureSpace is { } ensure)
            if (await ensure(total, ct).ConfigureAwait(false) is { } guide)
            {
                _env.PresentGuide?.Invoke(guide);
                return false;
            }

        // 一个文件夹一个 top-level group。
        var groupId = _env.NewGroupId?.Invoke() ?? Guid.NewGuid().ToString("N");

        // 选路文件：优先取根目录下的文件，取其中最小者。
        var topLevel = entries.Where(e => !e.Rel.Contains('/', StringComparison.Ordinal)).ToList();
        // Smallest by size wins: with root files of 10 KB and 2 KB and "a/x" of 1 KB, the 2 KB
        // root file is picked. The result is null when no files were accepted.
        var establisher = (topLevel.Count > 0 ? topLevel : entries).OrderBy(e => e.Size).FirstOrDefault();
        if (establisher is not null)
        {
            var establisherDir = RelativeDirectory(establisher.Rel);
            // For Rel "a/b/x.jpg" in "Photos" the upload path is "Photos/a/b", sent with parentCid
            // as the target.
            var uploadPath = establisherDir.Length == 0 ? folderName : folderName + "/" + establisherDir;
            _env.Engine.EnqueueGroup(
                [
                    new UploadItem
                    {
                        FilePath = establisher.Path,
                        TargetDirectoryId = parentCid,
                        RelativePath = establisher.Rel,
                        UploadPath = uploadPath,
                        Size = establisher.Size,
                    },
                ],
                groupId, folderName);
        }

        // 其余文件先以准备态入队，目录建好后再绑定目标 CID。
        var rest = entries.Where(e => e != establisher).ToList();
        // These items have an empty target and no upload path until ActivatePreparing binds them
        // to real folder ids.
        if (rest.Count > 0)
            _env.Engine.EnqueuePreparingGroup(
                [
                    .. rest.Select(e => new UploadItem
                    {
                        FilePath = e.Path,
                        TargetDirectoryId = string.Empty,
                        RelativePath = e.Rel,
                        Size = e.Size,
                    }),
                ],
                groupId, folderName);

        Toast(L.F("正在创建「{0}」目录结构…", folderName), false);
        // For an establisher at "a/b/x.jpg" the chain is {"a", "a/b"}, the folders on its own
        // path.
        var estChain = EstablisherChain(establisher);
        // An empty group has no members, so HasGroup cannot show whether it is alive and it is
        // treated as alive.
        var resolver = new FolderUploadDirectoryResolver(new FolderUploadDirectoryResolver.Dependencies
        {
            CreateFolder = _env.CreateFolder,
            ListChildFolders = _env.ListChildFolders,
            IsSuspended = () => IsGroupSuspended(groupId),
            IsGroupAlive = () => entries.Count == 0 || _env.Engine.HasGroup(groupId),
            Delay = _env.Delay ?? Task.Delay,
        });

        // scan.Subdirs 是绝对路径，resolver 以相对路径为键，先转换再传入。
        string? rootCid = null;
        // Computed once, outside the preparation loop, so each retry after a suspension reuses the
        // same list.
        var rels = scan.Subdirs.Select(d => RelativeTo(rootPath, d)).ToList();

        // Each pass checks cancellation, group removal and suspension. An interruption marked
        // GroupCancelled ends the callback with false, and any other interruption starts a new
        // pass that waits out the suspension.
        return await _env.Engine.RunPreparationAsync(groupId, async preparationCt =>
        {
            while (true)
            {
                preparationCt.ThrowIfCancellationRequested();
                // A group that had members but is gone from the engine has been removed, so
                // preparation is failed as cancelled.
                if (entries.Count > 0 && !_env.Engine.HasGroup(groupId))
                {
                    _env.Engine.FailPreparing(groupId, L.T("已取消"));
                    return false;
                }
                if (IsGroupSuspended(groupId))
                {
                    var wait = _env.Delay ?? Task.Delay;
                    await wait(PollInterval, preparationCt).ConfigureAwait(false);
                    continue;
                }

                IReadOnlyDictionary<string, string> dirs;
                try
                {
                    // The root id is cached across passes, so a suspension during subfolder
                    // building does not repeat the root lookup or upload wait.
                    rootCid ??= await ResolveRootCidAsync(establisher, groupId, folderName, parentCid, preparationCt).ConfigureAwait(false);
                    if (rootCid is null) return false;
                    dirs = await RunDirectoryOperationAsync(async () =>
                    {
                        CheckGroupGates(groupId, hasMembers: entries.Count > 0);
                        return await resolver.BuildDirectoryTreeAsync(rootCid, rels, estChain, preparationCt).ConfigureAwait(false);
                    }, preparationCt).ConfigureAwait(false);
                }
                catch (FolderUploadInterruptedException ex)
                {
                    if (ex.Cause == FolderUploadInterruptedException.Reason.GroupCancelled) return false;
                    continue;
                }
                catch (FolderCreationFailedException ex)
                {
                    _env.Engine.FailPreparing(groupId, L.T("创建子目录失败"));
                    Toast(L.F("创建子目录「{0}」失败", ex.DirectoryName), true);
                    return false;
                }

                preparationCt.ThrowIfCancellationRequested();
                // Keys are trimmed absolute paths compared without case. A subfolder the resolver
                // did not return stays out of the map, so its files fall back to the root id.
                var cidByDir = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    [Normalize(rootPath)] = rootCid,
                };
                foreach (var d in scan.Subdirs)
                    if (dirs.TryGetValue(RelativeTo(rootPath, d), out var c))
                        cidByDir[Normalize(d)] = c;
                if (rest.Count > 0)
                {
                    var rebind = new Dictionary<string, string>(StringComparer.Ordinal);
                    foreach (var e in rest)
                    {
                        // A file at "/u/Photos/a/x.jpg" looks up "/u/Photos/a" and gets the id of
                        // "a"; a null directory name means the root.
                        var dir = Path.GetDirectoryName(e.Path) ?? rootPath;
                        rebind[e.Path] = cidByDir.TryGetValue(Normalize(dir), out var c) ? c : rootCid;
                    }
                    _env.Engine.ActivatePreparing(groupId, rebind);
                }

                // Oversize files are added only when the guide has a title, which is passed along,
                // and they get the same folder ids as accepted files.
                if (oversize.Count > 0 && oversizeGuide?.Title is { } oversizeTitle)
                {
                    _env.Engine.EnqueueFailedGroup(
                        [
                            .. oversize.Select(e => new UploadItem
                            {
                                FilePath = e.Path,
                                TargetDirectoryId = cidByDir.TryGetValue(
                                    Normalize(Path.GetDirectoryName(e.Path) ?? rootPath), out var c) ? c : rootCid,
                                RelativePath = e.Rel,
                                Size = e.Size,
                            }),
                        ],
                        groupId, folderName, oversizeTitle);
                }

                // Sealing comes after the activation and the failed items, so every file of this
                // group is enqueued before the seal.
                _env.Engine.SealGroup(groupId);
                // The count includes oversize files even though they were queued as failed.
                var count = entries.Count + oversize.Count;
                Toast(count == 0
                    ? L.F("文件夹「{0}」结构已创建（无可上传文件）", folderName)
                    : L.F("已添加 {0} 个文件上传到「{1}」", count, folderName), false);
                if (scan.FilteredCount > 0)
                    Toast(L.F("已按过滤规则跳过 {0} 个文件", scan.FilteredCount), false);
                if (scan.SymlinkCount > 0)
                    Toast(L.F("已跳过 {0} 个符号链接", scan.SymlinkCount), false);
                return true;
            }
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a serial queue the operation runs directly and ct is not used here.
    /// </summary>
    Task<T> RunDirectoryOperationAsync<T>(Func<Task<T>> operation, CancellationToken ct)
    {
        var serial = _env.SerialQueue;
        return serial is null ? operation() : serial.RunAsync(operation, ct);
    }

    /// <summary>
    /// True if either the optional hook or the engine reports the group as suspended.
    /// </summary>
    bool IsGroupSuspended(string groupId)
        => (_env.IsGroupSuspended?.Invoke(groupId) ?? false)
           || _env.Engine.IsGroupSuspended(groupId);

    /// <summary>
    /// Throws interruptions that the preparation loop in UploadAsync catches, including when they
    /// come from ResolveRootCidAsync.
    /// </summary>
    void CheckGroupGates(string groupId, bool hasMembers)
    {
        // 空组没有钉选/子文件成员，不能被成员清除流程发布。
        if (hasMembers && !_env.Engine.HasGroup(groupId))
            throw new FolderUploadInterruptedException(
                FolderUploadInterruptedException.Reason.GroupCancelled);
        if (IsGroupSuspended(groupId))
            throw new FolderUploadInterruptedException(
                FolderUploadInterruptedException.Reason.Suspended);
    }

    async Task<string?> ResolveRootCidAsync(
        UploadFolderScanner.Entry? establisher,
        string groupId,
        string folderName,
        string parentCid,
        CancellationToken ct)
    {
        // With no accepted files, no upload can report the root, so the folder is created
        // directly; hasMembers is false because an empty group is never in the engine.
        if (establisher is null)
        {
            var rootWithoutFiles = await RunDirectoryOperationAsync(async () =>
            {
                CheckGroupGates(groupId, hasMembers: false);
                return await TryCreateFolderAsync(parentCid, folderName, ct).ConfigureAwait(false);
            }, ct).ConfigureAwait(false);
            if (rootWithoutFiles is null)
                Toast(L.F("创建文件夹「{0}」失败", folderName), true);
            return rootWithoutFiles;
        }

        // 等待选路文件上传完成并带回根文件夹 CID。
        var delay = _env.Delay ?? Task.Delay;
        // The delay comes before each check. A missing member means cancellation, a ResultCid ends
        // the wait, Failed stops preparation, and Canceled falls through to finding or creating
        // the folder.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            await delay(PollInterval, ct).ConfigureAwait(false);
            var current = _env.Engine.FindMember(establisher.Path, groupId);
            if (current is null)
            {
                _env.Engine.FailPreparing(groupId, L.T("已取消"));
                return null;
            }
            var root = current.ResultCid;
            if (root is not null) return root;
            if (current.Status == UploadTaskState.Status.Failed)
            {
                _env.Engine.FailPreparing(groupId, L.T("首个文件上传失败"));
                Toast(L.F("文件夹「{0}」上传失败", folderName), true);
                return null;
            }
            if (current.Status == UploadTaskState.Status.Canceled) break;
        }

        var resolvedRootCid = await RunDirectoryOperationAsync(async () =>
        {
            // There are three lookups, the first without delay and each followed by 500 ms, so
            // about 1.5 s passes before a new folder is created.
            for (var retry = 0; retry < 3; retry++)
            {
                CheckGroupGates(groupId, hasMembers: true);
                // 先查一次：若同名目录已存在，直接采用其 CID 而非重建。
                var existing = await _env.FindChildFolder(parentCid, folderName, ct)
                    .ConfigureAwait(false);
                if (existing is not null) return existing;
                var shortDelay = _env.Delay ?? Task.Delay;
                await shortDelay(TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(false);
            }

            CheckGroupGates(groupId, hasMembers: true);
            // Reached only if all three lookups came back null.
            var created = await TryCreateFolderAsync(parentCid, folderName, ct).ConfigureAwait(false);
            if (created is null)
            {
                _env.Engine.FailPreparing(groupId, L.T("创建文件夹失败"));
                Toast(L.F("创建文件夹「{0}」失败", folderName), true);
            }
            return created;
        }, ct).ConfigureAwait(false);
        return resolvedRootCid;
    }

    static HashSet<string> EstablisherChain(UploadFolderScanner.Entry? establisher)
    {
        var chain = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (establisher is null) return chain;
        // A top-level establisher has an empty directory, so the chain stays empty.
        var dir = RelativeDirectory(establisher.Rel);
        if (dir.Length == 0) return chain;
        var acc = string.Empty;
        foreach (var seg in dir.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            acc = acc.Length == 0 ? seg : acc + "/" + seg;
            chain.Add(acc);
        }
        return chain;
    }

    /// <summary>
    /// "a/b/x.jpg" gives "a/b" and "x.jpg" gives "". A slash at index 0, as in "/x", also gives "".
    /// </summary>
    static string RelativeDirectory(string rel)
    {
        var slash = rel.LastIndexOf('/');
        return slash > 0 ? rel[..slash] : string.Empty;
    }

    /// <summary>
    /// Folder keys use '/': on Windows "C:\P" and "C:\P\a\b" give "a/b".
    /// </summary>
    static string RelativeTo(string root, string path)
        => Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>
    /// Any failure except cancellation becomes null, which callers report with a toast;
    /// cancellation still propagates.
    /// </summary>
    async Task<string?> TryCreateFolderAsync(string parentId, string name, CancellationToken ct)
    {
        try
        {
            return await _env.CreateFolder(parentId, name, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>
    /// Trims only trailing separators so "…/a/" and "…/a" map to the same key.
    /// </summary>
    static string Normalize(string path)
        => path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Does nothing when no ShowToast hook is set.
    /// </summary>
    void Toast(string text, bool isError)
        => _env.ShowToast?.Invoke(text, isError);
}
