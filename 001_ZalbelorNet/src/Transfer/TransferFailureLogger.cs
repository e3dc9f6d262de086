using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Zalbelor.Net.Transfer;

/// <summary>
/// Durable, JSONL failure journal for transfers. Each failure is appended to
/// <c>failures.log</c> under the logs directory as one self-describing JSON object, with
/// size-based roll (<c>failures.log</c> → <c>failures-1.log</c> → … →
/// <c>failures-{maxRolled}.log</c>).
///
/// <see cref="Log"/> never blocks the caller — the JSON-encode/roll/append runs as a
/// continuation chained onto the previously scheduled one, so writes stay in call order; a
/// failing write is a no-op and never alters the transfer's result.
/// </summary>
public sealed class TransferFailureLogger
{
    public const string KindAliasNote = "使用 TransferFailure.Kind";

    private readonly string _directory;
    private readonly string _fileUrl;
    private readonly long _maxBytes;
    private readonly int _maxRolled;
    private readonly string _appVersion;
    private readonly string _buildVersion;
    private readonly string _sourceRevision;
    private readonly string _binaryFingerprint;
    private readonly Func<DateTime> _clock;
    private readonly Lock _chainLock = new();

    private Task _writeChain = Task.CompletedTask;

    /// <summary>
    /// <paramref name="directory"/> is the logs directory. An omitted <c>buildVersion</c> falls
    /// back to the entry assembly's version; an omitted <c>sourceRevision</c> falls back to the
    /// <c>SourceRevisionId</c> assembly metadata, then to the <c>GIT_COMMIT</c> environment
    /// variable, finally null; an omitted <c>binaryFingerprint</c> is taken from the process
    /// executable's size and write time.
    /// </summary>
    public TransferFailureLogger(
        string directory,
        string appVersion = "",
        long maxBytes = 2L * 1024L * 1024L,
        int maxRolled = 3,
        Func<DateTime>? clock = null,
        string? buildVersion = null,
        string? sourceRevision = null,
        string? binaryFingerprint = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        _directory = directory;
        _fileUrl = Path.Combine(directory, "failures.log");
        _appVersion = appVersion;

        var assembly = Assembly.GetEntryAssembly();
        // Null when there is no entry assembly or no version; the field is then left out of the
        // JSON.
        _buildVersion = buildVersion ?? assembly?.GetName().Version?.ToString();
        _sourceRevision = sourceRevision
            ?? assembly?.GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "SourceRevisionId")?.Value
            ?? Environment.GetEnvironmentVariable("GIT_COMMIT");
        // Computed once per logger and reused for every record.
        _binaryFingerprint = binaryFingerprint ?? MakeBinaryFingerprint();

        _maxBytes = maxBytes;
        // Clamped to at least 1 so there is always a failures-1.log to roll into. With 0 or a
        // negative value, the roll would delete and move nothing.
        _maxRolled = Math.Max(1, maxRolled);
        _clock = clock ?? (() => DateTime.UtcNow);

        try
        {
            // A failure here is ignored. Later appends then hit the same fault and drop their
            // records silently.
            Directory.CreateDirectory(directory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The logs directory this sink writes under.</summary>
    public string DirectoryPath => _directory;

    /// <summary>
    /// Queues one failure for durable append (non-blocking); <paramref name="at"/> defaults to
    /// the injected clock, overridable deterministically in tests.
    /// </summary>
    public void Log(TransferFailure failure, DateTime? at = null)
    {
        // Uses a fixed invariant pattern with the numeric offset, e.g. "+00:00" for UTC input. A
        // DateTime of unspecified kind takes the local offset.
        var time = new DateTimeOffset(at ?? _clock()).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        // Any kind other than Upload is written as "download".
        var record = new Record(
            Time: time,
            Kind: failure.FailureKind == TransferFailure.Kind.Upload ? "upload" : "download",
            Phase: failure.Phase,
            File: failure.FileName,
            Size: failure.FileSize,
            Done: failure.DoneBytes,
            Segs: failure.Segments,
            Attempt: failure.Attempt,
            Code: failure.Code,
            Cat: failure.Category,
            Error: failure.Error,
            Net: failure.NetworkReachable,
            Conc: failure.Concurrency,
            ElapsedMs: failure.ElapsedMs,
            Trace: failure.Trace,
            Underlying: failure.Underlying,
            Endpoint: failure.Endpoint,
            SegIndex: failure.SegIndex,
            SegRange: failure.SegRange,
            Part: failure.Part,
            UploadId: failure.UploadId,
            RetryCount: failure.RetryCount,
            HttpOrigin: failure.HttpOrigin,
            HttpBody: failure.HttpBody,
            Redirects: failure.Redirects,
            CookieCount: failure.CookieCount,
            CookieBytes: failure.CookieBytes,
            UrlAgeMs: failure.UrlAgeMs,
            ExpiresInMs: failure.ExpiresInMs,
            RequestRange: failure.RequestRange,
            Arch: Arch,
            Ver: string.IsNullOrEmpty(_appVersion) ? null : _appVersion,
            Build: _buildVersion,
            Rev: _sourceRevision,
            Bin: _binaryFingerprint,
            Id: failure.Id,
            Path: failure.RelativePath,
            Group: failure.GroupName);
        // Reading and replacing the chain tail must happen together. Without the lock, two
        // concurrent calls could chain onto the same tail, and their writes would lose their
        // order.
        lock (_chainLock)
        {
            // ContinueWith runs whether the previous write finished, faulted or was cancelled, so
            // one bad append never stalls the records queued after it. TaskScheduler.Default keeps
            // the write off any ambient scheduler, such as a UI context.
            _writeChain = _writeChain.ContinueWith(
                _ => Append(record),
                TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Blocks until every record queued so far has been encoded/appended/rolled.
    /// </summary>
    public void FlushForTesting()
    {
        // The tail is copied under the lock, so later Log calls do not extend what this call waits
        // for.
        Task toWait;
        lock (_chainLock)
        {
            toWait = _writeChain;
        }

        // Waits only for records queued before the snapshot. Append absorbs the file faults it
        // catches, so this normally returns without throwing.
        toWait.GetAwaiter().GetResult();
    }

    private static string? MakeBinaryFingerprint()
    {
        try
        {
            var path = Environment.ProcessPath;
            // A missing or empty process path yields null, so "bin" is omitted.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            var info = new FileInfo(path);
            // Formatted as executable size in bytes, a dash, then last-write time in Unix seconds,
            // e.g. "123456-1700000000".
            return $"{info.Length}-{new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds()}";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private string RolledPath(int n) => Path.Combine(_directory, $"failures-{n}.log");

    /// <summary>
    /// Encodes and appends on the single chained write task; every write fault is absorbed to a
    /// silent no-op so a full disk can never crash or alter the session's result.
    /// </summary>
    private void Append(Record record)
    {
        byte[] wire;
        try
        {
            // Only JsonException is caught here. Null fields are skipped by RecordJsonOptions.
            var json = JsonSerializer.Serialize(record, RecordJsonOptions);
            // The trailing newline ends each record, so the file stays one JSON object per line.
            wire = Encoding.UTF8.GetBytes(json + "\n");
        }
        catch (JsonException)
        {
            return;
        }

        // Rolls before writing, so a line is never split across two files.
        RollIfNeeded(wire.Length);
        try
        {
            // Opened per record in append mode, so a file renamed by a roll is never held open.
            // FileShare.Read lets others read the log while it is being written.
            using var stream = new FileStream(_fileUrl, FileMode.Append, FileAccess.Write, FileShare.Read);
            stream.Write(wire);
        }
        catch (IOException)
        {
            // Full disk / read-only storage: never crash the session over a log append.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private void RollIfNeeded(int incoming)
    {
        long existing = 0;
        if (File.Exists(_fileUrl))
        {
            try
            {
                existing = new FileInfo(_fileUrl).Length;
            }
            catch (IOException)
            {
                // An unreadable length counts as empty, so no roll happens for this record.
                existing = 0;
            }
        }

        // Rolls only when a non-empty file would go over the limit. A single record larger than
        // maxBytes still lands in a fresh or empty file, so failures.log can exceed the limit.
        // Example with the default 2,097,152: 2,097,000 existing plus a 200-byte line rolls first.
        if (existing <= 0 || existing + incoming <= _maxBytes)
        {
            return;
        }

        // failures-1.log → failures-2.log → … failures-{N-1}.log → failures-N.log; the highest
        // is dropped.
        TryDelete(RolledPath(_maxRolled));
        if (_maxRolled >= 2)
        {
            // Walks from the highest index down, so each slot is emptied before the file below
            // moves into it. Walking upward would overwrite files that have not moved yet.
            for (var i = _maxRolled - 1; i >= 1; i--)
            {
                var src = RolledPath(i);
                if (File.Exists(src))
                {
                    // File.Move without overwrite throws when the target exists. Deleting first
                    // keeps the move from failing silently and leaving the chain half shifted.
                    TryDelete(RolledPath(i + 1));
                    TryMove(src, RolledPath(i + 1));
                }
            }
        }

        // If this move fails, the oversized file stays in place and the next append keeps growing
        // it. The roll is retried on the next record.
        TryMove(_fileUrl, RolledPath(1));
        if (File.Exists(_fileUrl))
        {
            return;
        }

        try
        {
            // Recreates failures.log empty right after the roll. If that fails, the next append
            // creates it.
            using (File.Create(_fileUrl))
            {
                // Fresh empty failures.log.
            }
        }
        catch (IOException)
        {
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
    }

    private static void TryMove(string from, string to)
    {
        try
        {
            File.Move(from, to);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Omits null fields, keeping each line to the values that were actually set.
    /// </summary>
    private static readonly JsonSerializerOptions RecordJsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Lower-cased architecture name, e.g. "x64" or "arm64", computed once per process.
    /// </summary>
    private static readonly string Arch = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    /// <summary>
    /// One self-describing JSONL line; null fields are left out.
    /// </summary>
    private sealed record Record(
        [property: JsonPropertyName("time")] string? Time,
        [property: JsonPropertyName("kind")] string? Kind,
        [property: JsonPropertyName("phase")] string? Phase,
        [property: JsonPropertyName("file")] string? File,
        [property: JsonPropertyName("size")] long Size,
        [property: JsonPropertyName("done")] long Done,
        [property: JsonPropertyName("segs")] int? Segs,
        [property: JsonPropertyName("attempt")] int? Attempt,
        [property: JsonPropertyName("code")] int? Code,
        [property: JsonPropertyName("cat")] string? Cat,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("net")] bool? Net,
        [property: JsonPropertyName("conc")] int? Conc,
        [property: JsonPropertyName("elapsedMs")] int? ElapsedMs,
        [property: JsonPropertyName("trace")] IReadOnlyList<string>? Trace,
        [property: JsonPropertyName("underlying")] string? Underlying,
        [property: JsonPropertyName("endpoint")] string? Endpoint,
        [property: JsonPropertyName("segIndex")] int? SegIndex,
        [property: JsonPropertyName("segRange")] string? SegRange,
        [property: JsonPropertyName("part")] int? Part,
        [property: JsonPropertyName("uploadId")] string? UploadId,
        [property: JsonPropertyName("retryCount")] int? RetryCount,
        [property: JsonPropertyName("httpOrigin")] string? HttpOrigin,
        [property: JsonPropertyName("httpBody")] string? HttpBody,
        [property: JsonPropertyName("redirects")] int? Redirects,
        [property: JsonPropertyName("cookieCount")] int? CookieCount,
        [property: JsonPropertyName("cookieBytes")] int? CookieBytes,
        [property: JsonPropertyName("urlAgeMs")] int? UrlAgeMs,
        [property: JsonPropertyName("expiresInMs")] int? ExpiresInMs,
        [property: JsonPropertyName("requestRange")] string? RequestRange,
        [property: JsonPropertyName("arch")] string? Arch,
        [property: JsonPropertyName("ver")] string? Ver,
        [property: JsonPropertyName("build")] string? Build,
        [property: JsonPropertyName("rev")] string? Rev,
        [property: JsonPropertyName("bin")] string? Bin,
        [property: JsonPropertyName("id")] string? Id,
        [property: JsonPropertyName("path")] string? Path,
        [property: JsonPropertyName("group")] string? Group);
}
