/*
 * Drives the update dialog. RunAsync asks the checker once and sets Phase to UpToDate, Available
 * or Failed. StartDownloadForCurrentInfo streams the installer through the downloader, moves
 * Download through its states and hands the saved path to the launcher. State changes made after
 * an await go through the injected post callback instead of running on the continuation left by
 * ConfigureAwait(false). Derived display properties are re-announced from the Info and Download
 * change hooks, so a new property that reads either one needs a line there.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Update;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Update;

/// <summary>更新检查窗的视图模型：检查 → 最新/失败/有新版本 → 下载 → 打开安装包。</summary>
public sealed partial class UpdateCheckViewModel : ObservableObject, IDisposable
{
    /// <summary>用户「跳过此版本」记下的版本号。</summary>
    public const string SkippedVersionKey = "skippedUpdateVersion";

    public enum UpdatePhase { Checking, UpToDate, Failed, Available }

    /// <summary>
    /// A closed set of download states that callers switch on by record type. Downloading carries
    /// progress as a fraction from 0 to 1, and Done carries the saved file path.
    /// </summary>
    public abstract record DownloadState
    {
        public sealed record Idle : DownloadState;
        public sealed record Downloading(double Progress) : DownloadState;
        public sealed record Done(string FilePath) : DownloadState;
        public sealed record Failed(string Message) : DownloadState;
    }

    private readonly IUpdateChecking _checker;
    private readonly SettingsStore _settings;
    private readonly IUpdatePackageDownloader? _downloader;
    private readonly IUpdatePackageLauncher? _launcher;
    private readonly IAppVersionInfo _version;
    private readonly Action _close;
    /// <summary>
    /// Runs a property write on behalf of async code. Every write after an await uses it; only the
    /// first Downloading write in StartDownloadForCurrentInfo does not.
    /// </summary>
    private readonly Action<Action> _post;
    /// <summary>
    /// Replaced each time a download starts; CancelDownload and Dispose act on the most recent one.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    [ObservableProperty] private UpdatePhase _phase = UpdatePhase.Checking;
    [ObservableProperty] private DownloadState _download = new DownloadState.Idle();
    [ObservableProperty] private UpdateInfo? _info;
    [ObservableProperty] private string? _failureMessage;

    public UpdateCheckViewModel(
        IUpdateChecking checker, SettingsStore settings, IUpdatePackageDownloader? downloader,
        IUpdatePackageLauncher? launcher, IAppVersionInfo? versionInfo, Action close, Action<Action> post)
    {
        _checker = checker;
        _settings = settings;
        _downloader = downloader;
        _launcher = launcher;
        // A null version info falls back to the fixed 1.0.0 instance, so the version lines always
        // have text.
        _version = versionInfo ?? UnknownAppVersionInfo.Instance;
        _close = close;
        _post = post;
    }

    public string UpToDateSubtitle => L.F("当前版本 {0}", _version.ShortVersion);
    public string CurrentVersionLine => L.F("当前版本 {0}", _version.ShortVersion);
    public string AvailableTitle => L.F("发现新版本 {0}", Info?.LatestString ?? "");
    public bool IsUrgent => Info?.Urgency == UpdateUrgency.Force;
    public string Notes => Info?.Notes ?? "";
    public bool HasNotes => Notes.Length > 0;
    public bool IsDownloadDone => Download is DownloadState.Done;
    public double DownloadProgress => Download is DownloadState.Downloading d ? d.Progress : 0;
    /// <summary>
    /// The cast truncates, so a progress of 0.457 shows as 45.
    /// </summary>
    public string DownloadProgressText => L.F("正在下载 {0}%", (int)(DownloadProgress * 100));
    /// <summary>
    /// Needs a download URL from the check, a downloader, and no download in flight. A finished or
    /// failed download can be started again.
    /// </summary>
    public bool CanStartDownload =>
        Info?.DownloadUrl != null && _downloader != null && Download is not DownloadState.Downloading;

    public async Task RunAsync(CancellationToken ct)
    {
        _post(() => Phase = UpdatePhase.Checking);
        try
        {
            UpdateInfo? info = await _checker.CheckForUpdateAsync(ct).ConfigureAwait(false);
            _post(() =>
            {
                Info = info;
                Phase = info is null ? UpdatePhase.UpToDate : UpdatePhase.Available;
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Only API errors show their own message; any other exception gets a generic retry
            // text. A cancellation raised through ct is swallowed and leaves Phase at Checking.
            string message = ex is ApiException ? ex.Message : "网络异常，请稍后重试";
            _post(() =>
            {
                FailureMessage = message;
                Phase = UpdatePhase.Failed;
            });
        }
    }

    /// <summary>下载当前版本的安装包，完成后交给启动器打开。</summary>
    public async void StartDownloadForCurrentInfo()
    {
        // The guard lives here, so callers can invoke this without checking; the null-forgiving
        // dereferences below rely on it.
        if (!CanStartDownload) return;
        Uri url = Info!.DownloadUrl!;
        _downloadCts = new CancellationTokenSource();
        CancellationToken ct = _downloadCts.Token;
        // Set directly, before the first await, so CanStartDownload turns false at once and a
        // second start is refused.
        Download = new DownloadState.Downloading(0);
        int lastPercent = 0;
        try
        {
            string path = await _downloader!.DownloadAsync(url, p =>
            {
                // Progress is throttled to whole-percent changes: 0.101 and 0.109 both give 10, so
                // only the first is posted. The posted write is dropped if the state has already
                // left Downloading, so a late report cannot undo a cancel or a finish.
                int percent = (int)(p * 100);
                if (percent == lastPercent) return;
                lastPercent = percent;
                _post(() => { if (Download is DownloadState.Downloading) Download = new DownloadState.Downloading(p); });
            }, ct).ConfigureAwait(false);
            _post(() => Download = new DownloadState.Done(path));
            // The launcher runs directly on the continuation, not through post.
            _launcher?.Open(path);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation returns to Idle so a download can start again. Other failures show a
            // fixed message rather than the exception text.
            _post(() => Download = new DownloadState.Idle());
        }
        catch (Exception)
        {
            _post(() => Download = new DownloadState.Failed("下载失败，请稍后重试"));
        }
    }

    [RelayCommand]
    private void CancelDownload() => _downloadCts?.Cancel();

    [RelayCommand]
    private void SkipCurrentVersion()
    {
        // Stores the version string exactly as LatestString; the startup check compares it for
        // string equality to stay quiet about that version.
        if (Info is { } info) _settings.SetString(SkippedVersionKey, info.LatestString);
        _close();
    }

    [RelayCommand]
    private void Close() => _close();

    /// <summary>
    /// Generated change hook for Info; it raises the computed properties that read Info so their
    /// bindings refresh.
    /// </summary>
    partial void OnInfoChanged(UpdateInfo? value)
    {
        OnPropertyChanged(nameof(AvailableTitle));
        OnPropertyChanged(nameof(IsUrgent));
        OnPropertyChanged(nameof(HasNotes));
        OnPropertyChanged(nameof(CanStartDownload));
    }

    /// <summary>
    /// Generated change hook for Download; it raises the computed properties that read the download
    /// state.
    /// </summary>
    partial void OnDownloadChanged(DownloadState value)
    {
        OnPropertyChanged(nameof(IsDownloadDone));
        OnPropertyChanged(nameof(DownloadProgress));
        OnPropertyChanged(nameof(CanStartDownload));
    }

    /// <summary>
    /// Cancelling here makes a running download take its cancellation path, which posts Idle.
    /// </summary>
    public void Dispose()
    {
        _downloadCts?.Cancel();
        _downloadCts?.Dispose();
    }
}
