/*
 * Describes one transfer row as an immutable record and computes progress, file extension and
 * remaining time from its fields. Progress uses DisplayProgress when it is set and otherwise the
 * byte ratio. Equality is written out by hand so the Blocks list is compared item by item rather
 * than by reference. The hash code matches that rule by hashing only the block count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// A single transfer row.
/// </summary>
public sealed record TransferItem
{
    public required string Id { get; init; }
    public required string FileName { get; init; }
    public required DateTime AddedAt { get; init; }
    public required long TotalBytes { get; init; }
    public required long DoneBytes { get; init; }
    public required long Speed { get; init; }
    public required TransferGroup Group { get; init; }
    /// <summary>Localized status label shown for the row.</summary>
    public required string StatusLabel { get; init; }
    public required bool IsPaused { get; init; }
    public required bool IsRunning { get; init; }
    public string? ErrorMessage { get; init; }
    public string? RevealPath { get; init; }
    public string? CloudDirectoryId { get; init; }
    public required TransferKind Kind { get; init; }
    public required IReadOnlyList<TransferBlock> Blocks { get; init; }
    /// <summary>
    /// Parent directory of the item.
    /// </summary>
    public required string Directory { get; init; }
    /// <summary>
    /// True when this row aggregates several transfers under one folder.
    /// </summary>
    public required bool IsFolder { get; init; }
    /// <summary>Child count when <see cref="IsFolder"/> is true; unused otherwise.</summary>
    public required int FileCount { get; init; }
    /// <summary>
    /// True while the transfer is still being prepared.
    /// </summary>
    public required bool IsPreparing { get; init; }
    /// <summary>
    /// When non-null, <see cref="Progress"/> uses this fraction instead of
    /// <see cref="RawProgress"/>.
    /// </summary>
    public double? DisplayProgress { get; init; }
    /// <summary>
    /// Hover state of the row.
    /// </summary>
    public bool IsHovered { get; init; }

    public double Progress => DisplayProgress ?? RawProgress;
    /// <summary>
    /// This value is not clamped, so DoneBytes above TotalBytes gives more than 1, and a zero or
    /// negative total gives 0; 250 of 1000 gives 0.25.
    /// </summary>
    public double RawProgress => TotalBytes <= 0 ? 0 : (double)DoneBytes / TotalBytes;

    /// <summary>
    /// GetExtension keeps the dot, so a length above 1 rules out a bare "."; the equality test
    /// drops names that are only an extension: "report.pdf" gives "pdf", ".bashrc" gives "".
    /// </summary>
    public string Ext => Path.GetExtension(FileName) is { Length: > 1 } ext && !string.Equals(ext, FileName, StringComparison.Ordinal)
        ? ext[1..]
        : "";

    /// <summary>
    /// Integer division truncates, so 1000 bytes left at 300 per second gives 3; null when speed is
    /// not positive or nothing remains.
    /// </summary>
    public long? RemainingSeconds => Speed <= 0 || TotalBytes <= DoneBytes
        ? null
        : (TotalBytes - DoneBytes) / Speed;

    /// <summary>
    /// Compares every field; SequenceEqual uses TransferBlock's record equality, so separate lists
    /// holding equal blocks match, and Nullable.Equals treats two null display fractions as equal.
    /// </summary>
    public bool Equals(TransferItem? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return Id == other.Id
            && FileName == other.FileName
            && AddedAt == other.AddedAt
            && TotalBytes == other.TotalBytes
            && DoneBytes == other.DoneBytes
            && Speed == other.Speed
            && Group == other.Group
            && StatusLabel == other.StatusLabel
            && IsPaused == other.IsPaused
            && IsRunning == other.IsRunning
            && ErrorMessage == other.ErrorMessage
            && RevealPath == other.RevealPath
            && CloudDirectoryId == other.CloudDirectoryId
            && Kind == other.Kind
            && Directory == other.Directory
            && IsFolder == other.IsFolder
            && FileCount == other.FileCount
            && IsPreparing == other.IsPreparing
            && Nullable.Equals(DisplayProgress, other.DisplayProgress)
            && IsHovered == other.IsHovered
            && Blocks.SequenceEqual(other.Blocks);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Id);
        hash.Add(FileName);
        hash.Add(AddedAt);
        hash.Add(TotalBytes);
        hash.Add(DoneBytes);
        hash.Add(Speed);
        hash.Add(Group);
        hash.Add(StatusLabel);
        hash.Add(IsPaused);
        hash.Add(IsRunning);
        hash.Add(ErrorMessage);
        hash.Add(RevealPath);
        hash.Add(CloudDirectoryId);
        hash.Add(Kind);
        hash.Add(Directory);
        hash.Add(IsFolder);
        hash.Add(FileCount);
        hash.Add(IsPreparing);
        hash.Add(DisplayProgress);
        hash.Add(IsHovered);
        // Hashing only the count stays consistent with Equals, since equal sequences have equal
        // lengths; items that differ only in block contents share a hash.
        hash.Add(Blocks.Count);
        return hash.ToHashCode();
    }
}
