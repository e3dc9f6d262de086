namespace Talrovik.Desktop.Features.LocalPicker;

/// <summary>
/// Local file system access for the file picker, which lists files and folders alike.
/// </summary>
public interface ILocalFileSystem
{
    /// <summary>
    /// The sidebar shortcuts: home, saved favorites, mounted volumes and network volumes.
    /// </summary>
    IReadOnlyList<LocalShortcut> Shortcuts();

    /// <summary>
    /// Lists a directory's items. Throws on an unreadable directory.
    /// </summary>
    IReadOnlyList<LocalEntry> Enumerate(string directoryPath);

    /// <summary>
    /// Checks that a path still exists before it is navigated to or remembered.
    /// </summary>
    bool DirectoryExists(string path);

    /// <summary>The parent directory; null at the filesystem root.</summary>
    string? Parent(string directoryPath);

    /// <summary>The initial directory on open: the remembered last location, falling back to home.</summary>
    string DefaultDirectory();
}
