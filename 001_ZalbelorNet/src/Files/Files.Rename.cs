/*
 * Models batch-rename entries, previews, rename history and saved rule templates, and adds the
 * selection logic that decides which old names to restore. Toggling lets at most one history entry
 * per file be selected through its own action, and RestoreNames turns that selection into a map
 * from file id to the old name. The result and template records compare and hash their lists by
 * contents. Raw rule rows are turned into templates through Normalize.
 */
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Files;

public sealed record BatchRenameEntry(FileItem Item, string NewName, bool Ignored = false);
public sealed record BatchRenamePreviewName(string FileId, string NewName);
public sealed record RenameHistoryEntry(
    string FileId,
    string NewName,
    string OldName,
    bool IsFolder,
    string Ext,
    DateTime? Time)
{
    /// <summary>
    /// Each constructed entry gets a fresh Guid, and the selection sets use it to tell apart
    /// history entries that share a FileId.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
}

public sealed record RenameHistoryPage(int Total, IReadOnlyList<RenameHistoryEntry> Items);

public static class RenameHistorySelection
{
    /// Toggle one history entry; selecting it deselects the other entries of the same file.
    public static IReadOnlySet<Guid> Toggling(
        RenameHistoryEntry entry,
        IReadOnlySet<Guid> selectedIds,
        IReadOnlyList<RenameHistoryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(selectedIds);
        ArgumentNullException.ThrowIfNull(entries);
        // The input is copied, so the caller's set is never changed.
        var selected = new HashSet<Guid>(selectedIds);
        if (selected.Contains(entry.Id))
        {
            selected.Remove(entry.Id);
            return selected;
        }
        // With entries A1 and A2 for file A and {A1} selected, toggling A2 drops A1 and adds A2,
        // giving {A2}.
        var sameFile = entries.Where(e => e.FileId == entry.FileId).Select(e => e.Id);
        selected.ExceptWith(sameFile);
        selected.Add(entry.Id);
        return selected;
    }

    public static IReadOnlyDictionary<string, string> RestoreNames(
        IReadOnlySet<Guid> selectedIds,
        IReadOnlyList<RenameHistoryEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(selectedIds);
        ArgumentNullException.ThrowIfNull(entries);
        var names = new Dictionary<string, string>();
        foreach (var entry in entries)
        {
            // Entries with a null or empty OldName are skipped. If two selected entries share a
            // file, the later one in the list wins.
            if (selectedIds.Contains(entry.Id) && !String.IsNullOrEmpty(entry.OldName))
            {
                names[entry.FileId] = entry.OldName;
            }
        }
        return names;
    }
}

/// Result of a batch-rename reset: errno plus current display names.
public sealed record BatchRenameResetResult(
    IReadOnlyList<BatchRenamePreviewName> Names,
    int Errno)
{
    /// <summary>
    /// Names is compared element by element; the default record equality would compare only the
    /// list reference.
    /// </summary>
    public bool Equals(BatchRenameResetResult? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return Errno == other.Errno && Names.SequenceEqual(other.Names);
    }

    public override int GetHashCode()
    {
        // Each name is mixed in order, so equal lists hash equally and the hash stays consistent
        // with Equals.
        var hash = new HashCode();
        hash.Add(Errno);
        foreach (var name in Names)
        {
            hash.Add(name);
        }
        return hash.ToHashCode();
    }
}

/// A common batch-rename rule template with its parsed rules.
public sealed record BatchRenameCommonRule(int Id, string Name, IReadOnlyList<RenameRule> Rules)
{
    public bool Equals(BatchRenameCommonRule? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        // Rules is compared by contents, like Names in the reset result.
        return Id == other.Id && Name == other.Name && Rules.SequenceEqual(other.Rules);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Id);
        hash.Add(Name);
        foreach (var rule in Rules)
        {
            hash.Add(rule);
        }
        return hash.ToHashCode();
    }

    /// Raw rule row: the id comes back as `rid` or `id` (`rid` wins), with the
    /// rule name and the rules as a JSON string.
    [JsonConverter(typeof(BatchRenameCommonRuleRawConverter))]
    internal sealed record Raw(
        FlexibleInt? Id,
        FlexibleInt? Rid,
        string RuleName,
        string RulesString)
    {
        internal BatchRenameCommonRule? Normalize()
        {
            // Rid is preferred: Rid 7 and Id 3 give 7, and a null Rid with Id 3 gives 3.
            int? id = Rid?.Value ?? Id?.Value;
            // Returning null for a row with no id or no name lets the caller drop that row.
            if (id is null || String.IsNullOrEmpty(RuleName)) return null;
            // A null rules string is parsed as an empty JSON array.
            return new BatchRenameCommonRule(id.Value, RuleName, RenameRule.ParseRulesJSON(RulesString ?? "[]"));
        }
    }
}
