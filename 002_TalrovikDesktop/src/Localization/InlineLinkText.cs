using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;

namespace Talrovik.Desktop.Localization;

/// <summary>One piece of a sentence: plain text, or a link when <paramref name="OnClick"/> is set.
/// <paramref name="BrushKey"/> overrides the link colour resource.</summary>
public sealed record InlineLinkSegment(string Text, Action? OnClick, string? BrushKey);

/// <summary>Fills a text block with plain runs and clickable link pieces.</summary>
public static class InlineLinkText
{
    public static void Apply(TextBlock target, IEnumerable<InlineLinkSegment> segments, string linkBrushKey)
    {
        var inlines = new InlineCollection();
        foreach (var segment in segments)
        {
            if (segment.OnClick is null)
            {
                inlines.Add(new Run(segment.Text));
                continue;
            }

            var link = new TextBlock
            {
                Text = segment.Text,
                FontSize = target.FontSize,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            link.Bind(TextBlock.ForegroundProperty, link.GetResourceObservable(segment.BrushKey ?? linkBrushKey));
            var action = segment.OnClick;
            link.PointerReleased += (_, e) =>
            {
                e.Handled = true;
                action();
            };
            inlines.Add(new InlineUIContainer(link) { BaselineAlignment = BaselineAlignment.TextBottom });
        }

        target.Inlines = inlines;
    }
}
