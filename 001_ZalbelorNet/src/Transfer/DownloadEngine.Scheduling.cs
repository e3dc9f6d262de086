/*
 * Schedules the engine's download tasks, from dispatch through address resolution to segment
 * transfer, plus the .part writers, read throttling and progress flushing. Pump starts pending
 * segments, then pops waiting tasks oldest-added first until _runningTotal reaches _maxConcurrent.
 * Start runs a disk preflight and marks the task running; RunStartAsync then resolves its address,
 * rebuilds segments, preallocates the .part file and queues pending segments. Address lookups
 * share batches that also pull in other running or waiting tasks, and a prefetch path fills the
 * cache ahead of dispatch. Async continuations re-take _sync and drop results whose address
 * generation has changed.
 */
using System.ComponentModel;

namespace Zalbelor.Net.Transfer;

public sealed partial class DownloadEngine : IDisposable, INotifyPropertyChanged
{
    /// <summary>
    /// Creates the .part file and its directory when missing, since FileMode.Open would otherwise
    /// throw. A negative seekTo is clamped to 0. When truncate is set the file is emptied before
    /// seeking. FileShare.ReadWrite lets other handles open the same file while this writer holds
    /// it.
    /// </summary>
    private void OpenWriter(string key, string partPath, long seekTo, bool truncate = false)
    {
        if (!File.Exists(partPath))
        {
            var dir = Path.GetDirectoryName(partPath);
            if (!string.IsNullOrEmpty(dir)) { Directory.CreateDirectory(dir); }
            File.WriteAllBytes(partPath, Array.Empty<byte>()); // 创建空占位文件
        }
        // Closing first keeps one stream per key; otherwise the assignment below would replace a
        // live stream without disposing it.
        CloseWriter(key);
        var fs = new FileStream(partPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
        if (truncate) { fs.SetLength(0); }
        fs.Seek(Math.Max(0L, seekTo), SeekOrigin.Begin);
        _writers[key] = fs;
    }

    /// <summary>打开 .part 写入器失败：记录失败阶段并标记任务失败，取消其分片后继续派发</summary>
    private void FailWriterOpen(string taskId, Exception error)
    {
        // Only an IOException can be classed as disk-full, and its whole inner chain is checked;
        // any other exception type is reported as a "save" failure.
        var disk = error is IOException io && IsDiskFullError(io);
        _pendingFailure[taskId] = new PendingFailure(
            "transfer", error.HResult, disk ? "disk" : "save", null,
            $"{error.GetType().Name}({error.HResult})",
            null, null, null, null, null, null, null, null, null, null, null, null);
        MarkFailed(taskId, disk ? "磁盘空间不足" : "写入文件失败：" + error.Message);
        CancelAllSegments(taskId);
        // Re-pumps so dispatch of other waiting tasks continues after this task fails.
        Pump();
    }

    private void CloseWriter(string key)
    {
        // Removing a key that is not present does nothing.
        if (_writers.Remove(key, out var fs)) { fs.Dispose(); }
    }

    /// <summary>沿异常链判断是否为磁盘空间不足。</summary>
    internal static bool IsDiskFullError(Exception error)
    {
        // Walks from the outer exception inward, so a disk-full cause wrapped in other exceptions
        // is still found.
        for (var current = error; current != null; current = current.InnerException)
        {
            var hr = current.HResult;
            var code = hr & 0xFFFF;
            // Win32 errors wrapped as HRESULTs carry 0x8007 in the high 16 bits, with the Win32
            // code in the low 16. For example, hr 0x80070070 matches, and its code 0x70 returns
            // true.
            if ((hr & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000))
            {
                if (code == 0x27 || code == 0x70) { return true; } // ERROR_HANDLE_DISK_FULL / ERROR_DISK_FULL
            }
            if (hr == 28) { return true; } // ENOSPC 直通原生错误
        }
        return false;
    }

    /// <summary>
    /// 令牌桶节流：按读取字节扣减令牌；令牌为负且需暂停的时长不小于最小可调度暂停时，
    /// 关闭节流门并在暂停结束后释放。
    /// </summary>
    private void ThrottleIfNeeded(int byteCount)
    {
        var limit = SpeedLimitBytesPerSec;
        // A limit of zero or less means unlimited. The refill time is not advanced here, but a
        // later refill is still capped at one second of tokens.
        if (limit <= 0) { return; }
        var now = _clock();
        // A clock that steps backwards yields zero elapsed time rather than removing tokens.
        var elapsed = Math.Max(0.0, (now - _rateLastRefill).TotalSeconds);
        _rateLastRefill = now;
        // Tokens refill at limit per second and are capped at one second's worth. Example: at
        // 1,000,000 B/s with 0 tokens, 0.1 s adds 100,000; reading 300,000 bytes leaves -200,000,
        // which is a 0.2 s pause.
        _rateTokens = Math.Min(limit, _rateTokens + elapsed * limit);
        _rateTokens -= byteCount;
        // While a gate is already closed, reads still deepen the debt, and later pauses grow to
        // repay it. No second gate is created.
        if (_rateTokens < 0 && !_rateThrottled)
        {
            var pauseSeconds = -_rateTokens / limit;
            // Debts shorter than the minimum pause are not scheduled. The negative balance carries
            // over and is repaid by later refills.
            if (TimeSpan.FromSeconds(pauseSeconds) >= MinSchedulableThrottlePause)
            {
                _rateThrottled = true;
                // RunContinuationsAsynchronously stops waiting readers from running inline inside
                // TrySetResult.
                var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _throttleGate = gate;
                ReleaseThrottleAsync(TimeSpan.FromSeconds(pauseSeconds), gate);
            }
        }
    }

    /// <summary>
    /// 暂停结束（或引擎关闭）后解除节流、恢复待传分片并打开节流门
    /// </summary>
    private async Task ReleaseThrottleAsync(TimeSpan pause, TaskCompletionSource gate)
    {
        // Cancellation of the engine lifetime ends the wait early, but the gate is still opened so
        // readers are not left blocked.
        try { await _delay(pause, _lifetimeCts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        lock (_sync)
        {
            _rateThrottled = false;
            // Clears the field only if it still holds this gate, so a newer gate created meanwhile
            // is kept.
            if (ReferenceEquals(_throttleGate, gate)) { _throttleGate = null; }
            // Segment starts deferred during the pause are resumed under the same lock.
            PumpPendingSegmentStartsLocked();
        }
        gate.TrySetResult();
    }

    /// <summary>传输读循环：等待节流门打开</summary>
    private async Task WaitForThrottleGateAsync(CancellationToken ct)
    {
        TaskCompletionSource? gate;
        // The gate is read under the lock and awaited outside it, so _sync is never held across
        // the await.
        lock (_sync) { gate = _throttleGate; }
        if (gate is null) { return; }
        // WaitAsync lets the read loop abandon the wait on cancellation without completing the
        // shared gate.
        await gate.Task.WaitAsync(ct).ConfigureAwait(false);
    }

    private void ScheduleProgressFlush()
    {
        // 250ms 节流进度刷新（锁内调用）
        if (_progressFlushScheduled) { return; }
        // The flag allows at most one pending flush. Progress arriving within the 250 ms window is
        // coalesced into it.
        _progressFlushScheduled = true;
        _ = ProgressFlushLoopAsync();
    }

    private async Task ProgressFlushLoopAsync()
    {
        try { await _delay(TimeSpan.FromMilliseconds(250), _lifetimeCts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }
        lock (_sync)
        {
            // The flag is cleared before flushing so the next update can arm a new timer.
            _progressFlushScheduled = false;
            FlushProgress();
        }
    }

    private void FlushProgress()
    {
        // With no live counters, no change notification is raised.
        if (_liveReceived.Count == 0) { return; }
        NotifyChanged();
        // Iterates a snapshot. Entries are not removed here, so each flush reapplies the latest
        // received count for every known segment.
        foreach (var (key, value) in _liveReceived.ToList())
        {
            // Keys are parsed into a task id and segment index. Keys that fail to parse, or whose
            // task or segment list is gone, are skipped.
            if (ParseKey(key) is { } parsed && TaskIndexOf(parsed.TaskId) is { } index
                && _tasks[index].Segments is { } segs)
            {
                int? si = null;
                // Matches on the segment's Index field, not its list position, because the two can
                // differ.
                for (var i = 0; i < segs.Count; i++) { if (segs[i].Index == parsed.Index) { si = i; break; } }
                if (si is { } s)
                {
                    var segments = segs.Select((seg, i) => i == s ? seg with { Received = value } : seg).ToList();
                    var old = _tasks[index];
                    // ReceivedBytes is recomputed as the sum over segments. For example, segments
                    // at 100 and 250 give 350.
                    var updated = old with { Segments = segments, ReceivedBytes = segments.Sum(x => x.Received) };
                    _tasks[index] = updated;
                    // Passes both the old and new records so the aggregate stats can apply the
                    // difference.
                    StatsApply(old, updated);
                }
            }
        }
    }

    /// <summary>
    /// 启动等待中的任务，直到达到全局上限。
    /// </summary>
    private void Pump()
    {
        if (_disposed || _isTerminating) { return; }
        // CDN 熔断期间停止启动，并预约熔断结束后唤醒
        if (ActiveCdnCircuitRemainingLocked() is { })
        {
            // Schedules a wake-up for when the circuit ends, so dispatch resumes without an
            // external trigger.
            ScheduleCdnCircuitWakeLocked();
            return;
        }
        // Pending segment starts of already-running tasks are served before any new task starts.
        PumpPendingSegmentStartsLocked();
        while (_runningTotal < _maxConcurrent)
        {
            var id = PopWaiting();
            if (id is null) { break; }
            // Ids of tasks that no longer exist are skipped, and the loop pulls the next one.
            if (TaskIndexOf(id) is not { } index) { continue; }
            Start(_tasks[index]);
        }
    }

    /// <summary>
    /// Sorts descending by Added time, so the oldest task ends up at the tail. Example: Added
    /// t1&lt;t2&lt;t3 sorts to [t3,t2,t1], and popping the tail yields t1.
    /// </summary>
    private static int CompareWaiting(WaitingEntry a, WaitingEntry b) => b.Added.CompareTo(a.Added);

    /// <summary>按添加时间降序维持等待列表顺序</summary>
    private void SortWaitingIfNeeded()
    {
        if (!_waitingListDirty) { return; }
        _waitingList.Sort(CompareWaiting);
        _waitingListDirty = false;
    }

    /// <summary>
    /// 从列表尾部弹出下一个等待任务；列表无命中而仍有等待任务时重算统计后再试。
    /// </summary>
    private string? PopWaiting()
    {
        if (PopWaitingFromList() is { } fromList) { return fromList; }
        // _waitingTotal still counts waiting tasks although the list gave nothing, so the list is
        // rebuilt from the status table and tried once more.
        if (_waitingTotal <= 0) { return null; }
        RebuildStats(); // 回归守卫：镜像不可信时从状态表重算
        return PopWaitingFromList();
    }

    private string? PopWaitingFromList()
    {
        SortWaitingIfNeeded();
        while (_waitingList.Count > 0)
        {
            var head = _waitingList[^1];
            // Entries are removed even when rejected below. Stale entries for deleted,
            // no-longer-waiting or folder-placeholder tasks are discarded for good.
            _waitingList.RemoveAt(_waitingList.Count - 1);
            _waitingIds.Remove(head.Id);
            if (TaskIndexOf(head.Id) is { } index
                && _tasks[index].TaskStatus == DownloadTaskState.Status.Waiting
                && !_tasks[index].IsFolderPlaceholder)
            {
                return head.Id;
            }
        }
        return null;
    }

    private void Start(DownloadTaskState task)
    {
        // 对待传字节量做磁盘余量预检查
        if (IsDiskInsufficient(task.Id, task.TotalBytes - task.ReceivedBytes, task.DestinationPath))
        {
            // Fails before any network work. Pump's loop then carries on with the next waiting
            // task.
            _pendingFailure[task.Id] = new PendingFailure("preflight", null, "disk", null, null, null, null, null, null, null, null, null, null, null, null, null, null);
            MarkFailed(task.Id, "磁盘空间不足");
            return;
        }
        // Clears error and attention fields left over from a previous failed or cancelled run.
        UpdateLocked(task.Id, t => t with
        {
            TaskStatus = DownloadTaskState.Status.Running,
            ErrorMessage = null,
            Cancelling = false,
            Failed = false,
            Completed = false,
            ErrorCode = null,
            ErrorKind = null,
            AttentionEndTime = null
        });
        // Marked as awaiting an address so batches built for other tasks can include it.
        _pendingAddressIds.Add(task.Id);
        // TryAdd keeps the first start time across restarts.
        _taskStartedAt.TryAdd(task.Id, _clock());
        // The generation is captured now; results are discarded if it changes before they arrive.
        _ = RunStartAsync(task.Id, _addressGeneration, _lifetimeCts.Token);
    }

    private async Task RunStartAsync(string taskId, int generation, CancellationToken ct)
    {
        DownloadInfo info;
        try
        {
            DownloadTaskState task;
            lock (_sync)
            {
                // The task is read under the lock, and the address is resolved outside it.
                if (generation != _addressGeneration || TaskIndexOf(taskId) is not { } index) { return; }
                task = _tasks[index];
            }
            info = await ResolveDownloadInfoAsync(task, ct).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            lock (_sync)
            {
                if (generation != _addressGeneration) { return; } // 代际已变：旧会话的结果丢弃
                _pendingAddressIds.Remove(taskId);
                _recoveryAddressIds.Remove(taskId);
                // Only a task still running is failed. A task paused or cancelled meanwhile just
                // loses its pending-address state.
                if (TaskIndexOf(taskId) is { } index && _tasks[index].TaskStatus == DownloadTaskState.Status.Running)
                {
                    // 地址阶段的网络中断：标记任务并通知上层
                    if (error is not OperationCanceledException &&
                        Zalbelor.Net.Networking.NetworkReachabilityMonitor.IsNetworkInterruption(error))
                    {
                        _networkInterruptedIds.Add(taskId);
                        OnNetworkInterrupted?.Invoke();
                    }
                    var (code, kind) = Zalbelor.Net.Transfer.TransferFailure.Classify(error);
                    _pendingFailure[taskId] = new PendingFailure(
                        "address", code, kind,
                        _addressAttempts.TryGetValue(taskId, out var attemptCount) ? attemptCount : 1,
                        Zalbelor.Net.Transfer.TransferFailure.UnderlyingChain(error, 4),
                        null, null, null, null, null, null, null, null, null, null, null, null);
                    UpdateLocked(taskId, t => t with { ErrorCode = code, ErrorKind = kind });
                    MarkFailed(taskId, error.Message);
                }
                // The attempt count is reset whether or not the task was failed.
                _addressAttempts.Remove(taskId);
                Pump();
            }
            return;
        }

        lock (_sync)
        {
            // The resolved address is discarded if the task stopped running meanwhile. Pump runs
            // only when the generation is still current.
            if (generation != _addressGeneration || TaskIndexOf(taskId) is not { } index
                || _tasks[index].TaskStatus != DownloadTaskState.Status.Running)
            {
                if (generation == _addressGeneration) { Pump(); }
                return;
            }

            // Prefers the cache time so the address's age reflects when it was fetched, not when
            // this task used it.
            var infoReceivedAt = _downloadInfoCache.TryGetValue(taskId, out var cached) ? cached.StoredAt : _clock();
            _downloadUrls[taskId] = new ActiveDownload(
                info.Url, info.CdnCookies, infoReceivedAt, info.ExpiresAt);
            _redirectCounts[taskId] = 0;
            // Falls back to the known total when the response reports no size. Example: FileSize 0
            // with TotalBytes 5000 gives 5000.
            var fileSize = info.FileSize > 0 ? info.FileSize : _tasks[index].TotalBytes;
            var responseSha1 = NormalizeSha1(info.ExpectedSha1);
            if (responseSha1 is not null && _tasks[index].ExpectedSha1 != responseSha1)
            {
                UpdateLocked(taskId, t => t with { ExpectedSha1 = responseSha1 });
            }
            if (_tasks[index].TotalBytes <= 0 && fileSize > 0)
            {
                UpdateLocked(taskId, t => t with { TotalBytes = fileSize });
            }
            if (_tasks[index].NeedsNameResolution && !string.IsNullOrEmpty(info.FileName))
            {
                // 地址拿到时解析文件名
                UpdateLocked(taskId, t => ResolveNameLocked(taskId, t, info.FileName));
            }
            // The per-user budget is engine-wide and overwritten by each resolved address. The
            // per-link limit is stored per task.
            var limits = DownloadLinkLimits.Parse(info.Url);
            _currentUserBudget = limits.PerUser;
            _perLinkLimits[taskId] = limits.PerLink;
            // Re-read because UpdateLocked replaced the task record.
            var task = _tasks[TaskIndexOf(taskId)!.Value];

            var segments = new List<DownloadSegment>(task.Segments ?? []);
            var destination = task.DestinationPath;
            // Received counts without a .part file cannot be trusted, so all segments are dropped
            // and the transfer restarts from zero.
            if (!File.Exists(destination + ".part")
                && segments.Any(s => s.Received > 0))
            {
                // .part 不存在：重置续传状态
                segments = [];
                _salvageCounts.Remove(taskId);
            }
            if (segments.Count == 0 && fileSize <= 0)
            {
                // 文件大小未知：使用一个不限终点的分片
                segments.Add(new DownloadSegment { Index = 0, Start = 0, End = -1 });
            }

            UpdateLocked(taskId, t => t with { Segments = segments });

            // Re-checks disk space using the resolved size. Example: a 10 GB file with 4 GB
            // received checks for 6 GB.
            var received = TaskIndexOf(taskId) is { } current ? _tasks[current].ReceivedBytes : 0;
            if (IsDiskInsufficient(taskId, fileSize - received, destination))
            {
                _pendingFailure[taskId] = new PendingFailure("preflight", null, "disk", null, null, null, null, null, null, null, null, null, null, null, null, null, null);
                MarkFailed(taskId, "磁盘空间不足");
                Pump();
                return;
            }

            PreallocatePart(destination, fileSize);

            var pending = segments.Where(s => !s.IsComplete).ToList();
            // Verifies only when every segment is complete and the segments cover the whole file.
            // Otherwise blocks are still allocated below.
            if (pending.Count == 0 && IsFullyAllocated(segments, fileSize))
            {
                VerifyAndFinalize(taskId); // 无待传分片：校验后完成
                return;
            }

            // A fresh set per start, so acceptances from an earlier run do not carry over.
            _httpAcceptedSegments[taskId] = new HashSet<int>();
            ScheduleProactiveUrlRefreshLocked(taskId, _downloadUrls[taskId]);

            if (pending.Count > 0)
            {
                EnqueueSegmentsLocked(taskId, pending, info.Url, info.CdnCookies);
            }

            AllocateBlocksLocked(taskId);
            _httpExpectedSegments[taskId] = InFlightBlockIndicesLocked(taskId);
            MaintainAddressPrefetchWindowLocked();
        }
    }

    /// <summary>
    /// 地址缓存命中且未过期时返回缓存地址；过期则移出缓存。
    /// </summary>
    private DownloadInfo? UsableCachedInfoLocked(string id)
    {
        if (!_downloadInfoCache.TryGetValue(id, out var value)) { return null; }
        var now = _clock();
        // Intermediate addresses use their own maximum age.
        var maxAge = value.Info.IsIntermediate ? IntermediateUrlMaxAge : DownloadUrlMaxAge;
        var byAge = now - value.StoredAt > maxAge;
        // An address becomes unusable DownloadUrlExpirySafetyMargin before its ExpiresAt, not at
        // it.
        var byExpiry = value.Info.ExpiresAt is { } expiresAt && now >= expiresAt - DownloadUrlExpirySafetyMargin;
        if (byAge || byExpiry)
        {
            _downloadInfoCache.Remove(id);
            // 中间地址过期：预取轮数减半
            if (value.Info.IsIntermediate && AddressLookaheadRounds > 1)
            {
                // Each expired intermediate address halves the look-ahead, with a floor of 1. For
                // example, 4 rounds become 2, then 1.
                AddressLookaheadRounds = Math.Max(1, AddressLookaheadRounds / 2);
            }
            return null;
        }
        return value.Info;
    }

    /// <summary>
    /// 取目标任务的地址：复用已有的地址批次，否则新建批次并取回结果。
    /// </summary>
    private async Task<DownloadInfo> BatchedDownloadInfoAsync(string id, CancellationToken ct)
    {
        Task<IReadOnlyDictionary<string, DownloadInfoResult>> batch;
        lock (_sync)
        {
            // Joins a batch already in flight for this id instead of issuing a duplicate request.
            batch = _addressBatches.TryGetValue(id, out var existing) ? existing : MakeAddressBatchLocked(id, ct);
        }
        var results = await batch.ConfigureAwait(false);
        // A batch that completed without this id is treated as a failed address lookup.
        if (!results.TryGetValue(id, out var value))
        {
            throw Zalbelor.Net.Networking.ApiException.Server(70004, "获取下载地址失败");
        }
        return value.Value;
    }

    /// <summary>
    /// 地址预取：在等待队列头部寻找第一个没有缓存地址的任务，为它发起一次地址批次请求。
    /// </summary>
    private void MaintainAddressPrefetchWindowLocked()
    {
        // CDN 熔断、已有批次在途或失败退避期间不发起预取
        if (_waitingTotal <= 0 || ActiveCdnCircuitRemainingLocked() is { } || _addressBatches.Count > 0
            || _addressPrefetchActive || _clock() < _addressPrefetchRetryAfter) { return; }
        var cap = CurrentAddressBatchCapacityLocked();
        if (cap <= 1) { return; }
        // Limits how many already-addressed tasks may sit at the head before prefetch is judged
        // unnecessary. Example: cap 8 with _maxConcurrent 3 gives 3.
        var uncachedLimit = Math.Min(cap - 1, Math.Max(1, _maxConcurrent));
        SortWaitingIfNeeded();
        var cachedFound = 0;
        var scanned = 0;
        string? prefetchSeed = null;
        // Scans from the tail, the next to be popped. Only eligible waiting tasks count toward the
        // cap*4 scan limit.
        for (var i = _waitingList.Count - 1; i >= 0 && scanned < cap * 4; i--)
        {
            var id = _waitingList[i].Id;
            if (TaskIndexOf(id) is not { } index || _tasks[index].TaskStatus != DownloadTaskState.Status.Waiting
                || _tasks[index].IsFolderPlaceholder) { continue; }
            scanned++;
            // Tasks with a resolver or a subtitle source get their address elsewhere and are
            // skipped.
            if (_resolvers.ContainsKey(id) || _tasks[index].SubtitleSource is not null) { continue; }
            if (UsableCachedInfoLocked(id) is not null || _addressBatches.ContainsKey(id))
            {
                cachedFound++;
                if (cachedFound > uncachedLimit) { return; }
                continue;
            }
            prefetchSeed = id;
            break;
        }
        if (prefetchSeed is null) { return; }
        var generation = _addressGeneration;
        // The seed starts a batch that MakeAddressBatchLocked fills up to capacity.
        var batch = MakeAddressBatchLocked(prefetchSeed, _lifetimeCts.Token);
        _addressPrefetchActive = true;
        MonitorAddressPrefetchAsync(batch, generation);
    }

    private async Task MonitorAddressPrefetchAsync(
        Task<IReadOnlyDictionary<string, DownloadInfoResult>> batch, int generation)
    {
        try
        {
            await batch.ConfigureAwait(false);
            lock (_sync)
            {
                // Success clears any backoff. A monitor from an older generation leaves shared
                // state alone.
                if (generation == _addressGeneration) { _addressPrefetchRetryAfter = DateTime.MinValue; }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            lock (_sync)
            {
                if (generation == _addressGeneration)
                {
                    // After a failure, prefetch backs off for at least 0.2 s.
                    _addressPrefetchRetryAfter = _clock()
                        + TimeSpan.FromSeconds(Math.Max(0.2, AddressRetryBaseDelay.TotalSeconds));
                }
            }
        }
        finally
        {
            lock (_sync)
            {
                if (generation == _addressGeneration) { _addressPrefetchActive = false; }
            }
        }
    }

    private int CurrentAddressBatchCapacityLocked()
    {
        // Example: AddressBatchSize 20, service BatchSize 50, _maxConcurrent 3 and 2 look-ahead
        // rounds give min(20, 6) = 6.
        var concurrentCapacity = Math.Max(1, _maxConcurrent) * Math.Max(1, AddressLookaheadRounds);
        return Math.Max(1, Math.Min(
            Math.Min(AddressBatchSize, _downloadService.BatchSize),
            concurrentCapacity));
    }

    private string PickCodeForTaskLocked(string taskId)
    {
        // Falls back to the task id when the task is missing or has no pick code.
        return TaskIndexOf(taskId) is { } index ? _tasks[index].PickCode ?? taskId : taskId;
    }

    /// <summary>
    /// 组装地址批次：目标任务之外，补入运行中待取地址的任务与等待队列头部的任务
    /// （无缓存、不在其他批次中、提取码不重复），直到批次容量。
    /// </summary>
    private Task<IReadOnlyDictionary<string, DownloadInfoResult>> MakeAddressBatchLocked(string id, CancellationToken ct)
    {
        var capacity = CurrentAddressBatchCapacityLocked();
        var ids = new List<string> { id };
        // Pick codes de-duplicate the batch, so two tasks sharing one are never requested
        // together.
        var pickCodes = new HashSet<string>(StringComparer.Ordinal) { PickCodeForTaskLocked(id) };
        // Running tasks that need an address are taken first, in ordinal order, so batch selection
        // is deterministic.
        foreach (var candidate in _recoveryAddressIds.Concat(_pendingAddressIds).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal))
        {
            if (ids.Count >= capacity) { break; }
            if (candidate == id || _resolvers.ContainsKey(candidate) || _addressBatches.ContainsKey(candidate)
                || ids.Contains(candidate, StringComparer.Ordinal) || UsableCachedInfoLocked(candidate) is not null) { continue; }
            if (TaskIndexOf(candidate) is not { } index
                || _tasks[index].SubtitleSource is not null
                || _tasks[index].TaskStatus != DownloadTaskState.Status.Running) { continue; }
            if (pickCodes.Add(_tasks[index].PickCode ?? _tasks[index].Id)) { ids.Add(candidate); }
        }
        var scanBudget = 0;
        SortWaitingIfNeeded();
        // Any space left is filled from the waiting list's tail, scanning at most capacity*4
        // entries.
        for (var i = _waitingList.Count - 1; i >= 0 && ids.Count < capacity && scanBudget < capacity * 4; i--)
        {
            scanBudget++;
            var candidate = _waitingList[i].Id;
            if (candidate == id || _resolvers.ContainsKey(candidate) || _addressBatches.ContainsKey(candidate)
                || ids.Contains(candidate) || UsableCachedInfoLocked(candidate) is not null) { continue; }
            if (TaskIndexOf(candidate) is not { } index
                || _tasks[index].SubtitleSource is not null
                || _tasks[index].TaskStatus != DownloadTaskState.Status.Waiting
                || _tasks[index].IsFolderPlaceholder) { continue; }
            if (pickCodes.Add(_tasks[index].PickCode ?? _tasks[index].Id)) { ids.Add(candidate); }
        }
        var request = FetchAddressBatchAsync(ids, _addressGeneration, ct);
        // A request that already completed synchronously is not registered, so later lookups do
        // not join a finished batch.
        if (!request.IsCompleted)
        {
            foreach (var candidate in ids) { _addressBatches[candidate] = request; }
        }
        return request;
    }
}
