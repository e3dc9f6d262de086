using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalbelor.Net.CloudDownload
{
    /// <summary>
    /// A single 115 cloud-download quota package.
    /// </summary>
    /// <param name="Name">Package name.</param>
    /// <param name="Surplus">Remaining tasks in this package.</param>
    /// <param name="Used">Used tasks in this package.</param>
    /// <param name="Count">Total tasks in this package.</param>
    public sealed record CloudQuotaPackage(string Name, int Surplus, int Used, int Count);

    /// <summary>
    /// 115 cloud-download quota summary.
    /// </summary>
    /// <param name="Count">Total tasks across all packages.</param>
    /// <param name="Surplus">Remaining tasks across all packages.</param>
    /// <param name="Used">Used tasks across all packages.</param>
    /// <param name="MaxSizeGb">Max torrent file size allowed (GB).</param>
    /// <param name="Packages">Per-package breakdown.</param>
    public sealed record CloudQuotaInfo(
        int Count,
        int Surplus,
        int Used,
        int MaxSizeGb,
        IReadOnlyList<CloudQuotaPackage> Packages)
    {
        public bool Equals(CloudQuotaInfo? other)
        {
            if (other is null)
            {
                return false;
            }
            // When both sides are the same instance, this returns before walking the list.
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Packages is compared item by item and in order, because default record equality
            // would compare the list by reference. The same packages in a different order are not
            // equal.
            return Count == other.Count
                && Surplus == other.Surplus
                && Used == other.Used
                && MaxSizeGb == other.MaxSizeGb
                && Packages.SequenceEqual(other.Packages);
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(Count);
            hash.Add(Surplus);
            hash.Add(Used);
            hash.Add(MaxSizeGb);
            // Each package is added in order, so lists that are equal under SequenceEqual produce
            // the same hash. Keep this in step with Equals. Packages must not be null here or in
            // Equals.
            foreach (var package in Packages)
            {
                hash.Add(package);
            }
            return hash.ToHashCode();
        }
    }

    /// <summary>
    /// A single file entry in a torrent.
    /// </summary>
    /// <param name="Path">File path within the torrent.</param>
    /// <param name="Size">File size in bytes.</param>
    /// <param name="Wanted">Whether the file is selected for download.</param>
    public sealed record TorrentFileEntry(string Path, long Size, int Wanted);

    /// <summary>
    /// Parsed torrent metadata.
    /// </summary>
    /// <param name="InfoHash">Torrent info hash.</param>
    /// <param name="Name">Torrent name.</param>
    /// <param name="FileCount">Total number of files.</param>
    /// <param name="FileSize">Total size in bytes.</param>
    /// <param name="Files">Individual file entries.</param>
    public sealed record TorrentInfo(
        string InfoHash,
        string Name,
        int FileCount,
        long FileSize,
        IReadOnlyList<TorrentFileEntry> Files)
    {
        public bool Equals(TorrentInfo? other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Files is compared element by element and in order. TorrentFileEntry is a record, so
            // entries match on Path, Size and Wanted rather than on reference.
            return InfoHash == other.InfoHash
                && Name == other.Name
                && FileCount == other.FileCount
                && FileSize == other.FileSize
                && Files.SequenceEqual(other.Files);
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(InfoHash);
            hash.Add(Name);
            hash.Add(FileCount);
            hash.Add(FileSize);
            // Files are hashed in the same order that Equals compares them, so equal TorrentInfo
            // values get equal hashes.
            foreach (var file in Files)
            {
                hash.Add(file);
            }
            return hash.ToHashCode();
        }
    }

    /// <summary>
    /// A cloud-download save path (folder) item.
    /// </summary>
    /// <param name="FileId">115 file-ID for this path.</param>
    /// <param name="FileName">Display name of the path.</param>
    /// <param name="IsSelected">Whether this path is the current default.</param>
    public sealed record CloudSavePath(string FileId, string FileName, bool IsSelected)
    {
        /// <summary>
        /// Alias for <see cref="FileId"/>.
        /// </summary>
        public string Id => FileId;
    }
}
