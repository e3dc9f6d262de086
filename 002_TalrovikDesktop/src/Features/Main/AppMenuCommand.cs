using Avalonia;
using Avalonia.Input;

namespace Talrovik.Desktop.Features.Main;

/// <summary>
/// Commands the app menu can dispatch.
/// </summary>
public enum AppMenuCommand
{
    // App / File / Edit / View / Action / Account / Help
    OpenSettings,
    /// <summary>
    /// App and File menu commands.
    /// </summary>
    CheckForUpdate,
    Quit,
    NewFolder,
    Upload,
    GoUp,
    FocusSearch,
    Refresh,
    /// <summary>
    /// The Edit commands go to IAppMenuEditTarget.
    /// </summary>
    EditUndo,
    EditRedo,
    EditCut,
    EditCopy,
    EditPaste,
    EditSelectAll,
    /// <summary>
    /// View menu commands.
    /// </summary>
    ToggleSidebar,
    ViewList,
    ViewGrid,
    /// <summary>
    /// Action commands on the selected items.
    /// </summary>
    Open,
    Share,
    Download,
    MoveTo,
    CopyTo,
    ToggleStar,
    ToggleTop,
    ToggleHide,
    FamilyShare,
    Rating,
    Label,
    Remark,
    ToggleShortcutPin,
    Rename,
    Properties,
    /// <summary>
    /// Account and Help menu commands.
    /// </summary>
    SwitchAccount,
    HelpGuide,
    ContactSupport,
    ShortcutHelp,
}

/// <summary>
/// When a menu command is enabled.
/// </summary>
public enum AppMenuEnable
{
    /// <summary>
    /// Always enabled.
    /// </summary>
    Always,

    /// <summary>
    /// Enabled only while logged in; checked when the command is invoked.
    /// </summary>
    RequiresLogin,

    /// <summary>
    /// Enabled only while an editable text control has keyboard focus. Used by
    /// the cut/copy/paste/select-all rows.
    /// </summary>
    RequiresTextFocus,
}

/// <summary>
/// Target for the edit commands (undo, redo, cut, copy, paste, select all).
/// </summary>
public interface IAppMenuEditTarget
{
    /// <summary>
    /// Whether <paramref name="command"/> would do something right now.
    /// </summary>
    bool CanPerform(AppMenuCommand command);

    /// <summary>
    /// Performs a command against the current edit target.
    /// </summary>
    void Perform(AppMenuCommand command);
}
