namespace Talrovik.Desktop.Features.LocalPicker;

/// <summary>
/// What the local file picker lets the user choose:
/// files and folders, or files only.
/// </summary>
public enum LocalPickerMode
{
    /// <summary>
    /// Folders are selectable as well as files.
    /// </summary>
    FilesAndFolders,
    /// <summary>
    /// Folders can only be navigated into, not chosen.
    /// </summary>
    FilesOnly,
}

/// <summary>
/// The picker's sort fields; the sort direction is kept separately.
/// </summary>
public enum LocalPickerSortField
{
    Name,
    /// <summary>
    /// Sorting by size groups entries by byte count.
    /// </summary>
    Size,
    Modified,
}

/// <summary>How the picker lays out entries.</summary>
public enum LocalPickerViewMode
{
    List,
    /// <summary>
    /// Grid layout uses GridCellSize and GridThumbSize.
    /// </summary>
    Grid,
}

/// <summary>The kind of a sidebar shortcut.</summary>
public enum LocalShortcutKind
{
    Home,
    /// <summary>
    /// Shortcut kinds decide how each sidebar entry looks; Network entries are indented by
    /// SidebarIndent.
    /// </summary>
    Gallery,
    Pinned,
    Drive,
    Network,
    Special,
    Library,
}
