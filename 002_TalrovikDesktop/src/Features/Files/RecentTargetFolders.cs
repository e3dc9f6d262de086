/*
 * Keeps a most-recent-first list of at most ten folders for each scope and user, stored as JSON
 * through an `IRecentTargetStorage`. `Record` and `Remove` each reload the stored list, change it
 * and write the whole list back, so every change is a full read-modify-write. Each scope uses its
 * own key prefix, so the move/copy and transfer lists are stored separately.
 */
using System.Text.Json;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 目标文件夹选择器最近使用的文件夹，及对应的持久化。
/// </summary>
public sealed class RecentTargetFolders
{
    /// <summary>
    /// 最多保留的条目数。
    /// </summary>
    private const int MaxCount = 10;

    private readonly IRecentTargetStorage _storage;

    public RecentTargetFolders(IRecentTargetStorage storage)
    {
        ArgumentNullException.ThrowIfNull(storage);

        _storage = storage;
    }

    private static string RawValue(Scope scope)
    {
        // Any unlisted Scope value falls back to the move/copy prefix and shares that list.
        return scope switch
        {
            Scope.MoveCopy => "FolderPicker.recentTargets",
            Scope.Transfer => "ShareReceive.recentTargets",
            _ => "FolderPicker.recentTargets",
        };
    }

    /// <summary>
    /// 没有有效用户 ID 时使用匿名键，否则按用户区分。
    /// </summary>
    private static string StorageKey(Scope scope, long? userId)
    {
        var rawUserId = userId ?? 0;
        // Transfer with user 7 gives "ShareReceive.recentTargets.v2.user.7"; null or non-positive
        // IDs use the anonymous key.
        return rawUserId <= 0
            ? $"{RawValue(scope)}.v2.anonymous"
            : $"{RawValue(scope)}.v2.user.{rawUserId}";
    }

    /// <summary>
    /// 已存储的清单，若无则为空。
    /// </summary>
    public IReadOnlyList<Entry> Load(Scope scope = Scope.MoveCopy, long? userId = null)
    {
        var raw = _storage.Load(StorageKey(scope, userId));
        if (string.IsNullOrEmpty(raw))
        {
            return Array.Empty<Entry>();
        }

        try
        {
            // Stored JSON text of "null" gives an empty list instead of null.
            return JsonSerializer.Deserialize<List<Entry>>(raw) ?? new List<Entry>();
        }
        catch (JsonException)
        {
            return Array.Empty<Entry>();
        }
    }

    /// <summary>
    /// 根目录（Id "0"）和没有名称的文件夹不会被录入。
    /// </summary>
    public void Record(
        string id,
        string name,
        Scope scope = Scope.MoveCopy,
        long? userId = null)
    {
        if (id == "0" || string.IsNullOrEmpty(name))
        {
            return;
        }

        // Dropping any entry with the same Id before inserting moves that folder to the front
        // instead of duplicating it, and the new name replaces the old one.
        var list = Load(scope, userId).Where(entry => entry.Id != id).ToList();
        list.Insert(0, new Entry(id, name));

        // Recording an eleventh distinct folder drops the oldest entry, which is the last in the
        // list.
        if (list.Count > MaxCount)
        {
            list = list.Take(MaxCount).ToList();
        }

        Save(list, scope, userId);
    }

    public void Remove(
        string id,
        Scope scope = Scope.MoveCopy,
        long? userId = null)
    {
        // An Id that is not in the list leaves it unchanged, but the list is still written back.
        Save(Load(scope, userId).Where(entry => entry.Id != id).ToList(), scope, userId);
    }

    public enum Scope
    {
        MoveCopy,

        Transfer,
    }

    private void Save(
        IReadOnlyList<Entry> list,
        Scope scope,
        long? userId)
    {
        // Default serializer options keep the property names as Id and Name when written.
        _storage.Save(StorageKey(scope, userId), JsonSerializer.Serialize(list));
    }

    public sealed record Entry(string Id, string Name)
    {
    }
}
