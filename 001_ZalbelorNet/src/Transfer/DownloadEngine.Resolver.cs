/*
 * Resolves a usable download address for a task and, at shutdown, pauses and saves every
 * unfinished task. Resolution first waits on the CDN circuit, then reuses a cached address unless
 * it is near expiry. Otherwise it loops over a subtitle fetch, a per-task resolver or the batched
 * path, retrying retryable failures after a delay. Shared dictionaries are read and written only
 * under `_sync`, and every await happens outside that lock.
 */
using System.ComponentModel;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Storage;
using Microsoft.Extensions.Logging;

namespace Zalbelor.Net.Transfer;

/// <summary>
/// Runs file downloads: resolves download addresses with retries and persists task state.
/// </summary>
public sealed partial class DownloadEngine : IDisposable, INotifyPropertyChanged
{
    /// <summary>Resolves the download information for a single task.</summary>
    public delegate Task<DownloadInfo> DownloadResolver(CancellationToken ct);

    private async Task<DownloadInfo> ResolveDownloadInfoAsync(DownloadTaskState task, CancellationToken ct)
    {
        // Wait out any CDN backoff before resolving the address.
        await WaitForCdnCircuitAsync(task.Id, ct).ConfigureAwait(false);

        DownloadInfo? usableCache;
        // The lookup runs under the lock, but the await that follows does not, so the cache may
        // change in between.
        lock (_sync) usableCache = UsableCachedInfoLocked(task.Id);
        if (usableCache is not null)
        {
            var cached = await ResolveForDownloadAsync(usableCache, task.Id, ct).ConfigureAwait(false);
            var expiresAt = cached.ExpiresAt;
            // Without `ExpiresAt` an address is never near expiry; otherwise it counts as near
            // once the clock reaches expiry minus the margin.
            var nearExpiry = expiresAt.HasValue && _clock() >= expiresAt.Value - DownloadUrlExpirySafetyMargin;
            lock (_sync)
            {
                if (!nearExpiry)
                {
                    _recoveryAddressIds.Remove(task.Id);
                    _pendingAddressIds.Remove(task.Id);
                    return cached;
                }
                // Evicting the stale entry makes the loop below fetch a fresh address instead of
                // reusing it.
                _downloadInfoCache.Remove(task.Id);
                AppendRetryTrace(task.Id, "url:prefetch-near-expiry");
            }
        }

        // The loop has no exit condition; it ends only through the return or a rethrown or
        // cancellation exception.
        for (var address = 0; ; address++)
        {
            var attempt = address + 1;
            DownloadResolver? resolver;
            lock (_sync)
            {
                // The current attempt number is stored per task so other code holding `_sync` can
                // read it.
                _addressAttempts[task.Id] = attempt;
                _resolvers.TryGetValue(task.Id, out resolver);
            }
            try
            {
                var address0 = task.SubtitleSource is { } subtitle
                    ? await _downloadService.FetchSubtitleDownloadInfoAsync(subtitle, ct).ConfigureAwait(false)
                    : resolver is not null
                        ? await resolver(ct).ConfigureAwait(false)
                        : await BatchedDownloadInfoAsync(task.Id, ct).ConfigureAwait(false);
                // Only subtitle and per-task resolver results are cached here; the batched path
                // leaves the cache untouched.
                if (task.SubtitleSource is not null || resolver is not null)
                    lock (_sync) _downloadInfoCache[task.Id] = (address0, _clock());
                var resolved = await ResolveForDownloadAsync(address0, task.Id, ct).ConfigureAwait(false);
                lock (_sync)
                {
                    _addressAttempts.Remove(task.Id);
                    _recoveryAddressIds.Remove(task.Id);
                    _pendingAddressIds.Remove(task.Id);
                }
                return resolved;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) when (error is ApiException api
                ? api.IsTransient || api is { Kind: ApiErrorKind.Server, Code: 990002 }
                : NetworkReachabilityMonitor.IsNetworkInterruption(error))
            {
                // Only transient API errors, the server error with code 990002, or network
                // interruptions reach here; anything else propagates at once. With a maximum of 3,
                // attempts 1 and 2 retry and attempt 3 rethrows.
                if (attempt >= AddressRetryMaxAttempts) throw;
                var (status, family) = TransferFailure.Classify(error);
                var rateLimited = error is ApiException { IsRateLimited: true };
                lock (_sync)
                    AppendRetryTrace(task.Id, (rateLimited ? "ratelimit:" : "") + (status is { } st ? $"{family}:{st}" : family));
                await _delay(AddressRetryDelay(attempt, rateLimited), ct).ConfigureAwait(false);
                // If the task was removed or stopped running during the delay, the retry ends as a
                // cancellation.
                lock (_sync) if (TaskIndexOf(task.Id) is not { } i || _tasks[i].TaskStatus != DownloadTaskState.Status.Running) throw new OperationCanceledException("任务已暂停/取消", ct);
            }
        }
    }

    /// <summary>
    /// Pauses active tasks and persists the task state so downloads can resume after the process exits.
    /// </summary>
    public async Task SaveForApplicationExitAsync()
    {
        List<DownloadTaskState> snapshot;
        lock (_sync)
        {
            // All state flags are changed inside the same lock that takes the snapshot.
            _isTerminating = true;
            _persistenceGeneration++;
            _persistScheduled = false;
            FlushProgress();
            for (var index = 0; index < _tasks.Count; index++)
            {
                var status = _tasks[index].TaskStatus;
                // Only Waiting, Running and Paused tasks change; tasks in any other status are
                // saved as they are.
                if (status is not (DownloadTaskState.Status.Waiting or DownloadTaskState.Status.Running or DownloadTaskState.Status.Paused)) continue;
                // Running tasks also have their segments cancelled and their verification and
                // finalize tokens dropped.
                if (status == DownloadTaskState.Status.Running)
                {
                    _integrityVerificationTokens.Remove(_tasks[index].Id);
                    _finalizeRetryTokens.Remove(_tasks[index].Id);
                    CancelAllSegments(_tasks[index].Id);
                }
                // Task states are records, so the list entry is replaced with a paused copy.
                _tasks[index] = _tasks[index] with { TaskStatus = DownloadTaskState.Status.Paused };
            }
            // Copying under the lock gives the awaited save a list that later edits cannot change.
            snapshot = System.Linq.Enumerable.ToList(_tasks);
        }
        await _store.SaveAndWaitAsync(snapshot).ConfigureAwait(false);
    }
}
