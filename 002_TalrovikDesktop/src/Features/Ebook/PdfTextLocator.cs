/*
 * Converts between three ways of locating PDF text: the layout boxes of individual characters,
 * UTF-16 character ranges within the page text, and UTF-8 byte ranges into that same text.
 * CharacterRange(string…) maps a byte range produced by ByteRange back to characters when the
 * range starts and ends on text-element boundaries.
 */
using Avalonia;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>PDF 字符版面盒与选区、UTF-8 字节偏移之间的映射。</summary>
public static class PdfTextLocator
{
    /// <summary>选区覆盖的字符盒范围（起点与长度）。没有盒命中时返回 null。</summary>
    public static (int Start, int Length)? CharacterRange(IReadOnlyList<Rect> boxes, Rect selection)
    {
        if (boxes is null || boxes.Count == 0 || selection.Width <= 0 || selection.Height <= 0)
        {
            return null;
        }

        int? first = null;
        int? last = null;
        for (var i = 0; i < boxes.Count; i++)
        {
            var box = boxes[i];
            // Boxes that are empty in both dimensions are never hit, including the default Rect
            // stored for a character that has no box.
            if (box.Width <= 0 && box.Height <= 0)
            {
                continue;
            }

            // A character counts as selected when its box centre lies inside the selection, so a
            // selection covering only the edge of a glyph does not pick it up.
            var center = new Point(box.X + box.Width / 2, box.Y + box.Height / 2);
            if (!selection.Contains(center))
            {
                continue;
            }

            first ??= i;
            last = i;
        }

        if (!first.HasValue || !last.HasValue)
        {
            return null;
        }

        var start = first.Value;
        // The range runs from the first hit box to the last and includes any unhit boxes in
        // between; hits at 3 and 7 give (3, 5).
        return (start, last.Value - start + 1);
    }

    /// <summary>字符范围映射为 UTF-8 字节范围。</summary>
    public static (int Start, int End)? ByteRange(string text, int location, int length)
    {
        if (string.IsNullOrEmpty(text) || length <= 0 || location < 0 || location + length > text.Length)
        {
            return null;
        }

        // Offsets are the UTF-8 sizes of the prefix and of the span: for "aéb" with location 1 and
        // length 1, "a" is 1 byte and "é" is 2, giving (1, 3).
        var start = System.Text.Encoding.UTF8.GetByteCount(text.AsSpan(0, location));
        var end = start + System.Text.Encoding.UTF8.GetByteCount(text.AsSpan(location, length));
        return (start, end);
    }

    /// <summary>UTF-8 字节范围映射回字符范围。</summary>
    public static (int Start, int Length)? CharacterRange(string text, int byteStart, int byteEnd)
    {
        if (string.IsNullOrEmpty(text) || byteEnd <= byteStart)
        {
            return null;
        }

        var consumed = 0;
        var characters = 0;
        int? start = null;
        var textElement = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        while (textElement.MoveNext())
        {
            // The walk moves over whole text elements, so the start snaps forward to the first
            // boundary at or after byteStart; in "aéb", byteStart 2 falls inside "é" and start
            // becomes character 2.
            start ??= consumed >= byteStart ? characters : null;
            // The loop stops at the first boundary at or past byteEnd, so the end rounds up to
            // cover any element it cuts; bytes 1 to 3 of "aéb" give (1, 1).
            if (consumed >= byteEnd)
            {
                break;
            }

            var element = (string)textElement.Current;
            consumed += System.Text.Encoding.UTF8.GetByteCount(element);
            characters += element.Length;
        }

        start ??= consumed >= byteStart ? characters : null;
        if (start is null)
        {
            return null;
        }

        var length = Math.Min(characters, text.Length) - start.Value;
        // A start that lands at or past the end gives null; bytes 2 to 3 of "aéb" start at
        // character 2 with nothing after it.
        return length <= 0 ? null : (start.Value, length);
    }
}
