/*
 * Adds text to an inline collection as one or two runs. If the text begins with characters the
 * default font has no glyphs for, that leading stretch gets its own run with a matched fallback
 * font. UncoveredLeadLength checks runes against the default glyph typeface and returns a UTF-16
 * length, so the slice never splits a surrogate pair.
 */
using System;
using System.Text;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 用 <see cref="InlineCollection"/> 添加 <see cref="Run"/> 文本；开头若有默认字体无法显示的字符，
/// 则把这一段拆成单独的 <c>Run</c> 并为其指定系统回退字体.
/// </summary>
public static class MixedWeightInlines
{
    /// <summary>
    /// 向 <paramref name="inlines"/> 添加 <paramref name="text"/>；必要时拆成两个 <see cref="Run"/>，
    /// 并为开头一段单独设置 <see cref="TextElement.FontFamily"/>。
    /// <paramref name="create"/> 返回已赋好格式属性的 <see cref="Run"/>.
    /// </summary>
    public static void Add(InlineCollection inlines, string text, Func<string, Run> create)
    {
        ArgumentNullException.ThrowIfNull(inlines);
        ArgumentNullException.ThrowIfNull(create);
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var fonts = FontManager.Current;
        // Assuming the default font lacks the emoji, "😀 😀 abc" gives 5: both emoji and the space
        // between them, but not the space before "a".
        int head = UncoveredLeadLength(text, fonts, out int first);
        if (head == 0)
        {
            // 开头字符默认字体都能显示，整段交给 create
            inlines.Add(create(text));
            return;
        }

        // 默认字体无法显示的开头一段，按其首个字符向系统匹配回退字体
        var run = create(text[..head]);
        // Matching uses the style, weight and stretch that create already set on the run; if
        // nothing matches, the run keeps whatever family create gave it.
        if (fonts.TryMatchCharacter(first, run.FontStyle, run.FontWeight, run.FontStretch, FontFamily.Default, System.Globalization.CultureInfo.CurrentCulture, out var match))
        {
            run.FontFamily = match.FontFamily;
        }

        inlines.Add(run);
        // 其余部分沿用继承的字体
        if (head < text.Length)
        {
            inlines.Add(create(text[head..]));
        }
    }

    /// <summary>
    /// 取 <paramref name="text"/> 开头默认字体无字形的部分的长度（中间的空白算入，结尾的空白不算），
    /// 并给出其中首个无字形的字符.
    /// </summary>
    private static int UncoveredLeadLength(string text, FontManager fonts, out int firstUncovered)
    {
        firstUncovered = 0;
        if (!fonts.TryGetGlyphTypeface(new Typeface(FontFamily.Default), out var glyphTypeface))
        {
            // Without a glyph typeface for the default font, nothing is split.
            return 0;
        }

        int uncovered = 0;
        int skipped = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            // 空白不判定字形，仅在其后仍有无字形字符时计入
            if (System.Text.Rune.IsWhiteSpace(rune))
            {
                // Whitespace is held back until an uncovered character follows, so leading and
                // inner whitespace join the split run but trailing whitespace does not.
                skipped += rune.Utf16SequenceLength;
                continue;
            }
            if (glyphTypeface.CharacterToGlyphMap.TryGetGlyph(rune.Value, out _))
            {
                break;
            }
            // 记录首个无字形的字符
            if (firstUncovered == 0)
            {
                firstUncovered = rune.Value;
            }
            uncovered += skipped + rune.Utf16SequenceLength;
            skipped = 0;
        }
        return uncovered;
    }
}
