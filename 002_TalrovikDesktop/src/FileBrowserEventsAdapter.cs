/*
 * Turns upload callbacks, messenger messages and direct Notify calls into typed file-browser
 * events. Each event goes through one dispatch delegate, which by default posts it onto the
 * Avalonia UI thread. Upload handlers and message registrations are attached in the constructor
 * and stay until Dispose removes them. NotifySpaceUsageChanged is the one call that sends a
 * messenger message instead of raising an event.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop.Features.FamilyShare;
using Talrovik.Desktop.Features.Files;

namespace Talrovik.Desktop;

public sealed class FileBrowserEventsAdapter
    : IFileBrowserEvents, IFileWriteNotifications, IDisposable
{
    private readonly IUploadCompletionEvents _uploads;
    private readonly IMessenger _messenger;
    /// <summary>
    /// Runs every fan-out action; passing a =&gt; a() raises the events on the caller's thread at
    /// once.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private bool _disposed;

    public FileBrowserEventsAdapter(
        IUploadCompletionEvents uploads,
        IMessenger messenger,
        Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(uploads);
        ArgumentNullException.ThrowIfNull(messenger);

        _uploads = uploads;
        _messenger = messenger;
        // Post queues the action, so with the default the handlers run later on the UI thread,
        // after the notifying call has returned.
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));

        // These subscriptions make the upload source hold a reference to this adapter until
        // Dispose detaches them.
        _uploads.UploadTaskCompleted += OnUploadTaskCompleted;
        _uploads.UploadDirectorySettled += OnUploadDirectorySettled;

        // Register for the messages, marshal them onto the UI thread, and
        // re-raise the typed event. Naming the recipient (this) scopes the
        // subscription so Dispose() can precisely release it.
        _messenger.Register<FileBrowserEventsAdapter, ExtractTaskCompletedMessage>(
            this,
            (r, m) => r.Raise(() => r.ExtractTaskCompleted?.Invoke(m.DirId)));

        _messenger.Register<FileBrowserEventsAdapter, ShareReceiveDidCompleteMessage>(
            this,
            (r, m) => r.Raise(() => r.ShareReceiveCompleted?.Invoke(m.TargetCid)));

        _messenger.Register<FileBrowserEventsAdapter, FileDeletedMessage>(
            this,
            (r, m) => r.Raise(() => r.FileDeleted?.Invoke(m.DirId)));

        _messenger.Register<FileBrowserEventsAdapter, VideoProgressReportedMessage>(
            this,
            (r, m) => r.Raise(() => r.VideoProgressReported?.Invoke(m.DirId)));

        _messenger.Register<FileBrowserEventsAdapter, FamilyShareDirectoryChangedMessage>(
            this,
            (r, m) => r.Raise(() => r.FamilyShareDirectoryChanged?.Invoke(m.DirId)));

        _messenger.Register<FileBrowserEventsAdapter, RecycleBinRevertedMessage>(
            this,
            (r, m) => r.Raise(() => r.RecycleBinReverted?.Invoke(m.DirIds)));
    }

    public event Action<string>? UploadTaskCompleted;

    public event Action<string>? UploadDirectorySettled;

    public event Action<string>? ExtractTaskCompleted;

    public event Action<object, string>? FileRenamed;

    public event Action<object, IReadOnlyList<string>, IReadOnlyList<string>>? FilesMoved;

    public event Action<string>? ShareReceiveCompleted;

    public event Action<string>? FileDeleted;

    public event Action<string>? VideoProgressReported;

    public event Action<string>? FamilyShareDirectoryChanged;

    public event Action<IReadOnlyList<string>>? RecycleBinReverted;

    public event Action<object, FilesViewModel.FileViewMode>? FilesViewModeChanged;

    public void NotifyFileRenamed(object sender, string directoryId)
    {
        // The null check runs on the caller's thread before dispatch, so a null sender throws here
        // rather than later on the UI thread.
        ArgumentNullException.ThrowIfNull(sender);
        Raise(() => FileRenamed?.Invoke(sender, directoryId));
    }

    public void NotifyFilesMoved(
        object sender,
        IReadOnlyList<string> directoryIds,
        IReadOnlyList<string> movedIds)
    {
        ArgumentNullException.ThrowIfNull(sender);
        // The closure captures the list references, so a list changed after this call is seen
        // changed by handlers that run later.
        Raise(() => FilesMoved?.Invoke(sender, directoryIds, movedIds));
    }

    public void NotifyFilesViewModeChanged(object sender, FilesViewModel.FileViewMode mode)
    {
        ArgumentNullException.ThrowIfNull(sender);
        Raise(() => FilesViewModeChanged?.Invoke(sender, mode));
    }

    public void NotifySpaceUsageChanged()
    {
        // This skips _dispatch; the message goes out on the calling thread.
        _messenger.Send(new SpaceDidChangeMessage());
    }

    public void Dispose()
    {
        // A second Dispose returns here, so the handlers are never removed twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _uploads.UploadTaskCompleted -= OnUploadTaskCompleted;
        _uploads.UploadDirectorySettled -= OnUploadDirectorySettled;
        // This drops every message registration for this recipient, which covers all six made in
        // the constructor.
        _messenger.UnregisterAll(this);
    }

    private void OnUploadTaskCompleted(string dirId)
    {
        // Forwarded through Raise, so subscribers run on whatever thread _dispatch picks, not the
        // upload source's thread.
        Raise(() => UploadTaskCompleted?.Invoke(dirId));
    }

    private void OnUploadDirectorySettled(string dirId)
    {
        Raise(() => UploadDirectorySettled?.Invoke(dirId));
    }

    // Every fan-out event is handed to the dispatcher, which by default posts
    // it onto the UI thread.
    private void Raise(Action fanOut)
    {
        // The event field is read only when the action runs, so handlers added or removed before
        // then are the ones invoked.
        _dispatch(fanOut);
    }
}
