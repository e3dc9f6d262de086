/*
 * Persists string lists under settings keys as JSON arrays. Write serializes a list into one
 * string value, and Read reverses it. Read returns an empty array when the key is missing or
 * empty, or when the JSON is invalid.
 */
using System.Text.Json;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// 把最近列表序列化成一条 JSON 字符串写进 <see cref="SettingsStore"/> 的字符串键，
/// 设置文件也保持人眼可读。
/// </summary>
public sealed class SettingsListenRecentsStore(SettingsStore settings) : IListenRecentsStore
{
    private readonly SettingsStore _settings = settings ?? throw new ArgumentNullException(nameof(settings));

    public IReadOnlyList<string> Read(string key)
    {
        ArgumentNullException.ThrowIfNull(key);

        if (!_settings.TryGetString(key, out var json) || string.IsNullOrEmpty(json))
        {
            return Array.Empty<string>();
        }

        try
        {
            // A stored JSON null deserializes to null and is also returned as an empty array.
            return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
        }
        catch (JsonException)
        {
            // 设置文件被手改坏了也不该让听歌页起不来，当作没有记录处理。
            return Array.Empty<string>();
        }
    }

    public void Write(string key, IReadOnlyList<string> values)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(values);

        // This overwrites any earlier value for the key; an empty list is stored as [] and reads
        // back as empty.
        _settings.SetString(key, JsonSerializer.Serialize(values));
    }
}
