/*
 * Converts char indexes in one string to UTF-8 byte offsets, remembering the last position and its
 * byte count so that increasing queries only count the new characters.
 */
using System.Text;

namespace Zalbelor.Net.Ebook;

/// <summary>
/// 单调前缀游标：等价于每次调用 Encoding.UTF8.GetByteCount(text[..charIndex])。
/// 索引递增调用时只计数新增部分，避免每次从头计数的 O(n²) 开销；索引回退时从头重算。
/// </summary>
internal sealed class Utf8PrefixCursor
{
    private readonly string _text;

    /// <summary>
    /// Invariant: _byteCursor is the UTF-8 byte count of _text[.._charCursor].
    /// </summary>
    private int _charCursor;

    private int _byteCursor;

    public Utf8PrefixCursor(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        _text = text;
    }

    public int ByteOffsetAt(int charIndex)
    {
        // Out-of-range indexes are clamped, so -1 gives 0 and anything past the end gives the full
        // byte length.
        int clamped = Math.Clamp(charIndex, 0, _text.Length);
        if (clamped < _charCursor)
        {
            _charCursor = 0;
            _byteCursor = 0;
        }
        if (clamped > _charCursor)
        {
            // Example: in "a中b", ByteOffsetAt(2) gives 4, and a following ByteOffsetAt(3) adds one
            // byte for 5.
            _byteCursor
                += Encoding.UTF8.GetByteCount(_text.AsSpan(_charCursor, clamped - _charCursor));
            _charCursor = clamped;
        }
        return _byteCursor;
    }
}
