using System.Collections;
using System.Collections.Generic;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 可重放的播放源：固定的一组条目，播放器每次从头读取都得到同一份列表（光盘映像从 0 号重新打开）。
/// </summary>
public sealed class ReplayablePlaybackSource<T>(params T[] items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];

    public int Count => items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
