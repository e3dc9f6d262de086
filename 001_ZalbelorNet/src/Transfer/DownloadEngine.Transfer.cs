/*
 * Plans and runs the ranged-block transfer of downloads. It resolves download addresses in batches
 * and caches them per address generation, then refreshes a URL before it expires. It splits each
 * file into blocks and queues block starts under a global slot budget. A typical path runs from
 * AllocateBlocksLocked, or SalvageTailLocked, into EnqueueSegmentsLocked, then through
 * PumpPendingSegmentStartsLocked to StartSegmentLocked, which builds the ranged request and
 * launches the block. Methods with the Locked suffix take no lock of their own and touch the
 * shared dictionaries directly, so callers hold _sync, as the async methods here do. The file also
 * pre-sizes the .part file, checks free space against other running tasks on the same volume, and
 * raises a one-time group completion event.
 */
using System.IO;
using System.Net.Http.Headers;

namespace Zalbelor.Net.Transfer;

public sealed partial class DownloadEngine
{
    /// <summary>
    /// Maps each task id to its pick code under the lock, probes each distinct pick code once with
    /// no lock held, then fans the results back out to task ids. Ids whose task is gone, or whose
    /// pick code gets no result, are simply absent from the returned map. For example, ids A and B
    /// sharing pick code P cause one probe for P, and both receive the same result.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, DownloadInfoResult>> FetchAddressBatchAsync(
        List<string> ids, int generation, CancellationToken ct)
    {
        try
        {
            // Map task ids to pick codes from the authoritative state snapshot.
            Dictionary<string, string> pickCodeByTaskId;
            // ids must be distinct, because ToDictionary throws on a repeated key. The ! assumes
            // every task in a batch has a pick code.
            lock (_sync)
                pickCodeByTaskId = ids.Select(id => (id, idx: TaskIndexOf(id)))
                    .Where(x => x.idx.HasValue)
                    .ToDictionary(x => x.id, x => _tasks[x.idx!.Value].PickCode!, StringComparer.Ordinal);

            // Other workers can use _sync while this network call runs.
            var probed = await _downloadService
                .FetchDownloadInfosAsync(pickCodeByTaskId.Values.Distinct(StringComparer.Ordinal), ct)
                .ConfigureAwait(false);

            var byTaskId = new Dictionary<string, DownloadInfoResult>(StringComparer.Ordinal);
            foreach (var (taskId, pickCode) in pickCodeByTaskId)
                if (probed.TryGetValue(pickCode, out var result)) byTaskId[taskId] = result;

            // Results are cached only if no generation bump happened during the probe. This keeps
            // a batch from an older token scope from repopulating the cache.
            lock (_sync)
            {
                // Address generation changes invalidate cache entries from previous token scope.
                if (generation == _addressGeneration)
                {
                    // One timestamp for the whole batch makes its entries age together. Results
                    // without Info are returned to the caller but not cached.
                    var at = _clock();
                    foreach (var (taskId, result) in byTaskId)
                        if (result.Info is { } info)
                            _downloadInfoCache[taskId] = (info, at);
                }
            }
            return byTaskId;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the ids can be batched again. If
            // the generation moved on, _addressBatches is left untouched for these ids.
            lock (_sync)
                if (generation == _addressGeneration)
                    foreach (var id in ids) _addressBatches.Remove(id);
        }
    }

    /// <summary>
    /// Non-intermediate info is returned as is. An intermediate one is resolved through
    /// _redirectProbeClient, and the resolved info replaces the cache entry with a fresh timestamp.
    /// On failure the entry is dropped only if it is still intermediate, so a resolved entry
    /// written by another caller survives, and the exception is rethrown.
    /// </summary>
    private async Task<DownloadInfo> ResolveForDownloadAsync(
        DownloadInfo info, string taskId, CancellationToken ct)
    {
        if (!info.IsIntermediate) return info;

        try
        {
            var resolved = await _downloadService
                .ResolveIntermediateAsync(info, _redirectProbeClient, ct)
                .ConfigureAwait(false);
            lock (_sync) _downloadInfoCache[taskId] = (resolved, _clock());
            return resolved;
        }
        catch
        {
            // A raw intermediate is never a valid origin. Force a fresh
            // lookup instead of reusing the cached intermediate.
            lock (_sync)
                if (_downloadInfoCache.TryGetValue(taskId, out var cached)
                    && cached.Info.IsIntermediate)
                    _downloadInfoCache.Remove(taskId);
            throw;
        }
    }

    /// <summary>
    /// Plain failures back off linearly: if the base were 2 s, attempt 3 would wait 6 s.
    /// Rate-limited failures double per attempt from RateLimitRetryBaseDelay, so attempt 1 waits
    /// the base and attempt 3 waits four times the base.
    /// </summary>
    private TimeSpan AddressRetryDelay(int attempt, bool rateLimited)
    {
        if (!rateLimited)
            return TimeSpan.FromSeconds(attempt * AddressRetryBaseDelay.TotalSeconds);

        // Exponential backoff with up to 50% added jitter spreads probes
        // from concurrent workers.
        var exponential = RateLimitRetryBaseDelay * Math.Pow(2, attempt - 1);
        // The clamp keeps the factor between 1 and 1.5 whatever RetryJitter returns. Example: a 5
        // s base at attempt 3 with jitter 0.4 gives 20 s × 1.2 = 24 s.
        return exponential * (1 + 0.5 * Math.Clamp(RetryJitter(), 0, 1));
    }

    /// <summary>
    /// Cancels any earlier timer first, so each task has at most one pending refresh. With a known
    /// expiry, the refresh fires earlier than expiry by the smaller of the safety margin and 20% of
    /// the URL's lifetime, with that 20% at least 1 s. Example: fetched at 0 s, expiring at 600 s,
    /// with a 60 s margin: min(60, 120) = 60, so the refresh is at 540 s. With no expiry, the URL
    /// counts as stale after DownloadUrlMaxAge. A moment already past schedules nothing.
    /// </summary>
    private void ScheduleProactiveUrlRefreshLocked(string taskId, ActiveDownload active)
    {
        CancelProactiveRefreshLocked(taskId);
        var refreshAt = active.ExpiresAt is { } expiresAt
            ? expiresAt - TimeSpan.FromSeconds(Math.Min(
                Math.Max(0, DownloadUrlExpirySafetyMargin.TotalSeconds),
                Math.Max(1, (expiresAt - active.FetchedAt).TotalSeconds * 0.2)))
            : active.FetchedAt + DownloadUrlMaxAge - DownloadUrlExpirySafetyMargin;
        var delay = refreshAt - _clock();
        if (delay <= TimeSpan.Zero) return;

        // Linking to _lifetimeCts lets shutdown end the wait. The dictionary entry is how both
        // CancelProactiveRefreshLocked and the refresh task recognise the current timer.
        var refreshCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);
        _proactiveRefreshCancellations[taskId] = refreshCts;
        _ = ProactiveUrlRefreshAsync(taskId, active.Url, delay, refreshCts);
    }

    /// <summary>
    /// After the delay, it acts only if its token source is still the registered one and the task
    /// is still running on the same URL with no HTTP retry pending. Otherwise it unregisters, if it
    /// is still registered, and exits. A refresh drops the cached info, marks the task for a
    /// recovery address lookup and an HTTP retry, cancels every segment, and schedules the retry 10
    /// ms out.
    /// </summary>
    private async Task ProactiveUrlRefreshAsync(
        string taskId,
        Uri activeUrl,
        TimeSpan delay,
        CancellationTokenSource refreshCts)
    {
        // A cancelled wait returns at once without touching shared state.
        try { await _delay(delay, refreshCts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        lock (_sync)
        {
            // ReferenceEquals detects a newer timer registered for the same task after this one
            // began waiting.
            if (!_proactiveRefreshCancellations.TryGetValue(taskId, out var current)
                || !ReferenceEquals(current, refreshCts))
            {
                refreshCts.Dispose();
                return;
            }
            // Comparing URLs keeps a URL that was already replaced from being refreshed a second
            // time.
            if (!(TaskIndexOf(taskId) is { } index
                  && _tasks[index].TaskStatus == DownloadTaskState.Status.Running
                  && _downloadUrls.TryGetValue(taskId, out var active)
                  && active.Url == activeUrl
                  && !_httpRetryPending.Contains(taskId)))
            {
                _proactiveRefreshCancellations.Remove(taskId);
                refreshCts.Dispose();
                return;
            }

            _proactiveRefreshCancellations.Remove(taskId);
            refreshCts.Dispose();
            AppendRetryTrace(taskId, "url:proactive-refresh");
            _recoveryAddressIds.Add(taskId);
            // Removing the cached info makes the retry fetch a fresh address instead of reusing
            // the one about to expire.
            _downloadInfoCache.Remove(taskId);
            _httpRetryPending.Add(taskId);
            CancelAllSegments(taskId);
            ScheduleHttpRetryLocked(taskId, TimeSpan.FromMilliseconds(10));
        }
    }

    private void CancelProactiveRefreshLocked(string taskId)
    {
        if (_proactiveRefreshCancellations.Remove(taskId, out var cancellation))
        { cancellation.Cancel(); cancellation.Dispose(); }
    }

    /// <summary>
    /// Example: a profile limit of 8 with Connections 6 gives 4. A profile limit of 0 gives 1.
    /// </summary>
    private int PerTaskBlockLimitLocked(string taskId)
    {
        var profiled = _perLinkLimits.TryGetValue(taskId, out var value)
            ? value : DownloadLinkLimits.Fallback.PerLink;
        return Math.Max(1, Math.Min(Math.Min(profiled, Connections), 4));
    }

    /// <summary>
    /// Null means unknown speed: either no tracker exists yet or the measured speed is not
    /// positive.
    /// </summary>
    private long? PerRequestSpeedLocked(string taskId)
    {
        var speed = _taskThroughputs.TryGetValue(taskId, out var tracker)
            ? tracker.Measure(_clock()).Speed
            : 0;
        return speed > 0 ? speed : null;
    }

    /// <summary>
    /// Unparseable keys are skipped. Closing segments count too, so a block whose request is still
    /// shutting down keeps holding a slot.
    /// </summary>
    private int ActiveBlockCountLocked(string taskId)
    {
        int count = 0;
        foreach (var key in _segTasks.Keys)
            if (ParseKey(key) is ({ } owner, _) && owner == taskId) count++;
        foreach (var key in _closingSegmentTasks.Values)
            if (ParseKey(key) is ({ } owner, _) && owner == taskId) count++;
        return count;
    }

    /// <summary>
    /// Including queued starts keeps allocation from queuing more blocks than the limit allows.
    /// </summary>
    private int InFlightBlockCountLocked(string taskId)
        => ActiveBlockCountLocked(taskId)
           + _pendingSegmentStarts.Count(item => item.TaskId == taskId);

    /// <summary>
    /// Indices of running and queued blocks; closing blocks are not included here.
    /// </summary>
    private HashSet<int> InFlightBlockIndicesLocked(string taskId)
    {
        var indices = new HashSet<int>();
        foreach (var key in _segTasks.Keys)
            if (ParseKey(key) is ({ } owner, int index) && owner == taskId) indices.Add(index);
        foreach (var start in _pendingSegmentStarts)
            if (start.TaskId == taskId) indices.Add(start.Segment.Index);
        return indices;
    }

    /// <summary>
    /// A size of zero or less counts as allocated. Any open-ended segment (End &lt; Start) already
    /// claims the rest of the file. Otherwise no gap remains once the planner's next free offset
    /// reaches total.
    /// </summary>
    private static bool IsFullyAllocated(IReadOnlyList<DownloadSegment> segments, long total)
    {
        if (total <= 0) return true;
        foreach (var segment in segments)
            if (segment.End < segment.Start) return true;
        return DownloadBlockPlanner.NextOffset(segments, total) >= total;
    }

    /// <summary>
    /// Example: total 1000, Start 0, End 999 gives true. Start 0 with an open End gives true for
    /// any total. A bounded block with total 0 gives false.
    /// </summary>
    private static bool CoversWholeFile(DownloadSegment segment, long total)
    {
        if (segment.Start != 0) return false;
        if (segment.End < segment.Start) return true;
        return total > 0 && segment.End >= total - 1;
    }

    /// <summary>
    /// Fills the task up to its block limit. It does nothing while segments are being cancelled, an
    /// HTTP retry is pending, the task is single-stream, not running, has no active URL, or has an
    /// unknown size. When the planner finds no gap, it tries to split a running block's tail, and
    /// it stops if that fails too.
    /// </summary>
    private void AllocateBlocksLocked(string taskId)
    {
        if (_cancellingSegments.Contains(taskId) || _httpRetryPending.Contains(taskId)
            || _singleStreamTasks.Contains(taskId)
            || !(TaskIndexOf(taskId) is { } index
                 && _tasks[index].TaskStatus == DownloadTaskState.Status.Running
                 && _downloadUrls.TryGetValue(taskId, out var active)))
            return;

        var total = _tasks[index].TotalBytes;
        if (total <= 0) return;

        var limit = PerTaskBlockLimitLocked(taskId);
        while (InFlightBlockCountLocked(taskId) < limit)
        {
            // The task is re-read each pass so the planner sees blocks added on earlier passes.
            if (TaskIndexOf(taskId) is not { } index2) return;
            var existing = _tasks[index2].Segments ?? [];
            var block = DownloadBlockPlanner.Allocate(
                existing, total, PerRequestSpeedLocked(taskId),
                limit - InFlightBlockCountLocked(taskId));
            if (block is null)
            {
                if (!SalvageTailLocked(taskId)) return;
                continue;
            }

            // ReceivedBytes takes the block's count only for a block 0 spanning the whole file.
            // Otherwise the running total is kept.
            UpdateLocked(taskId, task => task with
            {
                Segments = task.Segments is { Count: > 0 } segments
                    ? segments.Append(block).ToList()
                    : [block],
                ReceivedBytes = block.Index == 0 && CoversWholeFile(block, task.TotalBytes)
                    ? block.Received : task.ReceivedBytes,
            });
            EnqueueSegmentsLocked(taskId, [block], active.Url, active.Cookies);
        }
    }

    /// <summary>
    /// Splits the unfetched tail off a block that has a live request so a second request can fetch
    /// it. It needs a running, non-single-stream task with an active URL and fewer than 1024
    /// segments. The planner picks the victim and split offset from live received counts, per-block
    /// speeds, salvage counts and the task's response time. That response time is 0.25 s when
    /// unmeasured. Example: block 3 covering 0..999 split at 600 now ends at 599, and a new block
    /// with the next unused index covers 600..999.
    /// </summary>
    private bool SalvageTailLocked(string taskId)
    {
        if (_singleStreamTasks.Contains(taskId)
            || TaskIndexOf(taskId) is not { } index
            || _tasks[index].TaskStatus != DownloadTaskState.Status.Running
            || !_downloadUrls.TryGetValue(taskId, out var active)
            || _tasks[index].Segments is not { Count: < 1024 } existing)
            return false;

        var activeBlocks = new List<DownloadBlockPlanner.ActiveBlock>();
        foreach (var block in existing)
        {
            var key = SegKey(taskId, block.Index);
            if (_segTasks.ContainsKey(key))
                activeBlocks.Add(new DownloadBlockPlanner.ActiveBlock(
                    block,
                    _liveReceived.TryGetValue(key, out var received) ? received : block.Received,
                    _segmentThroughputs.TryGetValue(key, out var segmentTracker)
                        ? segmentTracker.Measure(_clock()).Speed : null));
        }

        // Without a history the planner gets an empty map; the real map is created only after a
        // successful split.
        var salvageCounts = _salvageCounts.TryGetValue(taskId, out var counted)
            ? counted : new Dictionary<int, int>();
        var responseSeconds = _taskThroughputs.TryGetValue(taskId, out var taskTracker)
            ? taskTracker.ResponseSeconds : 0.25;
        if (DownloadBlockPlanner.Salvage(
            activeBlocks, salvageCounts, PerRequestSpeedLocked(taskId), responseSeconds) is not (var victim, var at))
            return false;

        var segments = existing.ToList();
        var victimSegment = segments.FindIndex(segment => segment.Index == victim);
        if (victimSegment < 0) return false;

        // The old socket remains open; start an independent exclusive suffix.
        var tail = new DownloadSegment
        {
            Index = segments.Max(segment => segment.Index) + 1,
            Start = at,
            End = segments[victimSegment].End,
            Received = 0,
        };
        segments[victimSegment] = segments[victimSegment] with { End = at - 1 };
        segments.Add(tail);

        if (!_salvageCounts.TryGetValue(taskId, out var counts))
            _salvageCounts[taskId] = counts = [];
        // Counting splits per victim lets the planner limit how often one block is carved up.
        counts[victim] = counts.TryGetValue(victim, out var count) ? count + 1 : 1;

        UpdateLocked(taskId, t => t with { Segments = segments });
        EnqueueSegmentsLocked(taskId, [tail], active.Url, active.Cookies);
        return true;
    }

    private void ResetBlockSchedulingStateLocked(string taskId)
    {
        _salvageCounts.Remove(taskId);
        _singleStreamTasks.Remove(taskId);
        _perLinkLimits.Remove(taskId);
    }

    /// <summary>
    /// Starts already queued or running under the same key are skipped, so a block is never queued
    /// twice. Pumping right away lets free slots be used at once.
    /// </summary>
    private void EnqueueSegmentsLocked(
        string taskId,
        IReadOnlyList<DownloadSegment> segments,
        Uri url,
        IReadOnlyDictionary<string, string>? cookies)
    {
        foreach (var segment in segments)
        {
            var start = new PendingSegmentStart(taskId, segment, url, cookies);
            if (_pendingSegmentKeys.Contains(start.Key) || _segTasks.ContainsKey(start.Key)) continue;
            _pendingSegmentStarts.Add(start);
            _pendingSegmentKeys.Add(start.Key);
        }
        PumpPendingSegmentStartsLocked();
    }

    /// <summary>
    /// Starts nothing after dispose, while throttled, or while the CDN circuit is open. Stale
    /// entries are pruned before any slot is used. Each iteration recomputes which tasks run and
    /// which are queued, because every start changes both sets.
    /// </summary>
    private void PumpPendingSegmentStartsLocked()
    {
        if (_disposed || _rateThrottled || ActiveCdnCircuitRemainingLocked() is not null) return;

        PrunePendingSegmentStartsLocked();
        var budget = _currentUserBudget;
        while (_segTasks.Count + _closingSegmentTasks.Count < budget
               && _pendingSegmentStarts.Count > 0)
        {
            var activeTaskIds = _segTasks.Keys.Select(ParseKey)
                .Where(parsed => parsed is not null).Select(parsed => parsed!.Value.TaskId)
                .ToHashSet(StringComparer.Ordinal);
            var queuedTaskIds = _pendingSegmentStarts.Select(item => item.TaskId)
                .ToHashSet(StringComparer.Ordinal);
            var addressStarved = _pendingAddressIds.Count(id =>
                !activeTaskIds.Contains(id) && !queuedTaskIds.Contains(id)
                && !_httpRetryPending.Contains(id)
                && TaskIndexOf(id) is { } index
                && _tasks[index].TaskStatus == DownloadTaskState.Status.Running);
            // Keep a reserve of slots only while running tasks are still
            // waiting for an address, then float back to the full budget.
            var reserve = Math.Min(budget - 1, Math.Max(0, addressStarved));
            // Example: with budget 8 and two running tasks waiting for an address, the reserve is
            // 2, so blocks start only while fewer than 6 slots are used. With budget 1 the reserve
            // is 0, so the only slot is never held back.
            if (_segTasks.Count + _closingSegmentTasks.Count >= budget - reserve)
                break;

            var closingKeys = _closingSegmentTasks.Values.ToHashSet(StringComparer.Ordinal);
            var eligibleIndices = new List<int>();
            for (int i = 0; i < _pendingSegmentStarts.Count; i++)
            {
                var candidate = _pendingSegmentStarts[i];
                // A candidate waits while its task is cancelling, while the same block's earlier
                // request is still closing, or while its task already runs its block limit.
                if (_cancellingSegments.Contains(candidate.TaskId)
                    || closingKeys.Contains(candidate.Key)
                    || ActiveBlockCountLocked(candidate.TaskId) >= PerTaskBlockLimitLocked(candidate.TaskId))
                    continue;
                eligibleIndices.Add(i);
            }
            if (eligibleIndices.Count == 0) break;

            // Prefer a task that has no running block yet.
            var pickIndex = eligibleIndices.FirstOrDefault(
                i => !activeTaskIds.Contains(_pendingSegmentStarts[i].TaskId),
                eligibleIndices[0]);
            var start = _pendingSegmentStarts[pickIndex];
            _pendingSegmentStarts.RemoveAt(pickIndex);
            _pendingSegmentKeys.Remove(start.Key);
            StartSegmentLocked(start.TaskId, start.Segment, start.Url, start.Cookies);
        }
    }

    private void PrunePendingSegmentStartsLocked()
    {
        // Drops starts whose task is retrying, gone or not running, or whose block is no longer
        // listed. A bounded block is also dropped once its live or checkpointed count reaches its
        // length. An open-ended block is never dropped as complete.
        _pendingSegmentStarts.RemoveAll(item =>
        {
            if (_httpRetryPending.Contains(item.TaskId) || TaskIndexOf(item.TaskId) is not { } index
                || _tasks[index].TaskStatus != DownloadTaskState.Status.Running
                || _tasks[index].Segments?.FirstOrDefault(
                    segment => segment.Index == item.Segment.Index) is not { } current)
                return true;

            var received = _liveReceived.TryGetValue(item.Key, out var seen)
                ? seen : current.Received;
            // Checkpoint state is authoritative. A backlog item can be stale
            // after a retry has already written its complete inclusive range.
            return current.End >= current.Start && received >= current.Length;
        });
        // The key set is rebuilt so it matches the list exactly.
        _pendingSegmentKeys.Clear();
        foreach (var pending in _pendingSegmentStarts) _pendingSegmentKeys.Add(pending.Key);
    }

    private void RemovePendingSegmentsLocked(string taskId)
    {
        _pendingSegmentStarts.RemoveAll(item => item.TaskId == taskId);
        _pendingSegmentKeys.Clear();
        foreach (var pending in _pendingSegmentStarts) _pendingSegmentKeys.Add(pending.Key);
    }

    /// <summary>
    /// Builds the request, registers the block's cancellation source and throughput trackers, then
    /// launches RunSegmentAsync without awaiting it.
    /// </summary>
    private void StartSegmentLocked(
        string taskId, DownloadSegment seg, Uri url,
        IReadOnlyDictionary<string, string>? cookies)
    {
        var key = SegKey(taskId, seg.Index);

        var segmentCount = TaskIndexOf(taskId) is { } taskIndex
                           && _tasks[taskIndex].Segments is { } segs
            ? segs.Count : 1;
        var total = TaskIndexOf(taskId) is { } sizeIndex ? _tasks[sizeIndex].TotalBytes : 0;
        // A fresh sole block covering the whole file is requested without a Range header.
        bool solePreferred = segmentCount == 1 && CoversWholeFile(seg, total);
        var request = _downloadService.AuthorizedRequest(url, cookies);
        // Example: a bounded block with WriteOffset 1200 and End 1999 sends bytes=1200-1999. A
        // sole whole-file block with nothing received and Start 0 sends no Range. An open-ended
        // block at offset 0 sends none, and at 500 sends bytes=500-.
        var rangeStart = seg.WriteOffset;
        if (seg.End >= seg.Start)
        { if (!(solePreferred && seg.Received == 0 && seg.Start == 0))
                request.Headers.Range = new RangeHeaderValue(rangeStart, seg.End); }
        else if (rangeStart > 0) request.Headers.Range = new RangeHeaderValue(rangeStart, null);

        var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeCts.Token);

        CancelAndRemoveSegTask(key, true);
        _segTasks[key] = cts;
        var now = _clock();
        // TryAdd keeps an existing task tracker, so task speed history survives a block restart.
        // Each block start gets a fresh tracker at concurrency 1.
        _taskThroughputs.TryAdd(taskId, new DownloadThroughputTracker(now));
        var segmentTracker = new DownloadThroughputTracker(now);
        segmentTracker.SetConcurrency(1, now);
        _segmentThroughputs[key] = segmentTracker;
        UpdateThroughputConcurrencyLocked(taskId);
        RunSegmentAsync(taskId, seg.Index, request, cts);
    }

    // ----------------------------------------------- fixed-size allocation / file io

    private static void PreallocatePart(string destPath, long total)
    {
        // Creates the .part file at full size so blocks can write at any offset. An existing .part
        // is only trimmed, never recreated, which keeps bytes already written. IO and permission
        // errors are swallowed.
        if (total <= 0) return;
        var partPath = destPath + ".part";

        if (File.Exists(partPath))
        {
            TrimOversizedPart(partPath, total);
            return;
        }

        try
        {
            var partDir = Path.GetDirectoryName(partPath);
            if (!string.IsNullOrEmpty(partDir)) Directory.CreateDirectory(partDir);
            using var fs = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            SparseFile.TryDeclareSparse(fs);
            fs.SetLength(total);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void TrimOversizedPart(string partPath, long total)
    {
        try
        {
            // Files no longer than total are left as they are.
            if (new FileInfo(partPath).Length <= total) return;
            using var fs = new FileStream(partPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            fs.SetLength(total);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // --------------------------------------------------- Admission/disk capacity

    // Disk capacity is filesystem-local: on the same volume the running
    // tasks' remainders add up, on a different volume each runs alone.
    private static string ExistingDirectory(string path)
    {
        // Walks up to the nearest existing ancestor. Example: for /data/a/b/file where only /data
        // exists, it returns /data.
        var directory = Path.GetDirectoryName(path);
        while (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            var parent = Path.GetDirectoryName(directory);
            if (string.IsNullOrEmpty(parent) || parent == directory) break;
            directory = parent;
        }

        // Without a usable ancestor, fall back to the volume root.
        return !string.IsNullOrEmpty(directory) ? directory : Path.GetPathRoot(path) ?? path;
    }

    // Two existing ancestors are on the same filesystem iff their roots are
    // equal. null for paths that cannot be resolved.
    private static string? VolumeRootPath(string path)
    {
        // Null means the volume is unknown, and callers then skip the same-volume check.
        try { return new DriveInfo(ExistingDirectory(path)).RootDirectory.FullName; }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Sums the positive remainders of other running tasks on this volume. A task whose volume is
    /// unknown, or counted when this volume is unknown, adds to the sum, which errs toward more
    /// committed space. Example: 2 GB and 500 MB left gives 2.5 GB.
    /// </summary>
    private long RunningCommittedRemaining(string destPath, string excludeId)
    {
        var volume = VolumeRootPath(destPath);
        long committed = 0;
        foreach (var task in _tasks)
        {
            if (task.TaskStatus != DownloadTaskState.Status.Running || task.Id == excludeId) continue;
            if (volume is not null)
            {
                var other = VolumeRootPath(task.DestinationPath);
                if (other is not null && other != volume) continue;
            }
            var remaining = task.TotalBytes - task.ReceivedBytes;
            if (remaining > 0) committed += remaining;
        }
        return committed;
    }

    /// <summary>
    /// Unknown free space counts as sufficient. Example: with 10 GB free, 4 GB needed, 5 GB
    /// committed and a 2 GB margin, 11 GB exceeds 10 GB, so space is insufficient.
    /// </summary>
    private bool IsDiskInsufficient(string taskId, long remaining, string destPath)
    {
        if (remaining <= 0) return false;
        if (AvailableDiskCapacity(ExistingDirectory(destPath)) is not { } available) return false;
        return available < remaining + RunningCommittedRemaining(destPath, taskId) + DiskSpaceSafetyMargin;
    }

    // --------------------------------------------------------------- multi-download

    private void SealGroup(string groupId)
    {
        // Checking at once covers a group whose members all finished before sealing.
        _sealedGroups.Add(groupId);
        CheckGroupFinished(groupId);
    }

    private void CheckGroupFinished(string groupId)
    {
        // Fires OnGroupFinished at most once per group. It needs the group sealed, at least one
        // real member, none active, and at least one completed.
        if (!_sealedGroups.Contains(groupId) || _notifiedGroups.Contains(groupId)) return;
        if (!_groupStats.TryGetValue(groupId, out var g) || g.RealCount <= 0) return;
        if (g.HasActiveish || g.RealCompleted <= 0) return;

        _notifiedGroups.Add(groupId);
        OnGroupFinished?.Invoke(new DownloadGroupCompletion
        {
            GroupId = groupId,
            GroupName = g.GroupName ?? groupId,
            SampleDestinationPath = g.FirstRealDest ?? "",
            RelativeDepth = g.FirstRealRelDepth,
        });
    }
}
