/*
 * Holds two helpers. RecentsPreference stores string or int lists as JSON text under a settings
 * key; it reads an empty list when the service is missing, the value is absent or empty, or
 * anything fails, and it ignores write errors. ScrollOffsetKeeper carries the vertical scroll
 * position across ScrollViewers that are rebuilt. Each Attach takes the previous viewer's offset,
 * posts a restore at Loaded priority for the new viewer, and hooks the new viewer so later
 * scrolling updates the kept offset. Reset forgets both the offset and the viewer.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Talrovik.Desktop.Localization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 把「最近使用」之类的字符串 / 整数列表以 JSON 存进 <c>AppServices.Instance.Settings</c>。
/// 服务未初始化或出错时读空、写静默忽略，调用方不用关心注入。
/// </summary>
public static class RecentsPreference
{
    public static IReadOnlyList<string> ReadStrings(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        try
        {
            var store = AppServices.Instance?.Settings;
            if (store is null || !store.TryGetString(key, out var raw) || raw is not { Length: > 0 })
            {
                return Array.Empty<string>();
            }
            // A stored JSON null deserializes to null and is returned as an empty list as well.
            return JsonSerializer.Deserialize<string[]>(raw) ?? Array.Empty<string>();
        }
        catch (Exception)
        {
            return Array.Empty<string>();
        }
    }

    public static void WriteStrings(string key, IReadOnlyList<string> values)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(values);
        try
        {
            // When AppServices.Instance is null, nothing is written and no error is raised.
            AppServices.Instance?.Settings.SetString(key, JsonSerializer.Serialize(values));
        }
        catch (Exception)
        {
            // 写失败时静默忽略
        }
    }

    /// <summary>读一个 int 列表，非数字项丢弃。</summary>
    public static IReadOnlyList<int> ReadInts(string key)
    {
        var raw = ReadStrings(key);
        var values = new List<int>(raw.Count);
        foreach (var item in raw)
        {
            // Items that are not integers are skipped, so ["3","x","-2"] reads as [3,-2].
            if (int.TryParse(item, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                values.Add(value);
            }
        }
        return values;
    }

    public static void WriteInts(string key, IReadOnlyList<int> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        WriteStrings(key, values.Select(v => v.ToString(CultureInfo.InvariantCulture)).ToList());
    }
}

/// <summary>
/// 切页 / 排序 / 改筛选重建列表时保住上次的纵向滚动位置。
/// 用法：每次重建后把新的 ScrollViewer 交给 <c>Attach</c>；
/// 它会记下旧滚动条的偏移，并在布局完成后把新滚动条滚回该位置（不超过可滚范围）。
/// </summary>
public sealed class ScrollOffsetKeeper
{
    /// <summary>最近记录的滚动偏移。</summary>
    internal Vector Offset => _offset;
    private Vector _offset;
    /// <summary>
    /// Held weakly so the keeper does not keep a discarded viewer alive; if it has already been
    /// collected, the last recorded offset is used instead.
    /// </summary>
    private WeakReference<ScrollViewer>? _previous;
    /// <summary>
    /// True between posting a restore and running it. During that time new offsets are not
    /// recorded.
    /// </summary>
    private bool _restorePending;

    /// <summary>缓存这个滚动条，并恢复上次保住的偏移。</summary>
    public ScrollViewer Attach(ScrollViewer scroller)
    {
        ArgumentNullException.ThrowIfNull(scroller);

        // While an earlier restore is still pending, the previous viewer has not been scrolled
        // yet, so its offset is not taken and does not replace the value waiting to be restored.
        if (!_restorePending && _previous is { } prev && prev.TryGetTarget(out var old))
        {
            _offset = old.Offset;
        }
        _previous = new(scroller);

        var restore = _offset;
        // Only a positive vertical offset schedules a restore; horizontal position is never
        // restored.
        if (restore.Y > 0)
        {
            _restorePending = true;
            Dispatcher.UIThread.Post(() =>
            {
                _restorePending = false;
                // Clamps to the scrollable range. For example, with extent 1000 and viewport 400
                // the maximum is 600, so a saved 800 restores to 600.
                var max = Math.Max(0, scroller.Extent.Height - scroller.Viewport.Height);
                scroller.Offset = scroller.Offset.WithY(Math.Min(restore.Y, max));
            }, DispatcherPriority.Loaded);
        }

        // Both the property change and ScrollChanged feed Record, so any later scroll on this
        // viewer updates the kept offset.
        scroller.PropertyChanged += (_, args) =>
        {
            if (args.Property == ScrollViewer.OffsetProperty
                && args.NewValue is Vector offset)
                Record(offset);
        };
        scroller.ScrollChanged += (_, _) => Record(scroller.Offset);
        return scroller;
    }

    private void Record(Vector offset)
    {
        // Ignores offsets reported while a restore is pending, such as the initial 0 of a freshly
        // built viewer, so they do not overwrite the value about to be restored.
        if (_restorePending) return;
        _offset = offset;
    }

    /// <summary>清空记录的偏移与滚动条引用。</summary>
    public void Reset()
    {
        _offset = default;
        _previous = null;
        _restorePending = false;
    }
}
