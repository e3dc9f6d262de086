/*
 * An Avalonia control that draws a file-type icon by name inside a Viewbox sized Size by Size.
 * Changing IconName rebuilds the child. Changing Size only resizes the box, and Uniform stretch
 * scales the drawing to fit it. Rebuild prefers vector shapes from ClientIconGeometry, then an
 * embedded PNG, and tries the same two sources again for the default icon.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Talrovik.Desktop.UI;

public class FileTypeIconView : Viewbox
{
    public static readonly StyledProperty<string> IconNameProperty =
        AvaloniaProperty.Register<FileTypeIconView, string>(nameof(IconName), FileTypeIcon.DefaultIconName);

    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<FileTypeIconView, double>(nameof(Size), 30);

    static FileTypeIconView()
    {
        // These class handlers are registered once and fire for every instance, so a change on any
        // view calls that view's Rebuild or ApplySize.
        IconNameProperty.Changed.AddClassHandler<FileTypeIconView>((x, _) => x.Rebuild());
        SizeProperty.Changed.AddClassHandler<FileTypeIconView>((x, e) => x.ApplySize((double)e.NewValue!));
    }

    /// <summary>
    /// Change handlers do not run for default values, so the constructor applies the default size
    /// and builds the first child itself.
    /// </summary>
    public FileTypeIconView()
    {
        Stretch = Stretch.Uniform;
        ApplySize(Size);
        Rebuild();
    }

    public string IconName
    {
        get => GetValue(IconNameProperty);
        set => SetValue(IconNameProperty, value);
    }

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    private void ApplySize(double size)
    {
        Width = size;
        Height = size;
    }

    private void Rebuild()
    {
        var name = string.IsNullOrWhiteSpace(IconName) ? FileTypeIcon.DefaultIconName : IconName;
        var glyph = ClientIconGeometry.GetFileTypeGraphic(name);
        // The fallback order is: vector for the name, PNG for the name, vector for the default,
        // PNG for the default. If all four are missing, glyph stays empty and an empty canvas is
        // shown.
        if (glyph.Shapes.Count == 0)
        {
            var bitmapFallback = TryBuildRaster(name);
            if (bitmapFallback is not null)
            {
                Child = bitmapFallback;
                return;
            }

            if (name != FileTypeIcon.DefaultIconName)
            {
                glyph = ClientIconGeometry.GetFileTypeGraphic(FileTypeIcon.DefaultIconName);
                if (glyph.Shapes.Count == 0)
                {
                    var bitmapDefault = TryBuildRaster(FileTypeIcon.DefaultIconName);
                    if (bitmapDefault is not null)
                    {
                        Child = bitmapDefault;
                        return;
                    }
                }
            }
        }

        // A glyph without an intrinsic size gets a canvas of Size, so the Viewbox draws it at
        // scale 1.
        var canvas = new Canvas
        {
            Width = glyph.IntrinsicWidth > 0 ? glyph.IntrinsicWidth : Size,
            Height = glyph.IntrinsicHeight > 0 ? glyph.IntrinsicHeight : Size,
        };
        foreach (var source in glyph.Shapes)
        {
            var path = new Avalonia.Controls.Shapes.Path { Data = source.Geometry };
            // A fill or stroke is set only when the shape asks for it and supplies a brush.
            if (source.Filled && source.FillBrush is { } fill)
            {
                path.Fill = fill;
            }
            if (source.Stroked && source.StrokeBrush is { } stroke)
            {
                path.Stroke = stroke;
                path.StrokeThickness = source.StrokeThickness;
            }
            canvas.Children.Add(path);
        }
        Child = canvas;
    }

    /// <summary>矢量几何缺失时的回退:从内嵌 PNG 资源加载文件类型图标。</summary>
    private Image? TryBuildRaster(string name)
    {
        var bitmap = EmbeddedBitmapCache.Get(new Uri($"avares://Talrovik/Assets/Icons/FileTypes/{name}.png"));
        if (bitmap is null)
        {
            return null;
        }

        // The image keeps the Size that was current during Rebuild; a later Size change only
        // rescales the outer Viewbox.
        return new Image
        {
            Source = bitmap,
            Width = Size,
            Height = Size,
            Stretch = Stretch.Uniform,
        };
    }
}
