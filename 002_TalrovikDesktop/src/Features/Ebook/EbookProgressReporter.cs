/*
 * Saves ebook reading progress through a host that supplies the reader service, the current
 * locator, and chapter and progress values. Each NoteMoved call cancels any pending save and
 * starts a new three-second wait, so only the last move in a burst reaches SaveAsync. FlushAsync
 * drops the pending timer and saves at once, and Stop only cancels. The pending
 * CancellationTokenSource and the last saved signature are shared across calls.
 */
using Zalbelor.Net.Ebook.Reader;
using Talrovik.Desktop.Localization;
using L = Talrovik.Desktop.Localization.L;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// 阅读进度上报：翻页后防抖保存，位置签名未变化时跳过重复上传。
/// </summary>
public sealed class EbookProgressReporter
{
    public static readonly TimeSpan Debounce = TimeSpan.FromSeconds(3);

    private readonly IEbookProgressHost _host;
    /// <summary>
    /// Defaults to Task.Delay, but any awaitable delay can be passed in its place.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private CancellationTokenSource? _saveCts;
    /// <summary>
    /// Set only after a successful upload, so a failed or cancelled save leaves it unchanged and
    /// the next call retries.
    /// </summary>
    private string? _lastSavedSignature;

    public EbookProgressReporter(IEbookProgressHost host, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        _delay = delay ?? ((span, token) => Task.Delay(span, token));
    }

    /// <summary>
    /// Counts saves that passed every check and reached the service, whether they then succeeded or
    /// not.
    /// </summary>
    internal int SaveAttempts { get; private set; }

    public void NoteMoved()
    {
        if (!_host.AssetsAvailable || string.IsNullOrEmpty(_host.PickCode))
        {
            return;
        }

        // The superseded DebouncedSaveAsync sees this cancellation as an
        // OperationCanceledException from its delay and exits without saving.
        _saveCts?.Cancel();
        _saveCts?.Dispose();
        var cts = new CancellationTokenSource();
        _saveCts = cts;
        Forget(DebouncedSaveAsync(cts));
    }

    public async Task FlushAsync()
    {
        _saveCts?.Cancel();
        _saveCts?.Dispose();
        _saveCts = null;
        // CancellationToken.None means a later NoteMoved or Stop cannot cancel this save, since
        // neither reaches this token.
        await SaveAsync(CancellationToken.None).ConfigureAwait(true);
    }

    public void Stop()
    {
        _saveCts?.Cancel();
        _saveCts?.Dispose();
        _saveCts = null;
    }

    private async Task DebouncedSaveAsync(CancellationTokenSource cts)
    {
        try
        {
            await _delay(Debounce, cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Covers a delay that completes without observing the token.
        if (cts.IsCancellationRequested)
        {
            return;
        }

        await SaveAsync(cts.Token).ConfigureAwait(true);
    }

    private async Task SaveAsync(CancellationToken ct)
    {
        var service = _host.ReaderService;
        if (service is null || !_host.AssetsAvailable)
        {
            return;
        }

        var pickCode = _host.PickCode;
        if (string.IsNullOrEmpty(pickCode))
        {
            return;
        }

        var locator = _host.CurrentPointLocator();
        if (locator is null)
        {
            return;
        }

        string locatorJson;
        try
        {
            locatorJson = locator.ToJsonString();
        }
        catch (LocatorException)
        {
            return;
        }

        // For a fraction of 0.4567, percent is 45.67, and the signature stores (int)(45.67 * 1000)
        // = 45670.
        var percent = Math.Clamp(_host.ProgressFraction * 100d, 0d, 100d);
        var chapterPercent = _host.ChapterProgressPercent;
        var signature = string.Create(
            CultureInfo.InvariantCulture,
            $"{locatorJson}|{(int)(percent * 1000d)}|{_host.CurrentChapterIndex}");
        if (string.Equals(signature, _lastSavedSignature, StringComparison.Ordinal))
        {
            return;
        }

        SaveAttempts++;
        try
        {
            await service.SaveProgressAsync(
                pickCode,
                _host.ShareId,
                locator,
                _host.CurrentChapterIndex,
                _host.CurrentChapterTitle,
                _host.PageNoForServer,
                percent,
                chapterPercent,
                _host.CurrentReadingMode,
                ct).ConfigureAwait(true);
            _lastSavedSignature = signature;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The error is logged rather than rethrown, so a fire-and-forget save never faults its
            // task.
            _host.LogAssetWarning(L.F("保存阅读进度失败：{0}", ex.Message));
        }
    }

    private static void Forget(Task task)
    {
        // On a faulted task, reading t.Exception marks the exception as observed, so it is not
        // reported as unobserved.
        task.ContinueWith(
            t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
