/*
 * Fills a TextBlock with a display name in which each case-insensitive occurrence of the trimmed
 * keyword becomes a bold run in the given brush. With no prefix controls and nothing to highlight,
 * it uses plain Text. Otherwise it rebuilds Inlines: prefix controls first, then alternating plain
 * and highlighted runs.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 文件名按关键词着色：命中片段加粗并使用高亮画刷，可在名字前缀入图标等可视控件.
/// </summary>
internal static class NameHighlight
{
    /// <summary>
    /// 把命中关键词的名字片段绘制为着色区段；关键词为空或无匹配时退化为普通文本。
    /// </summary>
    public static void Apply(TextBlock target, string name, string keyword, IBrush highlightBrush) =>
        Apply(target, name, keyword, highlightBrush, prefix: null);

    /// <inheritdoc cref="Apply(TextBlock, string, string, IBrush)"/>
    /// <param name="prefix">
    /// 以 <c>InlineUIContainer</c> 缀在名字片段之前的可视控件；
    /// <see langword="null"/> 或空时，无匹配则退回纯文本
    /// </param>
    public static void Apply(TextBlock target, string name, string keyword, IBrush highlightBrush,
        IReadOnlyList<Control>? prefix)
    {
        ArgumentNullException.ThrowIfNull(target);

        name = Formatters.DisplayName(name ?? string.Empty);
        var key = (keyword ?? string.Empty).Trim();

        // With a prefix, the inline path is taken even when nothing matches, because the controls
        // can only be shown as inlines.
        if (prefix is null || prefix.Count == 0)
        {
            // 无前缀且无可着色内容时直接走 Text
            if (key.Length == 0 || name.Length == 0 || name.IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0)
            {
                target.Inlines?.Clear();
                target.Text = name;
                return;
            }
        }

        var inlines = target.Inlines ?? (target.Inlines = new InlineCollection());
        inlines.Clear();

        // 可视前缀最先缀入，名字片段一律排在其后
        if (prefix is not null)
        {
            foreach (var icon in prefix)
            {
                inlines.Add(new InlineUIContainer(icon) { BaselineAlignment = BaselineAlignment.Center });
            }
        }

        var cursor = 0;

        while (key.Length > 0 && cursor < name.Length)
        {
            var hit = name.IndexOf(key, cursor, StringComparison.OrdinalIgnoreCase);
            if (hit < 0)
            {
                break;
            }

            if (hit > cursor)
            {
                inlines.Add(new Run(name[cursor..hit]));
            }

            // The highlighted text is cut from the name, not from the keyword, so the name keeps
            // its own casing.
            inlines.Add(new Run(name.Substring(hit, key.Length))
            {
                Foreground = highlightBrush,
                FontWeight = FontWeight.Bold,
            });
            // Matches do not overlap: for "Report_report.txt" and key REPORT, the runs are Report
            // (bold), _, report (bold), .txt.
            cursor = hit + key.Length;
        }

        if (cursor < name.Length)
        {
            inlines.Add(new Run(name[cursor..]));
        }

        target.Text = null;
    }
}
