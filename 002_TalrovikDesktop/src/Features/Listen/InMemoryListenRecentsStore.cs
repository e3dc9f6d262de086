/*
 * Keeps each key's recents list in a dictionary for this instance's lifetime, without files.
 */
using System;
using System.Collections.Generic;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// 按键内存持久化,不触及文件系统。
/// </summary>
public sealed class InMemoryListenRecentsStore : IListenRecentsStore
{
    private readonly Dictionary<string, IReadOnlyList<string>> _map = new();

    public IReadOnlyList<string> Read(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // An unknown key yields an empty list, never null.
        return _map.TryGetValue(key, out var v) ? v : Array.Empty<string>();
    }

    public void Write(string key, IReadOnlyList<string> values)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(values);
        // Stores a copy, so later edits to the caller's list don't change reads; rewriting a key
        // replaces its list.
        _map[key] = [.. values];
    }
}
