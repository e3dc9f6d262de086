/*
 * Declares the app menu once as an ordered list of top-level menus. Each menu holds sections of
 * items, and each item pairs a command with an enable rule and an optional key gesture. The list
 * is built a single time when the class initialises, then flattened into two lookups keyed by
 * command that back Find and EnableOf. GestureText and KeyText turn a stored gesture into display
 * text, and the two predicates sort commands into Files-owned ones and text edits.
 */
using Avalonia.Input;

namespace Talrovik.Desktop.Features.Main;

/// <summary>The cross-platform app menu grammar (one definition drives native + in-window bars).</summary>
public static class AppMenuCommands
{
    /// <summary>Commands owned by the active <see cref="Features.Files.FilesView"/>.</summary>
    public static bool IsFilesAction(AppMenuCommand command) =>
        command is AppMenuCommand.NewFolder or AppMenuCommand.Upload or AppMenuCommand.GoUp or AppMenuCommand.FocusSearch
            or AppMenuCommand.Refresh or AppMenuCommand.ViewList or AppMenuCommand.ViewGrid
            or AppMenuCommand.Open or AppMenuCommand.Share or AppMenuCommand.Download or AppMenuCommand.MoveTo or AppMenuCommand.CopyTo
            or AppMenuCommand.ToggleStar or AppMenuCommand.ToggleTop or AppMenuCommand.ToggleHide or AppMenuCommand.FamilyShare
            or AppMenuCommand.Rating or AppMenuCommand.Label or AppMenuCommand.Remark or AppMenuCommand.ToggleShortcutPin
            or AppMenuCommand.Rename or AppMenuCommand.Properties or AppMenuCommand.ShortcutHelp;

    /// <summary>
    /// This is a range test on enum values, so it holds only while every edit command is declared
    /// between EditUndo and EditSelectAll; any other command declared inside that range would also
    /// count as an edit action.
    /// </summary>
    public static bool IsEditAction(AppMenuCommand command) => command is >= AppMenuCommand.EditUndo and <= AppMenuCommand.EditSelectAll;

    /// <summary>
    /// A command absent from the definition yields null; the null-forgiving operator only silences
    /// the compiler, so callers receive a plain null rather than an exception.
    /// </summary>
    public static AppMenuItem Find(AppMenuCommand command) => ItemIndex.TryGetValue(command, out var item) ? item : null!;

    /// <summary>
    /// Unlike Find, a command that no menu item carries throws ArgumentOutOfRangeException instead
    /// of falling back to a default rule.
    /// </summary>
    public static AppMenuEnable EnableOf(AppMenuCommand command) =>
        EnableIndex.TryGetValue(command, out var enable) ? enable : throw new ArgumentOutOfRangeException(nameof(command), command, null);

    /// <summary>Render a gesture for display. <c>Ctrl+S</c>, <c>Ctrl+↑</c>…</summary>
    public static string? GestureText(KeyGesture? gesture)
    {
        if (gesture is null) return null;
        var parts = new System.Text.StringBuilder();
        // Modifiers are written in the fixed order Ctrl, Alt, Shift, Win whatever order the flags
        // were combined in, so Shift|Control with N renders as Ctrl+Shift+N and Control with Up
        // renders as Ctrl+↑.
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Control)) parts.Append("Ctrl+");
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Alt)) parts.Append("Alt+");
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Shift)) parts.Append("Shift+");
        if (gesture.KeyModifiers.HasFlag(KeyModifiers.Meta)) parts.Append("Win+");
        parts.Append(KeyText(gesture.Key));
        return parts.ToString();
    }

    /// <summary>
    /// Digits are computed from the offset to Key.D0, so Key.D2 gives '0' + 2 = "2"; the listed
    /// punctuation and arrow keys map to symbols, and any other key falls back to its enum name, so
    /// Key.N shows as N.
    /// </summary>
    private static string KeyText(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(), // Avalonia's Key.D0..D9 are the top-row digits
        Key.OemComma => ",", Key.OemPeriod => ".", Key.OemQuestion => "/", Key.OemMinus => "-", Key.OemPlus => "=",
        Key.Left => "←", Key.Right => "→", Key.Up => "↑", Key.Down => "↓",
        _ => key.ToString()
    };

    /// <summary>
    /// Builds an item with no gesture, for commands reachable only through the menu.
    /// </summary>
    private static AppMenuItem Item(AppMenuCommand command, AppMenuEnable enable) => new(command, enable);
    private static AppMenuItem Item(AppMenuCommand command, AppMenuEnable enable, Key key, KeyModifiers modifiers) => new(command, enable, new KeyGesture(key, modifiers));
    /// <summary>
    /// Edit items always require text focus, and they keep their gesture but hide the accelerator
    /// text.
    /// </summary>
    private static AppMenuItem EditItem(AppMenuCommand command, Key key, KeyModifiers modifiers) => new(command, AppMenuEnable.RequiresTextFocus, new KeyGesture(key, modifiers), showAccelerator: false);

    /// <summary>
    /// Each params array becomes one section, keeping the order given.
    /// </summary>
    private static AppMenuTopLevel Menu(AppMenuId id, params AppMenuItem[][] sections) =>
        new(id, sections.Select(s => new AppMenuSection(s)).ToArray());

    /// <summary>
    /// Each command may occur only once across all menus, because ItemIndex is built with
    /// ToDictionary and a repeated command throws during type initialisation.
    /// </summary>
    private static IReadOnlyList<AppMenuTopLevel> Build() =>
    [
        Menu(AppMenuId.App,
            [Item(AppMenuCommand.OpenSettings, AppMenuEnable.Always, Key.OemComma, KeyModifiers.Control), Item(AppMenuCommand.CheckForUpdate, AppMenuEnable.Always)],
            [Item(AppMenuCommand.Quit, AppMenuEnable.Always, Key.Q, KeyModifiers.Control)]),
        Menu(AppMenuId.File,
            [Item(AppMenuCommand.NewFolder, E, Key.N, KeyModifiers.Shift | KeyModifiers.Control), Item(AppMenuCommand.Upload, E, Key.U, KeyModifiers.Control)],
            [Item(AppMenuCommand.GoUp, E, Key.Up, KeyModifiers.Control), Item(AppMenuCommand.FocusSearch, E, Key.F, KeyModifiers.Control), Item(AppMenuCommand.Refresh, E, Key.R, KeyModifiers.Control)]),
        Menu(AppMenuId.Edit,
            [EditItem(AppMenuCommand.EditUndo, Key.Z, KeyModifiers.Control), EditItem(AppMenuCommand.EditRedo, Key.Y, KeyModifiers.Control)],
            [EditItem(AppMenuCommand.EditCut, Key.X, KeyModifiers.Control), EditItem(AppMenuCommand.EditCopy, Key.C, KeyModifiers.Control), EditItem(AppMenuCommand.EditPaste, Key.V, KeyModifiers.Control)],
            [EditItem(AppMenuCommand.EditSelectAll, Key.A, KeyModifiers.Control)]),
        Menu(AppMenuId.View,
            [new AppMenuItem(AppMenuCommand.ToggleSidebar, E, MainKeyBindings.ToggleSidebar, showAccelerator: false)],
            [Item(AppMenuCommand.ViewList, E, Key.D1, KeyModifiers.Control), Item(AppMenuCommand.ViewGrid, E, Key.D2, KeyModifiers.Control)]),
        Menu(AppMenuId.Action,
            [Item(AppMenuCommand.Open, E, Key.Down, KeyModifiers.Control)],
            [Item(AppMenuCommand.Share, E, Key.S, KeyModifiers.Control | KeyModifiers.Shift), Item(AppMenuCommand.Download, E, Key.D, KeyModifiers.Control)],
            [Item(AppMenuCommand.MoveTo, E, Key.M, KeyModifiers.Control | KeyModifiers.Shift), Item(AppMenuCommand.CopyTo, E, Key.C, KeyModifiers.Control | KeyModifiers.Shift), Item(AppMenuCommand.ToggleStar, E, Key.B, KeyModifiers.Control | KeyModifiers.Shift), Item(AppMenuCommand.ToggleTop, E, Key.P, KeyModifiers.Control | KeyModifiers.Shift), Item(AppMenuCommand.ToggleHide, E, Key.H, KeyModifiers.Control | KeyModifiers.Shift), Item(AppMenuCommand.FamilyShare, E, Key.S, KeyModifiers.Alt | KeyModifiers.Control)],
            [Item(AppMenuCommand.Rating, E, Key.E, KeyModifiers.Control | KeyModifiers.Shift), Item(AppMenuCommand.Label, E, Key.L, KeyModifiers.Control | KeyModifiers.Shift), Item(AppMenuCommand.Remark, E, Key.K, KeyModifiers.Control | KeyModifiers.Shift), Item(AppMenuCommand.ToggleShortcutPin, E, Key.F, KeyModifiers.Control | KeyModifiers.Shift)],
            [Item(AppMenuCommand.Rename, E, Key.R, KeyModifiers.Control | KeyModifiers.Shift), Item(AppMenuCommand.Properties, E, Key.I, KeyModifiers.Control)]),
        Menu(AppMenuId.Account,
            [Item(AppMenuCommand.SwitchAccount, E)]),
        Menu(AppMenuId.Help,
            [Item(AppMenuCommand.HelpGuide, AppMenuEnable.Always), Item(AppMenuCommand.ContactSupport, AppMenuEnable.Always)],
            [Item(AppMenuCommand.ShortcutHelp, E, Key.OemQuestion, KeyModifiers.Control)]),
    ];

    /// <summary>Requires login.</summary>
    private const AppMenuEnable E = AppMenuEnable.RequiresLogin;

    /// <summary>
    /// Static initialisers run in textual order, so Definition must stay above the two indexes that
    /// read it; if it were placed below them, their construction would fail.
    /// </summary>
    public static IReadOnlyList<AppMenuTopLevel> Definition { get; } = Build();
    /// <summary>
    /// Flattens every section of every menu into one lookup keyed by command.
    /// </summary>
    private static readonly Dictionary<AppMenuCommand, AppMenuItem> ItemIndex = Definition.SelectMany(m => m.AllItems).ToDictionary(i => i.Command);
    /// <summary>
    /// Derived from ItemIndex, so both lookups always hold the same set of commands.
    /// </summary>
    private static readonly Dictionary<AppMenuCommand, AppMenuEnable> EnableIndex = ItemIndex.ToDictionary(kv => kv.Key, kv => kv.Value.Enable);
}
