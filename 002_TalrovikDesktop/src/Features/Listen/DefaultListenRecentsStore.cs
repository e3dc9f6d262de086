/*
 * Implements IListenRecentsStore by null-checking arguments and passing reads and writes of a
 * key's string list to RecentsPreference.
 */
using System;
using System.Collections.Generic;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// 组装层注入的最近记录落盘实现:薄包装既有 RecentsPreference。
/// Features 不直触文件系统,由本类在边界上转交 UI.RecentsPreference 完成读写。
/// </summary>
public sealed class DefaultListenRecentsStore : IListenRecentsStore
{
    public IReadOnlyList<string> Read(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        return RecentsPreference.ReadStrings(key);
    }

    public void Write(string key, IReadOnlyList<string> values)
    {
        ArgumentNullException.ThrowIfNull(key);
        // Both arguments are checked before the write, so a null key or list never reaches
        // RecentsPreference.
        ArgumentNullException.ThrowIfNull(values);
        RecentsPreference.WriteStrings(key, values);
    }
}
