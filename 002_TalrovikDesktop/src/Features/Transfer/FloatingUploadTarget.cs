/*
 * Remembers, per user, which folder the floating upload ball uploads into, storing it as JSON
 * under a settings key built from the user ID. The root folder is the value with ID "0" and no
 * path names, and it is persisted as an empty string. Load returns Root for a missing user, an
 * empty or malformed entry, or an entry naming root. ResolveAsync loads the stored target and asks
 * the file service for the folder's current path names. If the folder is gone, it saves Root and
 * reports a fallback; if the names have changed, it saves the refreshed path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// "Remember upload target" setting for the floating upload ball.
/// </summary>
public static class FloatingUploadTarget
{
    public static readonly Value Root = new("0", Array.Empty<string>());

    /// <summary>
    /// For example, user 42 maps to "floatingUploadBall.target_42"; the invariant culture keeps the
    /// digits the same in every locale.
    /// </summary>
    public static string KeyFor(long userId) => "floatingUploadBall.target_" + userId.ToString(CultureInfo.InvariantCulture);
    public static bool IsTargetKey(string key) => key.StartsWith("floatingUploadBall.target_", StringComparison.Ordinal);

    public static Value Load(SettingsStore settings, long? userId)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (userId is not { } uid) return Root;
        var raw = settings.GetString(KeyFor(uid), "");
        if (raw.Length == 0) return Root;
        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(raw);
            // An entry with an empty ID or the root ID counts as Root, and a missing PathNames
            // array becomes empty.
            return stored is { Id.Length: > 0 } && stored.Id != Root.Id
                ? new Value(stored.Id, stored.PathNames ?? Array.Empty<string>())
                : Root;
        }
        catch (JsonException) { return Root; }
    }

    public static void Save(SettingsStore settings, long? userId, Value value)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(value);
        if (userId is not { } uid) return;
        // Root is written as an empty string, which Load reads back as Root.
        settings.SetString(KeyFor(uid), value.Id == Root.Id
            ? ""
            : JsonSerializer.Serialize(new Stored(value.Id, value.PathNames.ToArray())));
    }

    public static Value FromPicker(string id, IReadOnlyList<PathNode> path)
    {
        if (id == Root.Id) return Root;
        // Root nodes are dropped so PathNames holds only the names below root; a path [root, A, B]
        // gives [A, B].
        return new Value(id, path.Where(node => node.Id != Root.Id).Select(node => node.Name).ToArray());
    }

    /// <summary>
    /// For [A, B] the result is the localized root label, then " / A / B".
    /// </summary>
    public static string DisplayPath(Value value) => string.Join(" / ", value.PathNames.Prepend(L.T("全部文件")));

    /// <summary>
    /// Re-validates the stored target against the service. A failed lookup keeps the stored value;
    /// a folder that no longer exists resets the stored value to Root.
    /// </summary>
    public static async Task<(Value Value, bool Fallback)> ResolveAsync(
        SettingsStore settings, long? userId, FileService fileService, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fileService);
        var stored = Load(settings, userId);
        if (stored.Id == Root.Id) return (stored, false);
        IReadOnlyList<string>? validatedPath;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the Save calls below run
            // there.
            validatedPath = await fileService.FolderPathNamesAsync(stored.Id, ct).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (stored, false);
        }

        // A null path means the folder no longer exists.
        if (validatedPath is null)
        {
            Save(settings, userId, Root);
            return (Root, true);
        }

        var resolved = new Value(stored.Id, validatedPath);
        // Names are compared element by element, so the setting is rewritten only when the
        // folder's path has changed.
        if (!resolved.Equals(stored))
        {
            Save(settings, userId, resolved);
        }

        return (resolved, false);
    }

    /// <summary>The root folder ID is always 0.</summary>
    public sealed record Value(string Id, IReadOnlyList<string> PathNames)
    {
        /// <summary>
        /// Replaces record equality, which would compare the list references, with an
        /// element-by-element comparison of the names; the hash uses Id alone, so it stays
        /// consistent for equal values.
        /// </summary>
        public bool Equals(Value? other) =>
            other is not null && Id == other.Id && PathNames.SequenceEqual(other.PathNames);

        public override int GetHashCode() => Id.GetHashCode(StringComparison.Ordinal);
    }

    /// <summary>
    /// The JSON property names "id" and "pathNames" fix the persisted format read by Load.
    /// </summary>
    private sealed record Stored([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("pathNames")] string[] PathNames);
}
