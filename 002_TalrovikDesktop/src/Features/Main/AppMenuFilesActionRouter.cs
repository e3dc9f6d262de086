/*
 * Listens on a messenger for menu-command messages and applies a fixed subset of Files commands
 * directly to the view model behind the current detail page. The constructor registers the router
 * and Dispose unregisters it. Handle keeps only the commands this class applies itself, resolves a
 * FilesViewModel, records the command and passes the work to the dispatch delegate. RequiresView
 * and Map tell callers which of the remaining commands need a mounted Files view.
 */
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop.Features.Files;

namespace Talrovik.Desktop.Features.Main;

/// <summary>
/// Applies Files-owned <see cref="AppMenuCommand"/>s from native menus, consuming the same
/// <see cref="FilesShortcutActions"/> intents as the in-window menu.
/// </summary>
public sealed class AppMenuFilesActionRouter : IDisposable
{
    private readonly IMessenger _messenger;
    /// <summary>
    /// This is queried on every handled command, so the page showing at that moment decides which
    /// view model receives it.
    /// </summary>
    private readonly Func<object?> _currentDetail;
    /// <summary>
    /// Runs the applied change; when no delegate is given, the change is invoked immediately on the
    /// calling thread.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private bool _disposed;

    public AppMenuFilesActionRouter(IMessenger messenger, Func<object?> currentDetail, Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(messenger);
        ArgumentNullException.ThrowIfNull(currentDetail);
        _messenger = messenger;
        _currentDetail = currentDetail;
        _dispatch = dispatch ?? (a => a());
        // The handler uses the recipient argument r rather than capturing this.
        _messenger.Register<AppMenuFilesActionRouter, AppMenuFilesActionMessage>(this, (r, m) => r.Handle(m.Command));
    }

    /// <summary>Last command applied (for tests).</summary>
    public AppMenuCommand? LastHandled { get; private set; }

    /// <summary>
    /// Returns true for Files-owned commands this router leaves alone, such as Share; Refresh gives
    /// false because it is applied here, and Quit gives false because it is not a Files command.
    /// </summary>
    public static bool RequiresView(AppMenuCommand command) => AppMenuCommands.IsFilesAction(command) && !HandledHere(command);

    private static bool HandledHere(AppMenuCommand command) => command
        is AppMenuCommand.GoUp or AppMenuCommand.Refresh or AppMenuCommand.ViewList or AppMenuCommand.ViewGrid
            or AppMenuCommand.Open or AppMenuCommand.Download or AppMenuCommand.ToggleStar or AppMenuCommand.ToggleTop;

    /// <summary>Shortcut intent to use instead when a <see cref="Features.Files.FilesView"/> is mounted.</summary>
    public static FileShortcutAction? Map(AppMenuCommand command) => command switch
    {
        AppMenuCommand.NewFolder => FileShortcutAction.NewFolder,
        AppMenuCommand.Upload => FileShortcutAction.Upload,
        AppMenuCommand.GoUp => FileShortcutAction.GoUp,
        AppMenuCommand.FocusSearch => FileShortcutAction.FocusSearch,
        AppMenuCommand.Refresh => FileShortcutAction.Refresh,
        AppMenuCommand.Open => FileShortcutAction.Open,
        AppMenuCommand.Share => FileShortcutAction.Share,
        AppMenuCommand.Download => FileShortcutAction.Download,
        AppMenuCommand.MoveTo => FileShortcutAction.MoveTo,
        AppMenuCommand.CopyTo => FileShortcutAction.CopyTo,
        AppMenuCommand.ToggleStar => FileShortcutAction.ToggleStar,
        AppMenuCommand.ToggleTop => FileShortcutAction.ToggleTop,
        AppMenuCommand.ToggleHide => FileShortcutAction.ToggleHide,
        AppMenuCommand.FamilyShare => FileShortcutAction.FamilyShare,
        AppMenuCommand.Rating => FileShortcutAction.Rating,
        AppMenuCommand.Label => FileShortcutAction.Label,
        AppMenuCommand.Remark => FileShortcutAction.Remark,
        AppMenuCommand.ToggleShortcutPin => FileShortcutAction.ToggleShortcutPin,
        AppMenuCommand.Rename => FileShortcutAction.RenameCommand,
        AppMenuCommand.Properties => FileShortcutAction.Properties,
        AppMenuCommand.ViewList => FileShortcutAction.ViewList,
        AppMenuCommand.ViewGrid => FileShortcutAction.ViewGrid,
        AppMenuCommand.ShortcutHelp => FileShortcutAction.ShortcutHelp,
        _ => null,
    };

    internal void Handle(AppMenuCommand command)
    {
        // Commands outside HandledHere are dropped silently.
        if (!HandledHere(command)) return;
        if (ResolveFiles() is not { } vm) return;
        // The command is recorded before dispatch, so it is set even when the dispatched work runs
        // later or when a guard in Apply makes it a no-op, such as GoUp with no parent directory.
        LastHandled = command;
        _dispatch(() => Apply(vm, command));
    }

    private static void Apply(FilesViewModel vm, AppMenuCommand command)
    {
        // The selection is read once and shared by every branch; Open and both toggles do nothing
        // when it is empty.
        var selected = vm.SelectedItems;
        switch (command)
        {
            case AppMenuCommand.Refresh:
                // The returned task is discarded here and in the other async branches, so Apply
                // returns before the work finishes.
                _ = vm.ReloadAsync();
                break;
            case AppMenuCommand.GoUp when vm.ParentDirectoryId is { } up:
                _ = vm.OpenDirectoryAsync(up);
                break;
            // Only the first selected item is opened.
            case AppMenuCommand.Open when selected.Count > 0:
                _ = vm.OpenAsync(selected[0]);
                break;
            case AppMenuCommand.ViewList:
                vm.ViewMode = FilesViewModel.FileViewMode.List;
                break;
            case AppMenuCommand.ViewGrid:
                vm.ViewMode = FilesViewModel.FileViewMode.Grid;
                break;
            // Calls the download callback once per selected item; nothing happens if no callback
            // is configured.
            case AppMenuCommand.Download when vm.Environment.Download is { } download:
                foreach (var item in selected) download(item);
                break;
            case AppMenuCommand.ToggleStar when selected.Count > 0:
                // Stars every selected item unless all are already starred, in which case all are
                // unstarred; with two of three starred, the call passes true for all three.
                _ = vm.SetStarAsync(selected, !selected.All(i => i.IsStarred));
                break;
            case AppMenuCommand.ToggleTop when selected.Count > 0:
                _ = vm.SetTopAsync(selected, !selected.All(i => i.IsTop));
                break;
            // Share/Move/Copy need UI (dialogs/clipboard) — the mounted Files surface handles
            // the matching keyboard intent with an already-selected item.
        }
    }

    /// <summary>
    /// A workspace yields its active model and a tags page yields its tag files; any other detail
    /// object yields null.
    /// </summary>
    private FilesViewModel? ResolveFiles() => _currentDetail() switch
    {
        FilesViewModel vm => vm,
        FilesWorkspaceViewModel workspace => workspace.ActiveModel,
        TagsPageViewModel tags => tags.TagFiles,
        _ => null,
    };

    public void Dispose()
    {
        // The flag makes repeated Dispose calls unregister only once.
        if (_disposed) return;
        _disposed = true;
        _messenger.Unregister<AppMenuFilesActionMessage>(this);
    }
}
