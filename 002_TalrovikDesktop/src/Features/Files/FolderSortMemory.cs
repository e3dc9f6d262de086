/*
 * Remembers a sort choice for each folder, per user, as one newline-separated string in the
 * settings store. Each row is the folder id, a pipe, and an encoded preference. Every read and
 * write parses the whole string, edits it in memory and writes it all back. The row order doubles
 * as a recency list, so the least recently saved folders are dropped once the count passes the
 * cap.
 */
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

/// Per-folder remembered sort.
public readonly record struct FolderSortPreference(FileSort Sort, bool FolderFirst);

public sealed class FolderSortMemory
{
    public const int MaxEntries = 300;
    private readonly SettingsStore _settings;

    public FolderSortMemory(SettingsStore settings)
    {
        // A null store fails at construction rather than on the first read or write.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    private static string Key(long userId) => $"folderSortMemory_{userId}";

    public FolderSortPreference? Preference(long userId, string directoryId)
    {
        ArgumentNullException.ThrowIfNull(directoryId);
        // The order list is discarded here because reads do not change recency.
        var (entries, _) = Load(userId);
        return entries.TryGetValue(directoryId, out var raw) ? Decode(raw) : null;
    }

    public void Save(long userId, string directoryId, FileSort sort, bool folderFirst)
    {
        ArgumentNullException.ThrowIfNull(directoryId);
        ArgumentNullException.ThrowIfNull(sort);
        // An empty id is ignored silently, while a null id throws above.
        if (directoryId.Length == 0) return;
        var (entries, order) = Load(userId);
        entries[directoryId] = Encode(sort, folderFirst);
        // Moving the id to the end marks it as the most recent, so re-saving an existing folder
        // refreshes its place.
        order.RemoveAll(id => string.Equals(id, directoryId, StringComparison.Ordinal));
        order.Add(directoryId);
        // With 300 entries stored, saving a new id makes 301, so the loop drops order[0], the
        // folder saved longest ago.
        while (entries.Count > MaxEntries && order.Count > 0)
        {
            var oldest = order[0];
            order.RemoveAt(0);
            entries.Remove(oldest);
        }
        _settings.SetString(Key(userId), Serialize(entries, order));
    }

    public void Clear(long userId)
    {
        // An empty string is what Load reads as having no entries.
        _settings.SetString(Key(userId), string.Empty);
    }

    private (Dictionary<string, string>, List<string>) Load(long userId)
    {
        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        var order = new List<string>();
        var raw = _settings.GetString(Key(userId), string.Empty);
        if (raw.Length == 0) return (entries, order);
        foreach (var row in raw.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first pipe separates the key, so the encoded value keeps its own pipes; a
            // row starting with a pipe or having none is skipped.
            var split = row.IndexOf('|', StringComparison.Ordinal);
            if (split <= 0) continue;
            var key = row[..split];
            entries[key] = row[(split + 1)..];
            // If the same id appears twice, the later row wins and takes the later position.
            order.Remove(key);
            order.Add(key);
        }
        return (entries, order);
    }

    private static string Serialize(Dictionary<string, string> entries, List<string> order) =>
        string.Join('\n', order.Where(entries.ContainsKey).Select(id => $"{id}|{entries[id]}"));

    private static string Encode(FileSort sort, bool folderFirst) =>
        $"{sort.SortField.ToApiValue()}|{(sort.Ascending ? 1 : 0)}|{(folderFirst ? 1 : 0)}";

    private static FolderSortPreference? Decode(string raw)
    {
        var parts = raw.Split('|');
        // Rows with the wrong shape or an unknown field decode to null, so Preference treats them
        // as not saved.
        if (parts.Length != 3) return null;
        if (FileSortFieldExtensions.FromApiValue(parts[0]) is not { } field) return null;
        return new FolderSortPreference(new FileSort(field, parts[1] == "1"), parts[2] == "1");
    }
}
