using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zalbelor.Net.Upload;

/// <summary>Folder scan producing a <see cref="ScanResult"/>: <see cref="ScanResult.Subdirs"/> ordered parent-before-child, <see cref="ScanResult.Files"/> with <see cref="Entry.Rel"/> as the '/'-separated path from the scan root, <see cref="ScanResult.FilteredCount"/> files skipped by the filter, <see cref="ScanResult.SymlinkCount"/> skipped symbolic links and reparse points, <see cref="ScanResult.MaxDirDepth"/> the deepest '/'-segment count.</summary>
public static class UploadFolderScanner
{
	/// <summary>Most files a folder upload may hold.</summary>
	public const int MaximumUploadFileCount = 50000;

	/// <summary> Whether a folder scan with this item count exceeds <see cref="MaximumUploadFileCount"/>. </summary>
	/// <param name="fileCount">Scanned-and-filtered item count.</param>
	public static bool ExceedsUploadFileCountLimit(int fileCount)
	{
		return fileCount > MaximumUploadFileCount;
	}

	/// <summary> Walks <paramref name="root"/>’s subtree: hidden entries are skipped, symbolic links and reparse points are skipped and counted, and files matching <paramref name="isFiltered"/> are counted but not added to <see cref="ScanResult.Files"/>. Folders that cannot be read are skipped. </summary>
	/// <param name="root">Folder root to scan.</param>
	/// <param name="isFiltered">Filter on the file path, or <see langword="null"/> to accept everything.</param>
	/// <returns>The scan, or null if <paramref name="root"/> is not an existing folder.</returns>
	public static ScanResult? Scan(string root, Func<string, bool>? isFiltered = null)
	{
		ArgumentException.ThrowIfNullOrEmpty(root);
		if (!Directory.Exists(root))
			return null;
		// A null filter becomes one that rejects nothing, so every file is kept.
		isFiltered ??= _ => false;
		var subdirs = new List<string>();
		var files = new List<Entry>();
		var filteredCount = 0;
		var symlinkCount = 0;
		var maxDirDepth = 0;
		// Walk recurses depth-first, so subdirs arrive in pre-order. The sort below regroups them
		// by separator count, and List.Sort is not stable, so order within one depth can change.
		Walk(root, "");
		// Parents before children.
		subdirs.Sort((a, b) => CountSeparators(a).CompareTo(CountSeparators(b)));
		return new ScanResult(subdirs, files, filteredCount, symlinkCount, maxDirDepth);

		void Walk(string dirPath, string relPrefix)
		{
			IEnumerable<FileSystemInfo> entries;
			try { entries = new DirectoryInfo(dirPath).EnumerateFileSystemInfos(); }
			catch (IOException) { return; }
			catch (UnauthorizedAccessException) { return; }
			foreach (var entry in entries)
			{
				// Hidden entries are skipped before the link check, so a hidden link is never
				// added to symlinkCount.
				if (IsHidden(entry)) continue;
				var rel = relPrefix.Length == 0 ? entry.Name : relPrefix + "/" + entry.Name;
				// This is checked before the folder case, so a linked folder is never descended
				// into and a link cycle cannot recurse forever.
				if (IsSymlink(entry)) { symlinkCount++; continue; }
				if (entry is DirectoryInfo directory)
				{
					subdirs.Add(directory.FullName);
					// A rel of "a/b" gives depth 2, and a top-level folder gives 1.
					var depth = rel.Count(c => c == '/') + 1;
					if (maxDirDepth < depth) maxDirDepth = depth;
					Walk(directory.FullName, rel);
					continue;
				}
				// The filter receives the full path, not rel. A filtered file is counted but never
				// added to files.
				if (isFiltered(entry.FullName)) { filteredCount++; continue; }
				var fi = entry as FileInfo;
				var size = fi != null ? fi.Length : 0L;
				files.Add(new Entry(entry.FullName, rel, size));
			}
		}
	}

	/// <summary> Resolves a top-level item, following a symbolic link to its final target where possible. </summary>
	/// <returns>The resolved path and whether it is a folder, or null if nothing exists there.</returns>
	public static (string, bool)? ResolveTopLevelItem(string path)
	{
		ArgumentException.ThrowIfNullOrEmpty(path);
		var resolved = path;
		FileSystemInfo? info = Directory.Exists(path) ? new DirectoryInfo(path) : File.Exists(path) ? new FileInfo(path) : null;
		if (info != null && IsSymlink(info))
		{
			try
			{
				// Passing true follows a chain of links to its final target. A null result keeps
				// the link's own path.
				if (info.ResolveLinkTarget(true) is { } target)
					resolved = target.FullName;
			}
			catch (IOException)
			{
				// Unresolvable link: keep the link's own path.
			}
		}
		if (Directory.Exists(resolved))
			return (resolved, true);
		if (File.Exists(resolved))
			return (resolved, false);
		return null;
	}

	static bool IsHidden(FileSystemInfo entry) =>
			entry.Attributes.HasFlag(FileAttributes.Hidden) && (OperatingSystem.IsWindows() || !entry.Name.StartsWith('.'));
	static bool IsSymlink(FileSystemInfo entry) =>
			entry.LinkTarget != null || entry.Attributes.HasFlag(FileAttributes.ReparsePoint);
	static int CountSeparators(string path) => path.Count(c => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar);

	/// <summary>A scanned file: full path, '/'-separated path from the scan root, and size in bytes.</summary>
	public sealed record Entry(string Path, string Rel, long Size);

	/// <summary>Result of <see cref="Scan"/>.</summary>
	public sealed record ScanResult(IReadOnlyList<string> Subdirs, IReadOnlyList<Entry> Files, int FilteredCount, int SymlinkCount, int MaxDirDepth);
}
