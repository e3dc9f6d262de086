/*
 * Runs one test upload. The file size is read and a SHA1 hash is streamed from disk, both on the
 * thread pool when the default functions are used. The file then goes to UploadService, and the
 * log records whether the service reported an instant match or a full upload. Log entries,
 * progress callbacks and the final reset of IsUploading all pass through the injected dispatch
 * action, which by default posts to the Avalonia UI thread. The clock, hash and size functions can
 * be injected, and injected ones run inline on the caller's thread.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Upload;
using CommunityToolkit.Mvvm.ComponentModel;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Upload;

/// <summary>
/// 上传测试页：走通秒传/上传链路，记录日志并展示进度。
/// </summary>
public sealed partial class UploadTestViewModel : ObservableObject
{
    /// <summary>
    /// Logs is kept newest first. Once it holds more than this, the last (oldest) entry is removed,
    /// so the count never stays above 500.
    /// </summary>
    private const int MaximumLogEntries = 500;

    private readonly UploadService _uploadService;
    private readonly Action<Action> _dispatch;
    private readonly Func<DateTime> _now;
    private readonly Func<string, CancellationToken, string> _computeSha1;
    private readonly Func<string, long> _fileSize;
    /// <summary>
    /// True only for the default hash; an injected function is called synchronously instead of
    /// through Task.Run.
    /// </summary>
    private readonly bool _computeSha1InBackground;
    private readonly bool _fileSizeInBackground;

    [ObservableProperty] private bool _isUploading;
    [ObservableProperty] private double _progress;

    public ObservableCollection<LogEntry> Logs { get; } = new();

    public sealed record LogEntry(string Time, string Text, LogKind Kind);

    public enum LogKind { Info, Success, Error }

    [ObservableProperty] private string _targetDirId = "0";

    public UploadTestViewModel(
        UploadService uploadService,
        Action<Action>? dispatch = null,
        Func<DateTime>? now = null,
        Func<string, CancellationToken, string>? computeSha1 = null,
        Func<string, long>? fileSize = null)
    {
        ArgumentNullException.ThrowIfNull(uploadService);
        _uploadService = uploadService;
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _now = now ?? (() => DateTime.Now);
        _computeSha1 = computeSha1 ?? DefaultComputeSha1;
        _fileSize = fileSize ?? (path => new FileInfo(path).Length);
        _computeSha1InBackground = computeSha1 is null;
        _fileSizeInBackground = fileSize is null;
    }

    /// <summary>
    /// The timestamp is taken before dispatching, so an entry shows when Log was called, not when
    /// the UI thread processed it.
    /// </summary>
    private void Log(string text, LogKind kind = LogKind.Info)
    {
        var logEntry = new LogEntry(
            _now().ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            text,
            kind);
        _dispatch(() =>
        {
            Logs.Insert(0, logEntry);
            if (Logs.Count > MaximumLogEntries)
            {
                Logs.RemoveAt(Logs.Count - 1);
            }
        });
    }

    public void Clear() => _dispatch(Logs.Clear);

    public async Task UploadAsync(string filePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        // A call made while another upload is running returns at once and logs nothing.
        if (IsUploading) return;
        IsUploading = true;
        Progress = 0;
        var fileName = System.IO.Path.GetFileName(filePath);
        Log($"开始上传：{fileName}");
        try
        {
            // ConfigureAwait(false) lets the remaining code resume off the UI thread, which is why
            // later state changes go through _dispatch.
            var size = await FileSizeAsync(filePath).ConfigureAwait(false);
            Log($"文件大小：{Formatters.FormatBytes(size)}，计算 SHA1…");
            // Timing starts before hashing, so the logged time covers both the hash and the
            // upload. For example, 2.3s of hashing plus 5.0s of upload logs "7.3s".
            var sha1Start = _now();
            // With CancellationToken.None the hash cannot be cancelled from here.
            var sha1 = await ComputeSha1Async(filePath, CancellationToken.None).ConfigureAwait(false);
            Log($"SHA1: {sha1}");

            var outcome = await _uploadService.UploadAsync(
                filePath,
                fileName,
                targetCid: TargetDirId,
                onProgress: value => _dispatch(() => Progress = value)).ConfigureAwait(false);

            var elapsed = (_now() - sha1Start).TotalSeconds.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + "s";
            // An outcome of any other type produces no success entry.
            if (outcome is UploadOutcome.Instant instant)
                Log($"✅ 秒传命中！pickCode={instant.PickCode}（耗时 {elapsed}）", LogKind.Success);
            else if (outcome is UploadOutcome.Uploaded uploaded)
                Log($"✅ 上传完成（走 OSS）pickCode={uploaded.PickCode}（耗时 {elapsed}）", LogKind.Success);
        }
        catch (Exception ex)
        {
            // The localized text of an ApiException is preferred. Other exceptions, or a null
            // localized message, fall back to ex.Message.
            var message = (ex as ApiException)?.LocalizedMessage ?? ex.Message;
            Log($"❌ 失败：{message}", LogKind.Error);
        }
        finally
        {
            // Progress is not reset here, so the last reported value stays visible after the
            // upload ends.
            _dispatch(() => IsUploading = false);
        }
    }

    private Task<long> FileSizeAsync(string filePath)
    {
        return _fileSizeInBackground
            ? Task.Run(() => _fileSize(filePath))
            : Task.FromResult(_fileSize(filePath));
    }

    private Task<string> ComputeSha1Async(string filePath, CancellationToken ct)
    {
        return _computeSha1InBackground
            ? Task.Run(() => _computeSha1(filePath, ct), ct)
            : Task.FromResult(_computeSha1(filePath, ct));
    }

    private static string DefaultComputeSha1(string filePath, CancellationToken ct)
    {
        // 流式计算，避免大文件整体进内存。
        using var stream = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
        using var sha = System.Security.Cryptography.SHA1.Create();
        // With a 1 MiB buffer, a 3.5 MiB file is hashed in four reads (1, 1, 1 and 0.5 MiB) before
        // Read returns 0.
        var buffer = new byte[1024 * 1024];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Cancellation is checked only between blocks, after each read.
            ct.ThrowIfCancellationRequested();
            sha.TransformBlock(buffer, 0, read, null, 0);
        }
        // Finalizing with an empty block is required; sha.Hash is only set after this call.
        sha.TransformFinalBlock([], 0, 0);
        // This yields uppercase hex, 40 characters for the 20-byte SHA1 digest.
        return Convert.ToHexString(sha.Hash!);
    }
}
