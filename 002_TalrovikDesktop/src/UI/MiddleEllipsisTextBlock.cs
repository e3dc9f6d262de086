/*
 * Shows one line of text that is cut in the middle when it is too wide, so both the start and the
 * end stay visible. The source string lives in FullText. During arrange, the available width minus
 * padding goes to Apply, which calls Elide and writes the result into Text. Elide binary-searches
 * the number of characters to keep, Compose builds each candidate, and Measure lays it out with
 * the control's current font settings. The last text and width are cached, and a change to
 * FullText or to any font property clears the cache and requests a new measure.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 单行中间省略文本：装不下时折叠成「头部…尾部」，保留结尾（如文件扩展名），比如：
/// 22.5.3.2-flutter3.38.3-Android-harmony8ui09-截图_Screenshot_2026...1305.png。
/// 能塞下时与普通 <see cref="TextBlock"/> 完全一致。
/// <br/>
/// 文本应当挂在 <see cref="FullText"/> 上，<see cref="TextBlock.Text"/> 只存放 <see cref="Elide"/> 的结果。
/// </summary>
public class MiddleEllipsisTextBlock : TextBlock
{
    /// <summary>省略号，单个字符。</summary>
    private const string Ellipsis = "…";

    /// <summary>原始全文，绑定写在这一属性上，<see cref="TextBlock.Text"/> 只放省略后的结果。</summary>
    public static readonly StyledProperty<string> FullTextProperty =
        AvaloniaProperty.Register<MiddleEllipsisTextBlock, string>(nameof(FullText));

    public string FullText
    {
        get => GetValue(FullTextProperty);
        set => SetValue(FullTextProperty, value);
    }

    // 缓存上一次折叠的输入（全文、可用宽），未变时跳过折叠运算。

    private string? _lastFull;
    /// <summary>
    /// NaN marks the cache as empty: the half-pixel comparison with NaN always fails, so the next
    /// Apply recomputes.
    /// </summary>
    private double _lastWidth = double.NaN;

    /// <summary>
    /// With trimming off, the base control shows exactly what Elide produced and does not cut it a
    /// second time.
    /// </summary>
    public MiddleEllipsisTextBlock() =>
        // 固有属性默认值への防御性書き込みのみ
        TextTrimming = TextTrimming.None;

    /// <summary>
    /// Font changes alter measured widths even when the text and width stay the same, so they must
    /// clear the cache too.
    /// </summary>
    static MiddleEllipsisTextBlock()
    {
        FullTextProperty.Changed.AddClassHandler<MiddleEllipsisTextBlock>(
            (x, _) => x.Invalidate());
        FontSizeProperty.Changed.AddClassHandler<MiddleEllipsisTextBlock>(
            (x, _) => x.Invalidate());
        FontFamilyProperty.Changed.AddClassHandler<MiddleEllipsisTextBlock>(
            (x, _) => x.Invalidate());
        FontWeightProperty.Changed.AddClassHandler<MiddleEllipsisTextBlock>(
            (x, _) => x.Invalidate());
        FontStyleProperty.Changed.AddClassHandler<MiddleEllipsisTextBlock>(
            (x, _) => x.Invalidate());
        FontStretchProperty.Changed.AddClassHandler<MiddleEllipsisTextBlock>(
            (x, _) => x.Invalidate());
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // The base result measures the current Text, which may already be elided from an earlier
        // arrange and so can be narrower than the full string.
        var desired = base.MeasureOverride(availableSize);

        // 以完整文本总宽作下限，上限为最大可用宽
        var full = FullText ?? string.Empty;
        var natural = Measure(full) + Padding.Left + Padding.Right;
        // The width is at least the full text's natural width but never more than the available
        // width. For example, text 300 wide in 200 of space asks for 200, and arrange then elides
        // it; with infinite space the natural width is returned.
        return new Size(Math.Min(Math.Max(desired.Width, natural), availableSize.Width), desired.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Apply(finalSize.Width);
        return base.ArrangeOverride(finalSize);
    }

    /// <summary>
    /// 排版相关属性变更时调用，作废缓存并让布局过程重新进行.
    /// </summary>
    private void Invalidate()
    {
        _lastFull = null;
        _lastWidth = double.NaN;
        InvalidateMeasure();
    }

    /// <summary>
    /// 折叠运算并将结果写入 <see cref="TextBlock.Text"/>，全文与宽度未变时直接复用.
    /// </summary>
    /// <param name="maxWidth">可用宽度，不限宽或非正值时退回整段文本</param>
    private void Apply(double maxWidth)
    {
        var full = FullText ?? string.Empty;
        // Unbounded or non-positive widths show the whole text and leave the cache untouched.
        if (double.IsInfinity(maxWidth) || double.IsNaN(maxWidth) || maxWidth <= 0)
        {
            SetCurrentValue(TextProperty, full);
            return;
        }

        var budget = Math.Max(0, maxWidth - Padding.Left - Padding.Right);
        // Differences under half a pixel count as the same width, so small layout jitter does not
        // rerun the search.
        if (_lastFull == full && Math.Abs(_lastWidth - budget) < 0.5)
        {
            return;
        }

        _lastFull = full;
        _lastWidth = budget;
        SetCurrentValue(TextProperty, Elide(full, budget));
    }

    /// <summary>
    /// 在给定宽度内给出最长的「头部…尾部」，装得下则原样返回。
    /// 用二分查找能塞下的最多保留字符数.
    /// </summary>
    private string Elide(string full, double maxWidth)
    {
        if (full.Length == 0 || Measure(full) <= maxWidth)
        {
            return full;
        }
        // 连「…」都塞不下时只输出「…」
        if (Measure(Ellipsis) > maxWidth)
        {
            return Ellipsis;
        }

        // 找能塞下的最长字符数 keep：头部取 ceil(keep/2)
        int lo = 0, hi = full.Length - 1, best = 0;
        while (lo <= hi)
        {
            // Keep ranges from 0 to Length - 1 because the full length has already failed. Best
            // starts at 0, which Compose turns into the bare ellipsis just shown to fit. The
            // search assumes that keeping more characters never gives a narrower result.
            int mid = (lo + hi) / 2;
            if (Measure(Compose(full, mid)) <= maxWidth)
            {
                best = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }
        return Compose(full, best);
    }

    /// <summary>
    /// 头部取 ceil(<paramref name="keep"/>/2)、尾部取 floor(<paramref name="keep"/>/2) 个字符拼成「头部…尾部」字符串
    /// </summary>
    private static string Compose(string full, int keep)
    {
        // 不保留任何字符时只显示「…」
        if (keep <= 0)
        {
            return Ellipsis;
        }

        // With keep 5, the head gets 3 characters and the tail 2, so "abcdefgh.png" becomes
        // "abc…ng".
        var head = AdjustHead(full, (keep + 1) / 2);
        var tail = AdjustTail(full, keep / 2);
        return head + tail >= full.Length
            ? full // 头尾已覆盖全文时
            : string.Concat(full.AsSpan(0, head), Ellipsis, full.AsSpan(full.Length - tail));
    }

    /// <summary>
    /// 头部截断点若落在代理对中间则少留一个字符，避免拆开代理对。
    /// </summary>
    private static int AdjustHead(string s, int len)
    {
        len = Math.Clamp(len, 0, s.Length);
        // For "a😀b" with len 2, the second char is a high surrogate, so only "a" is kept.
        return len > 0 && char.IsHighSurrogate(s[len - 1]) ? len - 1 : len;
    }

    /// <summary>尾部镜像：起点落在代理对后半时少留一个字符</summary>
    private static int AdjustTail(string s, int len)
    {
        len = Math.Clamp(len, 0, s.Length);
        // s[^len] is the first tail character; if it is the low half of a pair, starting one later
        // keeps the whole pair out of the tail.
        return len > 0 && char.IsLowSurrogate(s[^len]) ? len - 1 : len;
    }

    /// <summary>
    /// 以当前字体属性度量文本宽度.
    /// </summary>
    private double Measure(string text) =>
        new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                FontSize, null)
            .Width;
}
