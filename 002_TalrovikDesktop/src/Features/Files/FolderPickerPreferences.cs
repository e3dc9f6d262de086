/*
 * Stores each user's folder picker view preferences (sort, time column, view mode, filter) as
 * camel-case JSON through an `IRecentTargetStorage`. `Load` returns null when nothing is stored or
 * the stored text is malformed JSON. `Save` overwrites the whole record. `TimeColumnKey` and
 * `ParseTimeColumn` convert between the time-column enum and its stored string.
 */
using System.Text.Json;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 文件夹选择器的视图偏好（排序、时间列、视图模式、过滤器），按用户持久化。
/// </summary>
public sealed class FolderPickerPreferences
{
    /// <summary>
    /// Web defaults make property matching case-insensitive on read, and camel case writes
    /// SortField as "sortField".
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    private readonly IRecentTargetStorage _storage;

    public FolderPickerPreferences(IRecentTargetStorage storage)
    {
        ArgumentNullException.ThrowIfNull(storage);

        _storage = storage;
    }

    public static string TimeColumnKey(FilesViewModel.FileTimeColumn column)
    {
        // Any value other than the three named columns is written as "modified", so it loads back
        // as Modified.
        return column switch
        {
            FilesViewModel.FileTimeColumn.Modified => "modified",
            FilesViewModel.FileTimeColumn.Created => "created",
            FilesViewModel.FileTimeColumn.Opened => "opened",
            _ => "modified",
        };
    }

    /// <summary>
    /// 不识别的时间列返回 null。
    /// </summary>
    public static FilesViewModel.FileTimeColumn? ParseTimeColumn(string? raw)
    {
        // Matching is exact and case-sensitive, so "Modified", an empty string or null all give
        // null.
        switch (raw)
        {
            case "modified":
                return FilesViewModel.FileTimeColumn.Modified;
            case "created":
                return FilesViewModel.FileTimeColumn.Created;
            case "opened":
                return FilesViewModel.FileTimeColumn.Opened;
            default:
                return null;
        }
    }

    /// <summary>
    /// 没有有效用户 ID 时使用匿名键，否则按用户区分。
    /// </summary>
    internal static string StorageKey(long? userId)
    {
        // Null, zero and negative IDs all share the anonymous key; user 42 gives
        // "FolderPicker.viewPrefs.v1.user.42".
        var rawUserId = userId ?? 0;
        return rawUserId <= 0
            ? "FolderPicker.viewPrefs.v1.anonymous"
            : $"FolderPicker.viewPrefs.v1.user.{rawUserId}";
    }

    public Value? Load(long? userId)
    {
        var raw = _storage.Load(StorageKey(userId));
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<Value>(raw, SerializerOptions);
        }
        catch (JsonException)
        {
            // Malformed JSON counts as having no saved preferences rather than raising an error.
            return null;
        }
    }

    public void Save(Value value, long? userId)
    {
        ArgumentNullException.ThrowIfNull(value);

        _storage.Save(StorageKey(userId), JsonSerializer.Serialize(value, SerializerOptions));
    }

    public sealed record Value(
        string SortField,
        bool Ascending,
        string? TimeColumn,
        string? ViewMode,
        string? Filter);
}
