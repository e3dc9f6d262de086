/*
 * Keeps each user's local subtitle choices as one JSON list under a per-user settings key, stored
 * newest-saved first, one record per video pick code with its candidate file paths and selected
 * path. Every public operation reads the whole list, builds a changed LocalSubtitleVideo and hands
 * it to Save. Save removes the old record, puts the new one at the front unless it has no entries,
 * trims the list to MaxVideos and writes it back. Paths are matched ignoring case, pick codes
 * exactly, and unreadable JSON counts as no stored data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Video;

namespace Talrovik.Desktop.Features.Player;

public sealed record LocalSubtitleEntry(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("type")] string Type)
{
    /// <summary>
    /// JsonIgnore keeps this computed track out of the stored JSON; a path "C:\a.srt" gives the sid
    /// "local:C:\a.srt".
    /// </summary>
    [JsonIgnore]
    public SubtitleTrack Track => new SubtitleTrack(
        Sid: "local:" + Path,
        Language: "",
        Title: Name,
        Url: null,
        Type: Type,
        Source: SubtitleSource.External);
}

public sealed record LocalSubtitleVideo(
    [property: JsonPropertyName("entries")] IReadOnlyList<LocalSubtitleEntry> Entries,
    [property: JsonPropertyName("selectedPath")] string? SelectedPath)
{
    /// <summary>
    /// Shared instance returned when a video has no stored record.
    /// </summary>
    public static LocalSubtitleVideo Empty { get; } = new(Array.Empty<LocalSubtitleEntry>(), null);

    public LocalSubtitleVideo PruneMissing(Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(exists);
        var entries = Entries.Where(entry => exists(entry.Path)).ToArray();
        // The selection survives only if some remaining entry has the same path, ignoring case.
        var selected = SelectedPath is { } path && entries.Any(entry => LocalSubtitleStore.SamePath(entry.Path, path))
            ? path : null;
        // Returning the same instance when nothing was dropped lets ValidVideo detect "no change"
        // with ReferenceEquals.
        return entries.Length == Entries.Count && selected == SelectedPath
            ? this
            : new(entries, selected);
    }
}

/// <summary>Persists local subtitle candidates per video (≤300 videos, MRU), not bytes.</summary>
public sealed class LocalSubtitleStore(SettingsStore settings)
{
    /// <summary>
    /// Save keeps only this many records, so the least recently saved videos are dropped first.
    /// </summary>
    public const int MaxVideos = 300;
    private readonly SettingsStore _settings = settings ?? throw new ArgumentNullException(nameof(settings));

    private static string Key(long userId) => $"localSubtitleStore_{userId}";

    /// <summary>
    /// Paths compare ordinally ignoring case; pick codes elsewhere compare with exact ordinal
    /// equality.
    /// </summary>
    internal static bool SamePath(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public LocalSubtitleVideo Video(long userId, string videoPickCode)
    {
        ArgumentNullException.ThrowIfNull(videoPickCode);
        // Reading does not reorder records; only Save moves a video to the front.
        return Load(userId).TryGetValue(videoPickCode, out var video) ? video : LocalSubtitleVideo.Empty;
    }

    /// <summary>Drops candidates whose files no longer exist and persists the pruned result.</summary>
    public LocalSubtitleVideo ValidVideo(long userId, string videoPickCode, Func<string, bool> exists)
    {
        var loaded = Video(userId, videoPickCode);
        var pruned = loaded.PruneMissing(exists);
        // Writes only when pruning removed something, which also moves this video to the front of
        // the list.
        if (!ReferenceEquals(pruned, loaded))
            Save(userId, videoPickCode, pruned);
        return pruned;
    }

    /// <summary>The chosen subtitle becomes the video's first (most-recently-selected) candidate.</summary>
    public void Add(long userId, string videoPickCode, LocalSubtitleEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // An empty pick code or path is ignored without writing anything.
        if (videoPickCode.Length == 0 || entry.Path.Length == 0) return;
        // Dropping any entry with the same path before prepending removes duplicates: entries [A,
        // B] plus a new b with B's path become [b, A], and b's path becomes the selection.
        var entries = Video(userId, videoPickCode).Entries
            .Where(e => !SamePath(e.Path, entry.Path))
            .Prepend(entry)
            .ToArray();
        Save(userId, videoPickCode, new LocalSubtitleVideo(entries, entry.Path));
    }

    public void Remove(long userId, string videoPickCode, string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var current = Video(userId, videoPickCode);
        // A path that is not stored causes no write, so the video keeps its place in the list.
        if (!current.Entries.Any(e => SamePath(e.Path, path))) return;
        var entries = current.Entries.Where(e => !SamePath(e.Path, path)).ToArray();
        // The selection is cleared only when it was the removed path.
        string? selected = current.SelectedPath is { } sel && SamePath(sel, path) ? null : current.SelectedPath;
        Save(userId, videoPickCode, new LocalSubtitleVideo(entries, selected));
    }

    public void Select(long userId, string videoPickCode, string? path)
    {
        var current = Video(userId, videoPickCode);
        // With no entries there is nothing to select, so no empty record is written.
        if (current.Entries.Count == 0) return;
        string? selected = null;
        if (path is not null)
        {
            // The stored entry's own casing of the path is kept rather than the argument's; an
            // unknown path leaves everything unchanged.
            selected = current.Entries.FirstOrDefault(e => SamePath(e.Path, path))?.Path;
            if (selected is null) return;
        }

        // A null path clears the selection; a write happens only when the selection actually
        // changes.
        if (selected == current.SelectedPath) return;
        Save(userId, videoPickCode, current with { SelectedPath = selected });
    }

    /// <summary>
    /// An empty string is the same value Save writes for an empty list, and LoadOrdered reads it as
    /// no records.
    /// </summary>
    public void Clear(long userId) => _settings.SetString(Key(userId), string.Empty);

    private void Save(long userId, string videoPickCode, LocalSubtitleVideo video)
    {
        var list = LoadOrdered(userId);
        list.RemoveAll(v => string.Equals(v.PickCode, videoPickCode, StringComparison.Ordinal));
        // A video with no entries is left out, so removing its last candidate deletes the whole
        // record.
        if (video.Entries.Count > 0)
            list.Insert(0, new StoredVideo(videoPickCode, video.Entries.ToArray(), video.SelectedPath));
        if (list.Count > MaxVideos) list.RemoveRange(MaxVideos, list.Count - MaxVideos);
        // An empty list is written as an empty string instead of "[]".
        _settings.SetString(Key(userId), list.Count == 0 ? string.Empty : JsonSerializer.Serialize(list));
    }

    private Dictionary<string, LocalSubtitleVideo> Load(long userId)
    {
        var map = new Dictionary<string, LocalSubtitleVideo>(StringComparer.Ordinal);
        foreach (var d in LoadOrdered(userId))
            map.TryAdd(d.PickCode, new LocalSubtitleVideo(d.Entries, d.SelectedPath));
        return map;
    }

    private List<StoredVideo> LoadOrdered(long userId)
    {
        var raw = _settings.GetString(Key(userId), string.Empty);
        if (raw.Length == 0) return new List<StoredVideo>();
        try
        {
            // Drops null records, empty pick codes and null entry arrays, then entries with an
            // empty path or null name or type, and finally videos left with no entries.
            return (JsonSerializer.Deserialize<List<StoredVideo>>(raw) ?? new List<StoredVideo>())
                .Where(v => v is not null && !string.IsNullOrEmpty(v.PickCode) && v.Entries is not null)
                .Select(v => v with
                {
                    Entries = v.Entries.Where(e => e is not null
                        && !string.IsNullOrEmpty(e.Path) && e.Name is not null && e.Type is not null).ToArray()
                })
                .Where(v => v.Entries.Length > 0)
                .ToList();
        }
        catch (JsonException)
        {
            // Malformed JSON reads as an empty list; the next Save overwrites it.
            return new List<StoredVideo>();
        }
    }

    /// <summary>
    /// Stored shape of one video: its pick code, its entries as an array and its selected path.
    /// </summary>
    private sealed record StoredVideo(
        [property: JsonPropertyName("pickCode")] string PickCode,
        [property: JsonPropertyName("entries")] LocalSubtitleEntry[] Entries,
        [property: JsonPropertyName("selectedPath")] string? SelectedPath);
}
