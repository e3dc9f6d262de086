/*
 * Lazily creates one DownloadEngine and one UploadEngine and hands the same instances to every
 * caller, whichever is requested first. All mutable fields are guarded by _sync, so creation,
 * account switching, logger changes and disposal are serialized. Engine state lives under a
 * per-account subdirectory of the base directory. Switching accounts repoints engines that already
 * exist, and engines created later start in the current account's directory. After Dispose, both
 * engine accessors and SwitchAccount throw ObjectDisposedException.
 */
using System;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Upload;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 下载 / 上传引擎一次初始化之后复用。各 tab VM 的构造时机彼此不可控——可能先构造下载再上传，
/// 也可能反过来——这里让两次获取拿到同一份引擎实例。
/// </summary>
public sealed class TransferEnginesHolder : IDisposable
{
    public const string AnonymousAccount = "anonymous";

    private readonly ApiClient _apiClient;
    private readonly string _baseStateDirectory;
    private DownloadEngine? _download;
    private UploadEngine? _upload;
    private TransferFailureLogger? _failureLogger;
    private bool _disposed;
    private readonly object _sync = new();

    // 多账号：传输状态按用户隔离——切账号时 SwitchAccount 让后续引擎落到 <基目录>/<账号>/transfer-*。
    // 匿名（没登录）用 <基目录>/anonymous/transfer-*。
    private string _account = AnonymousAccount;

    /// <param name="apiClient">下载/上传引擎共用的网络客户端。</param>
    /// <param name="stateDirectory">传输状态的基目录（下载 transfer-download、上传 transfer-upload）。</param>
    public TransferEnginesHolder(ApiClient apiClient, string stateDirectory)
    {
        ArgumentNullException.ThrowIfNull(apiClient);
        ArgumentException.ThrowIfNullOrEmpty(stateDirectory);
        _apiClient = apiClient;
        _baseStateDirectory = stateDirectory;
    }

    /// <summary>当前传输账号；未登录为 <see cref="AnonymousAccount"/>。</summary>
    public string Account { get { lock (_sync) return _account; } }

    /// <summary>
    /// Example: base "/state" with account "u1" gives "/state/u1/transfer-download", and the
    /// anonymous account gives "/state/anonymous/transfer-download".
    /// </summary>
    private string DownloadDirFor(string account) => System.IO.Path.Combine(_baseStateDirectory, account, "transfer-download");
    private string UploadDirFor(string account) => System.IO.Path.Combine(_baseStateDirectory, account, "transfer-upload");

    /// <summary>当前账号的下载状态目录。</summary>
    public string DownloadStateDirectory { get { lock (_sync) return DownloadDirFor(_account); } }
    /// <summary>当前账号的上传状态目录。</summary>
    public string UploadStateDirectory { get { lock (_sync) return UploadDirFor(_account); } }

    public TransferFailureLogger? FailureLogger
    {
        get { lock (_sync) return _failureLogger; }
        // Pushes the logger into engines that already exist; engines created later read
        // _failureLogger at construction, so both paths end up with the same logger.
        set
        {
            lock (_sync)
            {
                _failureLogger = value;
                if (_download is not null) _download.FailureLogger = value;
                if (_upload is not null) _upload.FailureLogger = value;
            }
        }
    }

    /// <summary>切换到指定账号的传输分区；已创建的引擎切到新账号的状态目录。<paramref name="userId"/> 空/空白 → 匿名。</summary>
    public void SwitchAccount(string userId)
    {
        // Null, empty and whitespace ids all map to the anonymous partition.
        string account = string.IsNullOrWhiteSpace(userId) ? AnonymousAccount : userId;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // The comparison is ordinal, so ids differing only in case are separate accounts;
            // switching to the current account is a no-op and leaves the engines where they are.
            if (string.Equals(_account, account, StringComparison.Ordinal)) return;
            _account = account;
            _download?.SwitchStateDirectory(DownloadDirFor(account));
            _upload?.SwitchStateDirectory(UploadDirFor(account));
        }
    }

    /// <summary>是否已有引擎创建。查询本身不会触发懒加载。</summary>
    public bool HasLiveEngines
    {
        get { lock (_sync) return _download is not null || _upload is not null; }
    }

    /// <summary>退出前让已创建的上传、下载引擎依次做终止准备。</summary>
    public async System.Threading.Tasks.Task PrepareForTerminationAsync()
    {
        DownloadEngine? download;
        UploadEngine? upload;
        // Engine references are copied under the lock and awaited outside it, because C# does not
        // allow await inside a lock statement.
        lock (_sync)
        {
            download = _download;
            upload = _upload;
        }

        // Upload preparation finishes before download saving starts; either step is skipped if
        // that engine was never created, so this never forces lazy creation.
        if (upload is not null)
        {
            await upload.PrepareForTerminationAsync().ConfigureAwait(false);
        }
        if (download is not null)
        {
            await download.SaveForApplicationExitAsync().ConfigureAwait(false);
        }
    }

    public DownloadEngine Download
    {
        get
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // Creation happens inside the lock, so concurrent first callers receive the same
                // instance.
                return _download ??= new DownloadEngine(AppCrypto.NewDownloadService(_apiClient), DownloadDirFor(_account), failureLogger: _failureLogger);
            }
        }
    }

    public UploadEngine Upload
    {
        get
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                return _upload ??= new UploadEngine(AppCrypto.NewUploadService(_apiClient, null), UploadDirFor(_account)) { FailureLogger = _failureLogger };
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // A second Dispose returns early, so each engine is disposed at most once.
            if (_disposed) return;
            _disposed = true;
            _download?.Dispose();
            _upload?.Dispose();
        }
    }
}
