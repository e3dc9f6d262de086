/*
 * Manages the download queue and runs single segment requests. Every queue change takes `_sync`,
 * calls NotifyChanged before touching `_tasks`, updates the group stats, then calls Persist or
 * PersistNow. Calls that free or add work then call Pump. `_indexById` caches each task's list
 * position and is repaired or rebuilt whenever positions shift. Batch enqueue works in two locked
 * phases with unlocked file work between them, and the phases are tied together by pick-code
 * reservations. Folder placeholders keep a group visible while it is being enumerated, and Finish
 * or Fail turns each one into a final record.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zalbelor.Net.Transfer;

public sealed partial class DownloadEngine : IDisposable, INotifyPropertyChanged
{
    /// <summary>
    /// Requests whose task already sits at the same location are skipped, unless replacingFinished
    /// is set and that task is Completed or Failed. The finally block drops any reservation still
    /// held, even when building or inserting a task throws.
    /// </summary>
    public void EnqueueBatch(
        IReadOnlyList<DownloadRequest> requests,
        string? groupId,
        string? groupName,
        bool replacingFinished = false)
    {
        ArgumentNullException.ThrowIfNull(requests);
        if (requests.Count == 0)
        {
            return;
        }

        // Repeated pick codes in one call are dropped by ordinal comparison, and the first one is
        // kept: the codes A, B, A become A, B.
        List<DownloadRequest> normalized = new(requests.Count);
        HashSet<string> allPickCodes = new(StringComparer.Ordinal);
        foreach (DownloadRequest request in requests)
        {
            if (allPickCodes.Add(request.PickCode))
            {
                normalized.Add(request);
            }
        }

        List<(DownloadRequest Request, string Id, bool ReplaceFinished)> requested = new(normalized.Count);
        lock (_sync)
        {
            foreach (DownloadRequest request in normalized)
            {
                // The destination is the directory joined with the sanitized file name. It feeds
                // DuplicateTaskId, so the same request always hashes to the same copy id.
                string destination = Path.Combine(
                    request.DestinationDirectory,
                    LocalFileName.Sanitize(request.FileName));
                // The default id is the pick code itself. A hashed copy id is used only when a
                // task with that id is in another group or directory.
                string id = request.PickCode;
                bool replaceFinished = false;

                int? existingIndex = TaskIndexOf(id);
                if (existingIndex is int existingIndexValue)
                {
                    DownloadTaskState existing = _tasks[existingIndexValue];
                    // The pick code matches but the group or directory differs, so this request is
                    // a separate copy and gets a fixed hashed id instead of colliding with the
                    // existing task.
                    if (!SameDownloadLocation(existing, request.DestinationDirectory, groupId))
                    {
                        id = DuplicateTaskId(request.PickCode, groupId, destination, request.RelativePath);
                    }
                    else
                    {
                        // At the same location, a task may be replaced only if it is Completed or
                        // Failed and the caller asked for replacement; otherwise the request does
                        // nothing.
                        replaceFinished = replacingFinished
                            && existing.TaskStatus is DownloadTaskState.Status.Completed or DownloadTaskState.Status.Failed;
                        if (!replaceFinished)
                        {
                            continue;
                        }
                    }
                }

                // The plain id is free, but a copy made earlier under the hashed id may still
                // exist at this location. Reusing that id means enqueuing again does not create a
                // second copy.
                existingIndex = TaskIndexOf(id);
                if (existingIndex is null)
                {
                    string migratedId = DuplicateTaskId(request.PickCode, groupId, destination, request.RelativePath);
                    if (TaskIndexOf(migratedId) is int migratedIndex
                        && SameDownloadLocation(_tasks[migratedIndex], request.DestinationDirectory, groupId))
                    {
                        id = migratedId;
                    }
                }

                // The final id is checked again, so a task found through the hashed id gets the
                // same skip-or-replace choice as one found through the plain pick code.
                if (TaskIndexOf(id) is int sameLocationIndex
                    && SameDownloadLocation(_tasks[sameLocationIndex], request.DestinationDirectory, groupId))
                {
                    replaceFinished = replacingFinished
                        && _tasks[sameLocationIndex].TaskStatus
                            is DownloadTaskState.Status.Completed
                            or DownloadTaskState.Status.Failed;
                    if (!replaceFinished)
                    {
                        continue;
                    }
                }

                // Another EnqueueBatch call, still between its two phases, holds this pick code.
                // Skipping it keeps two batches from inserting the same file.
                if (_batchEnqueueReservations.Contains(request.PickCode))
                {
                    continue;
                }
                bool conflict = false;
                // While the id belongs to a task at another location, a new candidate is hashed
                // with the previous id as salt, so each try gives a different id. The loop ends at
                // a free id or at a task in the same location.
                while (TaskIndexOf(id) is int conflictIndex)
                {
                    if (SameDownloadLocation(_tasks[conflictIndex], request.DestinationDirectory, groupId))
                    {
                        break;
                    }
                    id = DuplicateTaskId(request.PickCode, groupId, destination, request.RelativePath, id);
                    if (_batchEnqueueReservations.Contains(request.PickCode))
                    {
                        conflict = true;
                        break;
                    }
                }
                if (conflict)
                {
                    continue;
                }

                // The reservation is held while the lock is released. The second phase must find
                // and remove it before it inserts the task.
                _batchEnqueueReservations.Add(request.PickCode);
                requested.Add((request, id, replaceFinished));
            }
        }

        // Nothing survived the first phase, so there is no clock read, file deletion or persist.
        if (requested.Count == 0)
        {
            return;
        }

        List<(DownloadTaskState Task, bool ReplaceFinished)> inserted = new(requested.Count);
        try
        {
            // The clock is read once for the whole batch. BatchAddedAt.Staggered gets that value
            // plus the task's position in the batch, which is 0, 1, 2 and so on through
            // inserted.Count.
            DateTime addedAt = _clock();
            foreach ((DownloadRequest request, string id, bool replaceFinished) in requested)
            {
                string destination = Path.Combine(
                    request.DestinationDirectory,
                    LocalFileName.Sanitize(request.FileName));
                // For a new task, a leftover ".part" file at the destination is deleted now. For a
                // replacement, deletion waits until the second phase confirms the old task is
                // still finished.
                if (!replaceFinished)
                {
                    TryDeleteFile(destination + ".part");
                }

                inserted.Add((new DownloadTaskState
                {
                    Id = id,
                    PickCode = request.PickCode,
                    FileName = request.FileName,
                    TotalBytes = request.FileSize,
                    ExpectedSha1 = request.ExpectedSha1,
                    DestinationPath = destination,
                    AddedAt = BatchAddedAt.Staggered(addedAt, inserted.Count),
                    GroupId = groupId,
                    GroupName = groupName,
                    RelativePath = request.RelativePath,
                    NeedsNameResolution = request.ResolveNameOnStart,
                    TaskStatus = DownloadTaskState.Status.Waiting,
                }, replaceFinished));
            }

            lock (_sync)
            {
                List<DownloadTaskState> fresh = new(inserted.Count);
                HashSet<string> replacedIds = new(StringComparer.Ordinal);
                foreach ((DownloadTaskState task, bool replaceFinished) in inserted)
                {
                    // Removing the reservation both checks it and uses it up. If it is already
                    // gone, the task is dropped. The key is the request's pick code, which is the
                    // same key reserved in the first phase.
                    if (!_batchEnqueueReservations.Remove(task.PickCode ?? task.Id))
                    {
                        continue;
                    }
                    // State may have changed while the lock was released. An existing task with
                    // this id is replaced only if replacement was asked for and the task is still
                    // Completed or Failed; otherwise the new task is thrown away.
                    if (TaskIndexOf(task.Id) is int existingIndex)
                    {
                        DownloadTaskState.Status existingStatus = _tasks[existingIndex].TaskStatus;
                        if (!replaceFinished
                            || existingStatus is not (
                                DownloadTaskState.Status.Completed
                                or DownloadTaskState.Status.Failed))
                        {
                            continue;
                        }

                        TryDeleteFile(task.DestinationPath + ".part");
                        replacedIds.Add(task.Id);
                    }
                    fresh.Add(task);
                }
                // Every task was discarded, so nobody is notified and nothing is persisted. The
                // finally block still runs after this return.
                if (fresh.Count == 0)
                {
                    return;
                }
                // Listeners are notified before `_tasks` changes, as NotifyChanged's contract
                // requires.
                NotifyChanged();
                if (replacedIds.Count > 0)
                {
                    // Replaced tasks are removed together with their per-task entries, so the new
                    // task with the same id starts with no URLs, retry state or live byte counts.
                    _tasks.RemoveAll(task => replacedIds.Contains(task.Id));
                    foreach (string id in replacedIds) DropTaskEntriesLocked(id);
                }
                // New tasks go to the top of the list in batch order. Inserting at i puts the
                // batch's first task at index 0, its second at 1, and so on.
                for (int i = 0; i < fresh.Count; i++)
                {
                    _tasks.Insert(i, fresh[i]);
                }
                // Insertions shift every position, so the index is rebuilt. Stats are fully
                // recounted after removals and only added to when nothing was replaced.
                RebuildIndex();
                if (replacedIds.Count > 0)
                {
                    RebuildStats();
                }
                else
                {
                    AddStatsForNewTasks(fresh);
                }
                // The new queue is saved and Pump can start waiting tasks, both while the lock is
                // still held.
                Persist();
                Pump();
            }
        }
        finally
        {
            // This drops any reservation the call still holds, for example after an exception
            // while building tasks. Removing one that was already used just returns false.
            lock (_sync)
            {
                foreach ((DownloadRequest request, _, _) in requested)
                {
                    _batchEnqueueReservations.Remove(request.PickCode);
                }
            }
        }
    }

    /// <summary>
    /// Two tasks share a location when their group ids match ordinally, with null equal to null,
    /// and their directories match after full-path normalization and trimming of trailing
    /// separators. Case is ignored only on Windows. For example, "C:\Dl\" and "c:\dl" match on
    /// Windows, but "/dl/" and "/Dl" do not on Linux.
    /// </summary>
    private static bool SameDownloadLocation(
        DownloadTaskState existing,
        string destinationDirectory,
        string? groupId)
    {
        if (!string.Equals(existing.GroupId, groupId, StringComparison.Ordinal))
        {
            return false;
        }
        // The existing task's directory is compared, not its file path, because a request brings
        // only a directory.
        string? existingDirectory = Path.GetDirectoryName(existing.DestinationPath);
        // GetDirectoryName gives null for a root path such as "C:\", and that case never counts as
        // the same location.
        if (existingDirectory is null)
        {
            return false;
        }
        try
        {
            StringComparison comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            // Trimming trailing separators makes "/data/dl/" and "/data/dl" compare equal after
            // GetFullPath.
            return string.Equals(
                Path.GetFullPath(existingDirectory).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar),
                Path.GetFullPath(destinationDirectory).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar),
                comparison);
        }
        catch (ArgumentException)
        {
            // If GetFullPath rejects a path with ArgumentException, the raw strings are compared
            // exactly.
            return string.Equals(existingDirectory, destinationDirectory, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// 为同一领取码在不同下载位置的任务生成稳定且独立的 ID。
    /// </summary>
    private static string DuplicateTaskId(
        string pickCode,
        string? groupId,
        string destination,
        string? relativePath,
        string? salt = null)
    {
        // The five inputs are joined with newlines and hashed with SHA-256, so identical inputs
        // always give the same id, while a different destination, relative path or salt gives a
        // different one. The result is the fixed prefix plus 64 uppercase hex characters.
        string material = string.Join(
            "\n",
            [pickCode, groupId ?? "", destination, relativePath ?? "", salt ?? ""]);
        string digest = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        return "__download_copy__" + digest;
    }

    /// <summary>
    /// 用解析出的服务器文件名替换任务中的临时名，并同步调整本地目标路径和相对路径。
    /// </summary>
    private static DownloadTaskState WithResolvedName(DownloadTaskState task, string serverName)
    {
        // Only the last path component changes. The destination keeps its directory, or "." if it
        // has none, and the relative path keeps everything up to its last '/'. For example,
        // "a/b/tmp.bin" with the server name "x.zip" becomes "a/b/x.zip", and "tmp.bin" becomes
        // "x.zip". FileName keeps the raw server name, while both paths use the sanitized one.
        string safeName = LocalFileName.Sanitize(serverName);
        string destination = Path.Combine(
            Path.GetDirectoryName(task.DestinationPath) ?? ".",
            safeName);
        string? relativePath = task.RelativePath;
        if (relativePath is not null)
        {
            int separator = relativePath.LastIndexOf('/');
            relativePath = (separator >= 0 ? relativePath[..(separator + 1)] : "") + safeName;
        }
        return task with
        {
            FileName = serverName,
            DestinationPath = destination,
            RelativePath = relativePath,
            NeedsNameResolution = false,
        };
    }

    /// <summary>
    /// 将解析出的服务器文件名批量写入待解析名称的任务。
    /// </summary>
    public int ResolveNames(IReadOnlyDictionary<string, string> nameByPickCode)
    {
        // Returns how many tasks were renamed. Tasks are looked up by pick code, or by id when the
        // pick code is null. Names that are blank or only whitespace are ignored.
        ArgumentNullException.ThrowIfNull(nameByPickCode);
        if (nameByPickCode.Count == 0)
        {
            return 0;
        }

        lock (_sync)
        {
            // Updates are collected first and applied afterwards, because UpdateLocked replaces
            // list entries, and doing that during the foreach would break the enumerator.
            List<(string Id, string Name)> updates = [];
            foreach (DownloadTaskState task in _tasks)
            {
                if (!task.NeedsNameResolution)
                {
                    continue;
                }
                if (nameByPickCode.TryGetValue(task.PickCode ?? task.Id, out string? name)
                    && !string.IsNullOrWhiteSpace(name))
                {
                    updates.Add((task.Id, name));
                }
            }
            if (updates.Count == 0)
            {
                return 0;
            }

            NotifyChanged();
            foreach ((string id, string name) in updates)
            {
                UpdateLocked(id, task => WithResolvedName(task, name));
            }
            Persist();
            return updates.Count;
        }
    }

    /// <summary>
    /// 立即展示一个自动下载目录，并以“目录准备中”占位项保持它出现在
    /// 下载队列中；真正的文件任务会在枚举过程中插入到它的上方。
    /// </summary>
    public void EnqueuePreparingFolder(string groupId, string groupName, string destinationDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(groupId);
        ArgumentException.ThrowIfNullOrEmpty(groupName);
        ArgumentException.ThrowIfNullOrEmpty(destinationDirectory);

        lock (_sync)
        {
            // Clearing both markers puts the group back into its open state, so a folder
            // enumerated again can be sealed and reported once more.
            _notifiedGroups.Remove(groupId);
            _sealedGroups.Remove(groupId);
            string placeholderId = FolderPlaceholderId(groupId);
            string destination = Path.Combine(destinationDirectory, LocalFileName.Sanitize(groupName));
            // A placeholder in any status other than Completed or Failed is left alone, so
            // repeated calls during enumeration do not reset it. A finished placeholder is
            // replaced with a fresh one.
            if (TaskIndexOf(placeholderId) is int existing
                && _tasks[existing].TaskStatus is not (
                    DownloadTaskState.Status.Completed
                    or DownloadTaskState.Status.Failed))
            {
                return;
            }
            DownloadTaskState placeholder = new()
            {
                Id = placeholderId,
                FileName = groupName,
                TotalBytes = 0,
                DestinationPath = destination,
                AddedAt = _clock(),
                GroupId = groupId,
                GroupName = groupName,
                TaskStatus = DownloadTaskState.Status.Preparing,
            };
            NotifyChanged();
            // Any older placeholder with this id is removed, and the new one goes to the top.
            // Index and stats are rebuilt because positions shift.
            _tasks.RemoveAll(task => task.Id == placeholderId);
            _tasks.Insert(0, placeholder);
            RebuildIndex();
            RebuildStats();
            Persist();
        }
    }

    /// <summary>枚举完成后把无文件的目录占位收口为完成目录记录；有文件时移除占位。</summary>
    public void FinishPreparingFolder(string groupId)
    {
        ArgumentException.ThrowIfNullOrEmpty(groupId);
        lock (_sync)
        {
            // The group is sealed even when no placeholder exists, so the return below still
            // leaves the group closed.
            SealGroup(groupId);
            string placeholderId = FolderPlaceholderId(groupId);
            if (TaskIndexOf(placeholderId) is not int index)
            {
                return;
            }
            // The result depends on the group's RealCount. If it is positive, the placeholder is
            // removed and the group-finished check runs. If it is zero, the placeholder becomes a
            // Completed record with zero bytes.
            bool hasChildren = _groupStats.TryGetValue(groupId, out DownloadGroupStats stats)
                && stats.RealCount > 0;
            NotifyChanged();
            if (hasChildren)
            {
                _tasks.RemoveAt(index);
                RebuildIndex();
                RebuildStats();
                CheckGroupFinished(groupId);
            }
            else
            {
                DownloadTaskState old = _tasks[index];
                DownloadTaskState updated = old with
                {
                    TaskStatus = DownloadTaskState.Status.Completed,
                    ReceivedBytes = 0,
                    TotalBytes = 0,
                };
                _tasks[index] = updated;
                StatsApply(old, updated);
                try
                {
                    // The local directory is the placeholder's destination, meaning the chosen
                    // directory plus the sanitized group name.
                    Directory.CreateDirectory(updated.DestinationPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // 本地目录创建失败不影响空目录任务的完成状态。
                }
            }
            Persist();
        }
    }

    /// <summary>把目录准备占位标记为失败。</summary>
    public void FailPreparingFolder(string groupId, string message)
    {
        ArgumentException.ThrowIfNullOrEmpty(groupId);
        ArgumentNullException.ThrowIfNull(message);
        lock (_sync)
        {
            SealGroup(groupId);
            string id = FolderPlaceholderId(groupId);
            // The pending-failure entry is stored under the placeholder id before the status
            // changes. UpdateLocked then marks the placeholder Failed with the message, or does
            // nothing if the placeholder is missing.
            _pendingFailure[id] = new PendingFailure(
                "enumerate", null, "enumerate", null,
                null, null, null, null, null, null,
                null, null, null, null, null, null,
                null);
            UpdateLocked(id, task => task with
            {
                TaskStatus = DownloadTaskState.Status.Failed,
                ErrorMessage = message,
            });
        }
    }

    /// <summary>暂停任务（内存内部状态反映）。在锁内调用 <see cref="Persist"/> 落盘已暂停任务。</summary>
    public void Pause(string id)
    {
        // Forwards a one-item list, so single and batch pause share the same locking and
        // persistence.
        Pause([id]);
    }

    /// <summary>暂停任务（内存内部状态反映）。在锁内调用 <see cref="Persist"/> 落盘已暂停任务。</summary>
    public void Pause(IReadOnlyList<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (ids.Count == 0)
        {
            return;
        }
        lock (_sync)
        {
            // The set removes duplicate ids and makes each lookup in the loop constant time.
            HashSet<string> idSet = new(ids);
            FlushProgress(); // 在 TaskStatus 改变前落盘进度，避免最后片段丢失
            NotifyChanged();
            bool changed = false;
            for (int i = 0; i < _tasks.Count; i++)
            {
                if (!idSet.Contains(_tasks[i].Id))
                {
                    continue;
                }
                DownloadTaskState.Status status = _tasks[i].TaskStatus;
                // Preparing and Waiting tasks are paused directly, and Running tasks have all
                // their segments cancelled first. Paused, Completed, Failed and any other status
                // are left unchanged.
                if (status is not (DownloadTaskState.Status.Preparing or DownloadTaskState.Status.Waiting))
                {
                    if (status != DownloadTaskState.Status.Running)
                    {
                        continue;
                    }
                    CancelAllSegments(_tasks[i].Id);
                }
                // Dropping these token entries ties verification and finalize retries to the run
                // that created them, so a paused task has neither.
                _integrityVerificationTokens.Remove(_tasks[i].Id);
                _finalizeRetryTokens.Remove(_tasks[i].Id);
                DownloadTaskState old = _tasks[i];
                _tasks[i] = old with { TaskStatus = DownloadTaskState.Status.Paused };
                StatsApply(old, _tasks[i]);
                changed = true;
            }
            // Stats are checked even when nothing changed. Persist and Pump run only when at least
            // one task was paused, and Pump lets the freed slots go to other waiting tasks.
            VerifyStats();
            if (changed)
            {
                Persist();
                Pump();
            }
        }
    }

    /// <summary>
    /// 恢复一个或多个已暂停/失败任务；成功和取消是终态。文件夹展开占位
    /// 不直接进入下载队列，等目录枚举命令重新启动。
    /// </summary>
    public void Resume(string id)
    {
        Resume([id]);
    }

    /// <summary>
    /// 恢复一个或多个已暂停/失败任务；成功和取消是终态。文件夹展开占位
    /// 不直接进入下载队列，等目录枚举命令重新启动。
    /// </summary>
    public void Resume(IReadOnlyList<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (ids.Count == 0)
        {
            return;
        }
        lock (_sync)
        {
            HashSet<string> idSet = new(ids);
            // An explicit resume removes the ids from the network-interrupted set, so
            // ResumeNetworkInterrupted will not touch them again. The resets below run for every
            // requested id, even ids that are not resumable.
            _networkInterruptedIds.ExceptWith(idSet);
            foreach (string id in idSet)
            {
                ResetHttpRecoveryStateLocked(id, resetAttempts: true);
                ResetBlockSchedulingStateLocked(id);
                _segmentResetAttempts.Remove(id);
                _taskStartedAt.Remove(id); // 恢复后从头计算启动时间
            }
            NotifyChanged();
            bool changed = false;
            for (int i = 0; i < _tasks.Count; i++)
            {
                // Only Paused or Failed tasks resume, and their error message is cleared. Folder
                // placeholders go back to Preparing instead of Waiting, so Pump does not treat
                // them as downloads.
                if (idSet.Contains(_tasks[i].Id)
                    && _tasks[i].TaskStatus is DownloadTaskState.Status.Paused
                        or DownloadTaskState.Status.Failed)
                {
                    DownloadTaskState old = _tasks[i];
                    DownloadTaskState.Status resumed = old.IsFolderPlaceholder
                        ? DownloadTaskState.Status.Preparing
                        : DownloadTaskState.Status.Waiting;
                    _tasks[i] = old with { TaskStatus = resumed, ErrorMessage = null };
                    StatsApply(old, _tasks[i]);
                    changed = true;
                }
            }
            VerifyStats();
            if (changed)
            {
                Persist();
                Pump();
            }
        }
    }

    /// <summary>
    /// 网络恢复后只续传因 HTTP 流中断而失败的项目。普通 Failed（如
    /// 授权、IntegrityMismatch、DiskFull）不因网络恢复自动重试。
    /// </summary>
    public void ResumeNetworkInterrupted()
    {
        lock (_sync)
        {
            // Only ids still in the queue and still Failed are resumed. The set is cleared either
            // way, so each interruption is resumed at most once.
            if (_networkInterruptedIds.Count == 0)
            {
                return;
            }
            List<string> ids = _tasks
                .Where(task => _networkInterruptedIds.Contains(task.Id)
                    && task.TaskStatus == DownloadTaskState.Status.Failed)
                .Select(task => task.Id)
                .ToList();

            _networkInterruptedIds.Clear();
            if (ids.Count == 0)
            {
                return;
            }
            // Resume is called while `_sync` is still held, and the lock statement lets the same
            // thread enter it again.
            Resume(ids);
        }
    }

    /// <summary>移除一个或多个任务（取消并删除本地 part 文件）。</summary>
    public void Cancel(string id)
    {
        Cancel([id]);
    }

    /// <summary>移除一个或多个任务（取消并删除本地 part 文件）。</summary>
    public void Cancel(IReadOnlyList<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        if (ids.Count == 0)
        {
            return;
        }
        lock (_sync)
        {
            HashSet<string> idSet = new(ids);
            _networkInterruptedIds.ExceptWith(idSet);
            // Segments are cancelled before the ".part" files are deleted, so no writer is still
            // feeding a file being removed.
            foreach (string id in ids)
            {
                _integrityVerificationTokens.Remove(id);
                _finalizeRetryTokens.Remove(id);
                CancelAllSegments(id);
            }
            foreach (DownloadTaskState task in _tasks)
            {
                // Completed tasks keep their file, and every other status loses its ".part" file.
                // For example, cancelling a Paused task deletes its partial data.
                if (idSet.Contains(task.Id) && task.TaskStatus != DownloadTaskState.Status.Completed)
                {
                    TryDeleteFile(task.DestinationPath + ".part");
                }
            }
            NotifyChanged();
            _tasks.RemoveAll(t => idSet.Contains(t.Id));
            // Resolvers and per-task entries are dropped for every id passed in, including ids
            // that had no task.
            foreach (string id in ids)
            {
                _resolvers.Remove(id);
                DropTaskEntriesLocked(id);
            }
            RebuildIndex();
            RebuildStats();
            // PersistNow is used here, as in ClearCompleted, instead of Persist.
            PersistNow();
            Pump();
        }
    }

    /// <summary>清除已完成的任务（所在分组仍有未完成任务的除外），并立即落盘。</summary>
    public void ClearCompleted()
    {
        lock (_sync)
        {
            NotifyChanged();
            // A group stays whole until all its tasks are Completed. If group G has one Completed
            // task and one Paused task, both are kept, while Completed tasks outside any group are
            // always removed.
            HashSet<string> unfinishedGroups = [.._tasks
                .Where(t => t.GroupId is not null && t.TaskStatus != DownloadTaskState.Status.Completed)
                .Select(t => t.GroupId!)];
            _tasks.RemoveAll(t =>
                t.TaskStatus == DownloadTaskState.Status.Completed
                && (t.GroupId is null || !unfinishedGroups.Contains(t.GroupId)));
            RebuildIndex();
            RebuildStats();
            PersistNow();
        }
    }

    /// <summary>
    /// A file that is missing, locked or denied is skipped without an error, so cancel and enqueue
    /// carry on.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 删除失败（如文件被占用）时忽略
        }
    }

    /// <summary>
    /// Removes every per-task entry keyed by the id, so a later task reusing the id starts fresh.
    /// It must run under `_sync`.
    /// </summary>
    private void DropTaskEntriesLocked(string id)
    {
        _downloadUrls.Remove(id);
        _downloadInfoCache.Remove(id);
        _segmentResetAttempts.Remove(id);
        ResetHttpRecoveryStateLocked(id, resetAttempts: true);
        ResetBlockSchedulingStateLocked(id);
        _taskStartedAt.Remove(id);
        _pendingFailure.Remove(id);
        _addressAttempts.Remove(id);
        RemoveLiveReceivedForTaskLocked(id);
    }

    /// <summary>原地修改一个任务（不改 Id）并落盘。锁内调用。</summary>
    private void UpdateLocked(string id, Func<DownloadTaskState, DownloadTaskState> mutate)
    {
        // An unknown id does nothing. Otherwise the stats are moved from the old state to the new
        // one before notifying and persisting.
        if (TaskIndexOf(id) is not int index)
        {
            return;
        }
        DownloadTaskState old = _tasks[index];
        DownloadTaskState updated = mutate(old);
        _tasks[index] = updated;
        StatsApply(old, updated);
        NotifyChanged();
        Persist();
    }

    /// <summary>
    /// 触发 <see cref="PropertyChanged"/>（属性名 <c>Tasks</c>，包括聚合计数）。
    /// 应在锁内、修改 <c>_tasks</c> 之前调用，这样前端读取 <see cref="Tasks"/> 依旧是旧快照。
    /// </summary>
    private void NotifyChanged()
    {
        PropertyChanged?.Invoke(this, TasksChangedArgs);
    }

    private int? TaskIndexOf(string id)
    {
        // The cached position is trusted only if it still points at a task with this id. If not,
        // the whole index is rebuilt and checked again, and null means the id is absent.
        if (!_indexById.TryGetValue(id, out int index))
        {
            return null;
        }
        if (index < _tasks.Count && _tasks[index].Id == id)
        {
            return index;
        }
        RebuildIndex();
        return _indexById.TryGetValue(id, out index) && index < _tasks.Count
            && _tasks[index].Id == id
            ? index : null;
    }

    private void RebuildIndex()
    {
        // TryAdd keeps the first position when two tasks share an id.
        _indexById = new Dictionary<string, int>();
        for (int index = 0; index < _tasks.Count; index++)
        {
            _indexById.TryAdd(_tasks[index].Id, index);
        }
    }

    /// <summary>段按 <c>任务Id#下标</c> 的键引用。</summary>
    internal static string SegKey(string taskId, int index) => $"{taskId}#{index}";

    /// <summary>
    /// 文件夹展开占位任务的 ID（展开未完成时保持文件夹可见）。
    /// </summary>
    internal static string FolderPlaceholderId(string groupId) => $"__folder_download__{groupId}";

    internal static (string TaskId, int Index)? ParseKey(string key)
    {
        // Splitting at the last '#' lets task ids that contain '#' round-trip through SegKey:
        // "a#b#3" gives ("a#b", 3). A missing '#' or a suffix that is not a number gives null.
        int pos = key.LastIndexOf('#');
        if (pos < 0)
        {
            return null;
        }
        if (!int.TryParse(key.AsSpan(pos + 1), out int index))
        {
            return null;
        }
        return (key[..pos], index);
    }

    public void Dispose()
    {
        // Repeat calls return at once. Tokens are cancelled and writers closed under the lock,
        // then the lifetime token, HTTP client and store are disposed outside it.
        if (_disposed) return;
        _disposed = true;
        lock (_sync)
        {
            foreach (CancellationTokenSource retryCts in _httpRetryCancellations.Values)
            {
                retryCts.Cancel();
                retryCts.Dispose();
            }
            _httpRetryCancellations.Clear();
            foreach (CancellationTokenSource refreshCts in _proactiveRefreshCancellations.Values)
            {
                refreshCts.Cancel();
                refreshCts.Dispose();
            }
            _proactiveRefreshCancellations.Clear();
            _cdnCircuitWakeCts?.Cancel();
            _cdnCircuitWakeCts?.Dispose();
            _cdnCircuitWakeCts = null;

            // Segment token sources are cancelled here but not disposed, and running segments see
            // the cancellation through their tokens.
            foreach (CancellationTokenSource cts in _segTasks.Values)
            {
                cts.Cancel();
            }
            _segTasks.Clear();
            _pendingSegmentStarts.Clear();
            _pendingSegmentKeys.Clear();

            foreach (FileStream writer in _writers.Values)
            {
                writer.Dispose();
            }
            _writers.Clear();
        }
        _lifetimeCts.Cancel();
        _lifetimeCts.Dispose();
        _httpClient.Dispose();
        // The redirect probe client is disposed only when the engine owns it.
        if (_ownsRedirectProbeClient)
        {
            _redirectProbeClient.Dispose();
        }
        _store.Dispose();
    }

    private static string SegRangeString(DownloadSegment seg)
    {
        // An End below Start means an open-ended range: Start 100 with End -1 gives "100-", while
        // End 199 gives "100-199".
        return seg.End < seg.Start ? $"{seg.Start}-" : $"{seg.Start}-{seg.End}";
    }

    /// <summary>
    /// 执行单个分块请求：自行跟随重定向，再把响应流写入该段。
    /// </summary>
    private async Task RunSegmentAsync(
        string taskId,
        int segIndex,
        HttpRequestMessage request,
        CancellationTokenSource cts)
    {
        // The key is built from the task id and segment index, and every Handle call for this
        // segment uses it.
        string key = SegKey(taskId, segIndex);
        CancellationToken ct = cts.Token;
        HttpResponseMessage? response = null;
        try
        {
            SegmentResponse exchange;
            // Disposing the request after redirects are followed leaves the response open to read.
            using (request)
            {
                exchange = await SendFollowingRedirectsAsync(request, ct).ConfigureAwait(false);
                response = exchange.Response;
            }
            bool accepted;
            lock (_sync)
            {
                // Redirects are added to the task's running total across all its segments.
                _redirectCounts[taskId] = (_redirectCounts.TryGetValue(taskId, out int current) ? current : 0)
                    + exchange.Redirects;
                // Any encoding other than identity makes the length -1, so HandleResponse does not
                // compare an encoded byte count with the range size.
                bool encoded = response.Content.Headers.ContentEncoding
                    .Any(encoding => !string.Equals(encoding, "identity", StringComparison.OrdinalIgnoreCase));
                accepted = HandleResponse(
                    key,
                    (int)response.StatusCode,
                    cts,
                    encoded ? -1 : response.Content.Headers.ContentLength ?? -1);
                if (accepted
                    && _segmentThroughputs.TryGetValue(key, out DownloadThroughputTracker? block)
                    && _taskThroughputs.TryGetValue(taskId, out DownloadThroughputTracker? aggregate))
                {
                    // 只统计已接受的块从开始到收到响应的耗时。
                    aggregate.ObserveResponse(_clock() - block.StartedAt);
                }
            }
            if (!accepted)
            {
                int statusCode = (int)response.StatusCode;
                // A response below 200 or above 299 is read and classified as a failure, except
                // 416. An unaccepted 2xx or 416 is simply disposed. For example, 503 goes to
                // HandleHttpFailure, while 416 does not.
                if (statusCode is < 200 or (> 299 and not 416))
                {
                    // 失败响应体不写入输出文件，交给 HTTP 故障分类处理。
                    byte[] failureBody = await ReadFailureBodyAsync(response.Content, ct).ConfigureAwait(false);
                    lock (_sync)
                    {
                        HandleHttpFailure(key, cts, response, failureBody, exchange);
                    }
                }
                response.Dispose();
                response = null;
                lock (_sync)
                {
                    // Pump runs after a rejected response so the scheduler can fill the slot.
                    Pump();
                }
                return;
            }

            Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            byte[] buffer = new byte[SegmentReadBufferSize];
            while (true)
            {
                // Each read first waits at the throttle gate and then has a stall timeout. Every
                // chunk is handed to HandleData under the lock, and a read of 0 marks the end of
                // the stream.
                await WaitForThrottleGateAsync(ct).ConfigureAwait(false);
                int read = await ReadWithStallTimeoutAsync(stream, buffer, ct).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                lock (_sync)
                {
                    HandleData(key, buffer, read, cts);
                }
            }
            lock (_sync)
            {
                // A normal end of stream finishes the segment with no error and no cancellation.
                HandleFinish(key, cts, null, false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            lock (_sync)
            {
                HandleFinish(key, cts, null, true);
            }
        }
        catch (Exception ex)
        {
            lock (_sync)
            {
                HandleFinish(key, cts, ex, false);
            }
        }
        finally
        {
            // The response is disposed if it is still held, and the segment's bookkeeping is
            // released on every path.
            response?.Dispose();
            lock (_sync)
            {
                ReleaseFinishedSegmentLocked(key, cts);
            }
        }
    }
}
