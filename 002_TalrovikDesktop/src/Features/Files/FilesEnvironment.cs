using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// Kernel services the task-oriented files surface consumes (replacing direct
/// FilesPage/MainWindow access). Pure data: supplying callbacks is the assembly
/// wiring; the dependency shape, including the clipboard model, lives here so
/// the task cluster compiles against a stable environment.
/// </summary>
public sealed class FilesEnvironment
{
    public required FileService FileService { get; init; }

    public required FileListCache FileListCache { get; init; }

    public required SettingsStore Settings { get; init; }

    public CommunityToolkit.Mvvm.Messaging.IMessenger? Messenger { get; init; }

    public IFileWriteNotifications? WriteNotifications { get; init; }

    public IFileBrowserEvents? Events { get; init; }

    public Func<Action, IDisposable>? ObserveUploadActivity { get; init; }

    public FolderSortMemory? SortMemory { get; init; }

    /// <summary>
    /// Get-only and created per instance, so every consumer of one environment shares the same
    /// clipboard state and no initializer can replace it.
    /// </summary>
    public FilesClipboardState Clipboard { get; } = new();

    /// <summary>
    /// Defaults to no user id, so callers must handle null unless the wiring supplies one.
    /// </summary>
    public Func<long?> CurrentUserId { get; init; } = static () => null;

    public Func<bool> IsHiddenModeOn { get; init; } = static () => false;

    public Action<FileItem>? Download { get; init; }

    public Func<FileItem, CancellationToken, Task<bool>>? DownloadAsync { get; init; }

    public Func<IReadOnlyList<FileItem>, CancellationToken, Task<int>>? DownloadBatchAsync { get; init; }

    public Action<IReadOnlyList<string>, string, Action<string, bool>>? UploadFiles { get; init; }

    public Action<Avalonia.Visual, Avalonia.Point>? PinTransferFlyOrigin { get; init; }

    public Talrovik.Desktop.Features.Cloud.CloudDownloadViewModel? CloudModel { get; init; }

    public Action? OpenCloudDownloadPage { get; init; }

    public Func<string, CancellationToken, Task<string>>? FetchTextFile { get; init; }

    public Action OnSessionExpired { get; init; } = static () => { };

    /// <summary>The "set up network space" guide (AutoClosed) for a space
    /// precondition in USER space; <see langword="true"/> when it was unified. Assembly wiring.</summary>
    public Func<Exception, bool> PresentSpaceGuideIfNeeded { get; init; } = static _ => false;

    /// <summary>
    /// Injectable so waits can be replaced; the default Task.Delay throws on cancellation rather
    /// than returning early.
    /// </summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } =
        static (span, ct) => Task.Delay(span, ct);

    /// <summary>
    /// Defaults to zero uploads for every directory when not wired.
    /// </summary>
    public Func<string, int> UploadingCountInDirectory { get; init; } = static _ => 0;
}
