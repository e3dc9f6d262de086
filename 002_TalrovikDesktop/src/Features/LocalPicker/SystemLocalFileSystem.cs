/*
 * Gives the local picker this machine's folders. Shortcuts lists home, the usual library folders
 * that exist and suitable mounted volumes. Enumerate lists a directory's entries with size, time
 * and a hidden flag. Parent walks up. Home falls back to "/" when the user profile path is empty,
 * and both Shortcuts and DefaultDirectory start from it.
 */
namespace Talrovik.Desktop.Features.LocalPicker;

/// <summary>The picker's view of this machine's disks: home and its usual folders, mounted volumes, entries.</summary>
public sealed class SystemLocalFileSystem : ILocalFileSystem
{
    public static readonly SystemLocalFileSystem Instance = new();

    /// <summary>
    /// Each library is looked up through its special folder. Sub is the folder name under home that
    /// is used when that lookup gives nothing. Name is the label shown in the picker.
    /// </summary>
    private static readonly (Environment.SpecialFolder Folder, string Sub, string Name)[] Libraries =
    [
        (Environment.SpecialFolder.Desktop, "Desktop", "桌面"),
        (Environment.SpecialFolder.MyDocuments, "Documents", "文档"),
        (Environment.SpecialFolder.UserProfile, "Downloads", "下载"),
        (Environment.SpecialFolder.MyPictures, "Pictures", "图片"),
    ];

    public IReadOnlyList<LocalShortcut> Shortcuts()
    {
        var home = Home();
        var list = new List<LocalShortcut> { new(home, Path.GetFileName(home.TrimEnd(Path.DirectorySeparatorChar)), LocalShortcutKind.Special) };
        foreach (var (folder, sub, name) in Libraries)
        {
            var path = Environment.GetFolderPath(folder);
            // The UserProfile row always resolves to home/Sub. Any folder whose lookup returns an
            // empty path also resolves to home/Sub.
            if (folder == Environment.SpecialFolder.UserProfile || path.Length == 0) path = Path.Combine(home, sub);
            // Folders that don't exist are skipped. A path that is already listed, such as a
            // library that equals home, is not added twice.
            if (Directory.Exists(path) && list.All(s => s.Path != path)) list.Add(new LocalShortcut(path, name, LocalShortcutKind.Library));
        }
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Only ready fixed, removable and network drives are listed. Drives that are not ready
            // and all other drive types are skipped.
            if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable or DriveType.Network)) continue;
            var root = drive.RootDirectory.FullName;
            // Off Windows every mount point shows up as a drive. So only "/" and volumes under the
            // usual media and mnt mount folders are kept, and all other mounts are dropped.
            if (!OperatingSystem.IsWindows() && root != "/" && !root.StartsWith("/media/") && !root.StartsWith("/mnt/") && !root.StartsWith("/run/media/")) continue;
            // The root always shows as "/", even if it has a label. Other volumes show their
            // label, or their root path when they have none.
            var name = string.IsNullOrEmpty(drive.VolumeLabel) || root == "/" ? root : drive.VolumeLabel;
            list.Add(new LocalShortcut(root, name, drive.DriveType == DriveType.Network ? LocalShortcutKind.Network : LocalShortcutKind.Drive));
        }
        return list;
    }

    public IReadOnlyList<LocalEntry> Enumerate(string directoryPath)
    {
        var entries = new List<LocalEntry>();
        foreach (var info in new DirectoryInfo(directoryPath).EnumerateFileSystemInfos())
        {
            var isDirectory = info is DirectoryInfo;
            // An entry is hidden if its name starts with a dot or it carries the Hidden attribute.
            // Both rules apply on every platform.
            var hidden = info.Name.StartsWith('.') || info.Attributes.HasFlag(FileAttributes.Hidden);
            // Directories report a size of 0. Only files are cast to FileInfo to read their
            // length.
            entries.Add(new LocalEntry(info.FullName, info.Name, isDirectory, isDirectory ? 0 : ((FileInfo)info).Length,
                info.LastWriteTime, hidden));
        }
        return entries;
    }

    public bool DirectoryExists(string path) => Directory.Exists(path);

    /// <summary>
    /// An empty path has no parent. A root also yields null, because GetParent finds nothing above
    /// it.
    /// </summary>
    public string? Parent(string directoryPath) => directoryPath.Length == 0 ? null : Directory.GetParent(directoryPath)?.FullName;

    public string DefaultDirectory() => Home();

    private static string Home() => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) is { Length: > 0 } home ? home : "/";
}
