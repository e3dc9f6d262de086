/*
 * Draws one text decoration by adding shapes to a Canvas at the rect's position, using the
 * decoration's colour and opacity. Background fills the rect and Wavy draws a wave, while every
 * other style, Note included, draws an underline that is dashed only for Note. All shapes ignore
 * hit testing, and nothing here removes them from the canvas.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Controls.Shapes;

namespace Talrovik.Desktop.Features.Ebook;

internal static class EbookDecorationPainter
{
    public static void Paint(Canvas canvas, Rect rect, EbookTextDecoration decoration)
    {
        ArgumentNullException.ThrowIfNull(canvas);

        // Opacity is carried by the brush, so each shape style fades the same way.
        SolidColorBrush brush = new(decoration.Color, decoration.Opacity);
        switch (decoration.Style)
        {
            case EbookDecorationStyle.Background:
                AddRect(canvas, rect, brush);
                return;
            case EbookDecorationStyle.Wavy:
                AddWavy(canvas, rect, brush);
                return;
            default:
                AddUnderline(canvas, rect, brush, decoration.Style == EbookDecorationStyle.Note);
                return;
        }
    }

    public static void AddRect(Canvas canvas, Rect rect, IBrush brush)
    {
        ArgumentNullException.ThrowIfNull(canvas);

        // Turning off hit testing lets pointer input pass through to the text beneath the swatch.
        Rectangle swatch = new()
        {
            Width = rect.Width,
            Height = rect.Height,
            Fill = brush,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(swatch, rect.X);
        Canvas.SetTop(swatch, rect.Y);
        canvas.Children.Add(swatch);
    }

    private static void AddUnderline(Canvas canvas, Rect rect, IBrush brush, bool dashed)
    {
        if (dashed)
        {
            // Avalonia dash lengths scale with StrokeThickness, so the pattern is 3 thicknesses on
            // and 2 off.
            Line line = new()
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(rect.Width, 0),
                Stroke = brush,
                StrokeThickness = 1.6,
                StrokeDashArray = new AvaloniaList<double> { 3, 2 },
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(line, rect.X);
            // Underlines sit 2 units above the rect's bottom edge so they stay inside the line
            // box.
            Canvas.SetTop(line, rect.Bottom - 2);
            canvas.Children.Add(line);
            return;
        }

        Rectangle bar = new()
        {
            Width = rect.Width,
            Height = 1.6,
            Fill = brush,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(bar, rect.X);
        Canvas.SetTop(bar, rect.Bottom - 2);
        canvas.Children.Add(bar);
    }

    private static void AddWavy(Canvas canvas, Rect rect, IBrush brush)
    {
        const double amplitude = 1.6d;
        const double step = 5d;
        // The number of 5-unit arcs is truncated; a width of 23 gives 4 arcs ending at 20, and any
        // width under 5 gives one arc clamped to the width.
        int cycles = Math.Max(1, (int)(rect.Width / step));
        StreamGeometry geometry = new();
        using (StreamGeometryContext context = geometry.Open())
        {
            // The figure starts on the midline at y = amplitude and is left unfilled.
            context.BeginFigure(new Point(0, amplitude), false);
            for (int cycle = 0; cycle < cycles; cycle += 1)
            {
                double start = step * cycle;
                double end = Math.Min(rect.Width, start + step);
                // Control points alternate between 0 and twice the amplitude, so successive arcs
                // bow up and then down around the midline.
                double control = cycle % 2 == 0 ? 0 : amplitude * 2;
                context.QuadraticBezierTo(new Point(start + ((end - start) / 2), control), new Point(end, amplitude), true);
            }
            context.EndFigure(false);
        }

        Avalonia.Controls.Shapes.Path path = new()
        {
            Data = geometry,
            Stroke = brush,
            StrokeThickness = 1.6,
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(path, rect.X);
        // The path is raised by the amplitude so its midline lands at bottom − 2, the same height
        // as the plain underline.
        Canvas.SetTop(path, rect.Bottom - 2 - amplitude);
        canvas.Children.Add(path);
    }

}
