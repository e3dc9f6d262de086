/*
 * Maps positions in rendered plain text to byte offsets in the source file, and back. A
 * SourceOffsetMap holds SourceRun spans, each pairing a rendered UTF-16 range with a source byte
 * range, plus BlockMark starts. Lookups binary-search the runs and depend on both coordinates
 * being ordered across them. Verbatim runs convert exactly by counting the UTF-8 bytes of the
 * rendered text, while other runs snap to their start. Positions before, after or between runs
 * clamp to the nearest run boundary so results stay monotonic, and range conversions never yield
 * negative lengths.
 */
using System.Diagnostics.CodeAnalysis;

namespace Zalbelor.Net.Ebook.Reader;

/// <summary>单个源文本区间到渲染文本区间的映射。</summary>
/// <param name="RenderedStart">渲染后字符索引起点。</param>
/// <param name="RenderedLength">渲染后长度。</param>
/// <param name="SourceStart">源文本字节偏移起点。</param>
/// <param name="SourceLength">源文本字节长度。</param>
/// <param name="Verbatim">渲染文本能否按字节逐一回溯到源文本。</param>
public readonly record struct SourceRun(
    int RenderedStart,
    int RenderedLength,
    int SourceStart,
    int SourceLength,
    bool Verbatim)
{
    /// <summary>渲染后字符索引终点。</summary>
    public int RenderedEnd => RenderedStart + RenderedLength;

    /// <summary>源文本字节偏移终点。</summary>
    public int SourceEnd => SourceStart + SourceLength;
}

/// <summary>记录渲染文本中一个块的起点与源文本字节偏移。</summary>
public readonly record struct BlockMark(int RenderedStart, int SourceStart);

/// <summary>源文本中的字节偏移范围。</summary>
public readonly record struct SourceByteRange(int Start, int End)
{
    /// <summary>范围长度。</summary>
    public int Length => End - Start;
}

/// <summary>渲染后纯文本里的字符索引范围。</summary>
public readonly record struct RenderedTextRange(int Location, int Length)
{
    /// <summary>范围终点（由 <see cref="Location"/> 与 <see cref="Length"/> 派生的只读派生值，未持久化）。</summary>
    public int End => Location + Length;
}

/// <summary>
/// 渲染文本与源文本字节偏移的双向映射。
/// 映射全部指向 <see cref="Text"/>（渲染文本）与原始源文件字节。
/// </summary>
public sealed class SourceOffsetMap : IEquatable<SourceOffsetMap>
{
    /// <summary>空映射：不含任何渲染文本与起点。</summary>
    public static readonly SourceOffsetMap Empty = new(Array.Empty<SourceRun>(), Array.Empty<BlockMark>(), 0, string.Empty);

    /// <summary>
    /// The lists are kept by reference as given. The binary searches need runs sorted and
    /// non-overlapping in both rendered and source coordinates. renderedLength is stored apart from
    /// Text.Length and is what RenderedIndexForSource returns past the last run.
    /// </summary>
    public SourceOffsetMap(
        IReadOnlyList<SourceRun> runs,
        IReadOnlyList<BlockMark> blocks,
        int renderedLength,
        string text)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(blocks);
        ArgumentNullException.ThrowIfNull(text);
        Runs = runs;
        Blocks = blocks;
        RenderedLength = renderedLength;
        Text = text;
    }

    public IReadOnlyList<SourceRun> Runs { get; }

    public IReadOnlyList<BlockMark> Blocks { get; }

    public int RenderedLength { get; }

    public string Text { get; }

    /// <summary>源文本起点字节偏移（无起点时为 0）。</summary>
    public int SourceStart => Runs.Count == 0 ? 0 : Runs[0].SourceStart;

    /// <summary>源文本终点字节偏移（无终点时 0）。</summary>
    public int SourceEnd => Runs.Count == 0 ? 0 : Runs[^1].SourceEnd;

    /// <summary>
    /// Converts a rendered UTF-16 index into a source byte offset. Example: take a verbatim run
    /// with RenderedStart 10 and SourceStart 100, whose text is "aé…". Index 12 counts the UTF-8
    /// bytes of "a" and "é", 1 + 2 = 3, giving 103.
    /// </summary>
    public int SourceOffsetForRendered(int index)
    {
        if (Runs.Count == 0)
        {
            return 0;
        }
        // 渲染索引在映射范围之前：回到第一个运行起点。
        if (index <= Runs[0].RenderedStart)
        {
            return Runs[0].SourceStart;
        }
        // 渲染索引不早于映射范围终点：回到最后一个运行终点。
        if (index >= Runs[^1].RenderedEnd)
        {
            return Runs[^1].SourceEnd;
        }
        var runIndex = RunIndexContainingRendered(index);
        if (runIndex < 0)
        {
            // 渲染索引落在运行之间的空隙，
            // 保持单调：返回不晚于它的最近运行源终点。
            for (var i = Runs.Count - 1; i >= 0; i--)
            {
                if (Runs[i].RenderedEnd <= index)
                {
                    return Runs[i].SourceEnd;
                }
            }
            return Runs[0].SourceStart;
        }
        var run = Runs[runIndex];
        if (index == run.RenderedStart)
        {
            return run.SourceStart;
        }
        if (!run.Verbatim)
        {
            // 非逐字运行：以运行的源起点为
            // 安全近似，保证恒为有效边界且不越界。
            return index >= run.RenderedEnd ? run.SourceEnd : run.SourceStart;
        }
        // 逐字运行：渲染文本中 [RenderedStart, index) 的 UTF-8 字节数
        // 等于源文本中对应的字节数。
        var consumedBytes = Utf8Count(run.RenderedStart, index - run.RenderedStart);
        // Min caps the result at the run's SourceEnd when the rendered prefix holds more UTF-8
        // bytes than the source span.
        return run.SourceStart + Math.Min(consumedBytes, run.SourceLength);
    }

    public SourceByteRange SourceRangeForRendered(RenderedTextRange range)
    {
        var start = SourceOffsetForRendered(range.Location);
        var end = SourceOffsetForRendered(range.Location + range.Length);
        // The end is clamped to the start, so a negative length gives an empty range rather than
        // an inverted one.
        return new SourceByteRange(start, Math.Max(start, end));
    }

    /// <summary>
    /// Inverse of SourceOffsetForRendered. An offset at or past the last run's SourceEnd returns
    /// RenderedLength rather than that run's RenderedEnd, so any rendered text after the last run
    /// is included.
    /// </summary>
    public int RenderedIndexForSource(int offset)
    {
        if (Runs.Count == 0)
        {
            return 0;
        }
        if (offset <= Runs[0].SourceStart)
        {
            return Runs[0].RenderedStart;
        }
        if (offset >= Runs[^1].SourceEnd)
        {
            return RenderedLength;
        }
        var runIndex = RunIndexContainingSource(offset);
        if (runIndex < 0)
        {
            // 源偏移落在两个运行之间：
            // 止于下一个运行的起点，保持单调。
            foreach (var run in Runs)
            {
                if (run.SourceStart > offset)
                {
                    return run.RenderedStart;
                }
            }
            return RenderedLength;
        }
        var found = Runs[runIndex];
        if (offset == found.SourceStart)
        {
            return found.RenderedStart;
        }
        if (!found.Verbatim)
        {
            // 非逐字运行：以运行渲染起点为安全近似。
            return found.RenderedStart;
        }
        // 逐字运行：按文本元素累加 UTF-8 字节数，
        // 换算出源文本中 [SourceStart, offset) 对应的 UTF-16 单元数。
        return found.RenderedStart + Utf16CountInRun(found, offset - found.SourceStart);
    }

    public RenderedTextRange RenderedRangeForSource(SourceByteRange range)
    {
        var location = RenderedIndexForSource(range.Start);
        var end = RenderedIndexForSource(range.End);
        // Max(0, …) keeps the length non-negative when the end maps before the start.
        return new RenderedTextRange(location, Math.Max(0, end - location));
    }

    /// <summary>
    /// Returns the source offset of the last block whose rendered start is at or before index. An
    /// index before every block still gets the first block's offset, because best starts at 0.
    /// </summary>
    public int BlockStartForRendered(int index)
    {
        if (Blocks.Count == 0)
        {
            return Runs.Count == 0 ? 0 : Runs[0].SourceStart;
        }
        // 二分查找不晚于 index 的最近块起点（单调非递减索引）。
        int low = 0, high = Blocks.Count - 1, best = 0;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            if (Blocks[mid].RenderedStart <= index)
            {
                best = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }
        return Blocks[best].SourceStart;
    }

    /// <summary>二分查找包含给定渲染索引的运行；无运行包含该索引时返回 -1。</summary>
    private int RunIndexContainingRendered(int index)
    {
        // Each step discards half the range: an index before the run goes left, and one at or past
        // its end goes right. A hit needs RenderedStart <= index < RenderedEnd, so a zero-length
        // run never matches.
        int low = 0, high = Runs.Count - 1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            var run = Runs[mid];
            if (index < run.RenderedStart)
            {
                high = mid - 1;
            }
            else if (index >= run.RenderedEnd)
            {
                low = mid + 1;
            }
            else
            {
                return mid;
            }
        }
        return -1;
    }

    /// <summary>二分查找包含给定源字节偏移的运行；无运行包含该偏移时返回 -1。</summary>
    private int RunIndexContainingSource(int offset)
    {
        // Same search on the source axis, with the hit condition SourceStart <= offset <
        // SourceEnd.
        int low = 0, high = Runs.Count - 1;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            var run = Runs[mid];
            if (offset < run.SourceStart)
            {
                high = mid - 1;
            }
            else if (offset >= run.SourceEnd)
            {
                low = mid + 1;
            }
            else
            {
                return mid;
            }
        }
        return -1;
    }

    /// <summary>渲染文本中 [location, location+length) 的 UTF-8 字节数；异常输入返回 0。</summary>
    private int Utf8Count(int location, int length)
    {
        if (length <= 0)
        {
            return 0;
        }
        // Out-of-range spans return 0 instead of throwing, so a verbatim run that extends past
        // Text resolves to its SourceStart.
        if (location < 0 || location + length > Text.Length)
        {
            return 0;
        }
        return System.Text.Encoding.UTF8.GetByteCount(Text.AsSpan(location, length));
    }

    /// <summary>运行内部渲染文本里，与给定源字节数严格对齐的 UTF-16 单元数（文本元素边界）。</summary>
    private int Utf16CountInRun(SourceRun run, int bytes)
    {
        if (bytes <= 0)
        {
            return 0;
        }
        var start = run.RenderedStart;
        // Clips the run to the part of the text that exists, so a run that extends past Text
        // cannot slice out of bounds.
        var avail = Math.Min(run.RenderedLength, Math.Max(0, Text.Length - start));
        if (avail <= 0)
        {
            return 0;
        }
        var span = Text.AsSpan(start, avail);
        var consumed = 0;
        var utf16 = 0;
        for (var i = 0; i < span.Length;)
        {
            // Steps by whole text elements, so a surrogate pair or a base character with combining
            // marks is taken or skipped as one unit.
            var len = System.Globalization.StringInfo.GetNextTextElementLength(span[i..]);
            var itemBytes = System.Text.Encoding.UTF8.GetByteCount(span.Slice(i, len));
            // Stops before an element that would overshoot the byte count, so an offset inside a
            // multi-byte element rounds down to that element's start.
            if (consumed + itemBytes > bytes)
            {
                break;
            }
            consumed += itemBytes;
            utf16 += len;
            i += len;
            if (consumed == bytes)
            {
                break;
            }
        }
        return Math.Min(utf16, run.RenderedLength);
    }

    /// <inheritdoc cref="IEquatable{T}"/>
    public bool Equals(SourceOffsetMap? other)
    {
        // Compares the text ordinally and the runs and blocks element by element; record-struct
        // equality covers every field of each run and block.
        return other is not null
            && RenderedLength == other.RenderedLength
            && string.Equals(Text, other.Text, StringComparison.Ordinal)
            && Runs.SequenceEqual(other.Runs)
            && Blocks.SequenceEqual(other.Blocks);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as SourceOffsetMap);
    }

    public override int GetHashCode()
    {
        // Hashes only the list counts, not their contents. This stays consistent with Equals,
        // because equal maps always have equal counts.
        return HashCode.Combine(RenderedLength, Text, Runs.Count, Blocks.Count);
    }
}
