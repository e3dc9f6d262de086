/*
 * Shows a named icon inside a Viewbox that scales it uniformly. Rebuild uses the vector graphic
 * when an SVG asset exists under Assets/Icons, falls back to a cached PNG of the same name, and
 * otherwise clears the child. Handlers registered in the static constructor rerun Rebuild when the
 * path, tint or interpolation mode changes, and rerun ApplySize when the size or aspect mode
 * changes. A path change also resizes when PreserveAspect is on. Size always sets Height, and it
 * sets Width too unless PreserveAspect derives the width from the graphic's intrinsic ratio.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Talrovik.Desktop.UI
{
    /// <summary>
    /// Currentcolor SVG 图标容器。路径来自 Assets/Icons/*.svg。
    /// </summary>
    public class ColorIcon : Viewbox
    {
        /// <summary>
        /// Asset name relative to Assets/Icons, without an extension; null or whitespace leaves the
        /// icon empty.
        /// </summary>
        public static readonly StyledProperty<string?> AssetPathProperty =
            AvaloniaProperty.Register<ColorIcon, string?>(nameof(AssetPath));

        /// <summary>
        /// Side length, default 20; with PreserveAspect it sets only the height and the width is
        /// derived.
        /// </summary>
        public static readonly StyledProperty<double> SizeProperty =
            AvaloniaProperty.Register<ColorIcon, double>(nameof(Size), 20);

        /// <summary>
        /// Applied only to the PNG fallback Image; the vector branch doesn't read it.
        /// </summary>
        public static readonly StyledProperty<BitmapInterpolationMode>
            BitmapInterpolationModeProperty =
            AvaloniaProperty.Register<ColorIcon, BitmapInterpolationMode>(
                nameof(BitmapInterpolationMode));

        public static readonly StyledProperty<bool> PreserveAspectProperty =
            AvaloniaProperty.Register<ColorIcon, bool>(nameof(PreserveAspect));

        /// <summary>
        /// When set, replaces every fill and stroke brush of the vector shapes; null keeps each
        /// shape's own brushes, and the PNG fallback is never tinted.
        /// </summary>
        public static readonly StyledProperty<IBrush?> TintProperty =
            AvaloniaProperty.Register<ColorIcon, IBrush?>(nameof(Tint));

        public string? AssetPath
        {
            get => GetValue(AssetPathProperty);
            set => SetValue(AssetPathProperty, value);
        }

        public double Size
        {
            get => GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }

        public BitmapInterpolationMode BitmapInterpolationMode
        {
            get => GetValue(BitmapInterpolationModeProperty);
            set => SetValue(BitmapInterpolationModeProperty, value);
        }

        public IBrush? Tint
        {
            get => GetValue(TintProperty);
            set => SetValue(TintProperty, value);
        }

        public bool PreserveAspect
        {
            get => GetValue(PreserveAspectProperty);
            set => SetValue(PreserveAspectProperty, value);
        }

        static ColorIcon()
        {
            // Size is reapplied after a path change only in aspect mode, because only there does
            // the width depend on the new asset's proportions.
            AssetPathProperty.Changed.AddClassHandler<ColorIcon>((x, _) => { x.Rebuild(); if (x.PreserveAspect) x.ApplySize(x.Size); });
            TintProperty.Changed.AddClassHandler<ColorIcon>((x, _) => x.Rebuild());
            BitmapInterpolationModeProperty.Changed.AddClassHandler<ColorIcon>((x, _) => x.Rebuild());
            SizeProperty.Changed.AddClassHandler<ColorIcon>((x, e) => x.ApplySize((double)e.NewValue!));
            PreserveAspectProperty.Changed.AddClassHandler<ColorIcon>((x, _) => x.ApplySize(x.Size));
        }

        public ColorIcon()
        {
            // Uniform stretch scales the canvas or image to fit Width x Height without distortion,
            // leaving empty space when the proportions differ.
            Stretch = Stretch.Uniform;
            // Sets the default 20x20 box before any asset is assigned.
            ApplySize(Size);
            Rebuild();
        }

        private void ApplySize(double size)
        {
            if (PreserveAspect)
            {
                // This resolves before AssetPath is set too, and changing AssetPath reruns this,
                // so the width follows the current asset.
                ClientIconGraphic? graphic = ResolveGraphicForAspect();
                Height = size;
                // Example: Size 20 with a 32x16 graphic gives Height 20 and Width 20 * (32 / 16) =
                // 40; an unresolved graphic or a zero dimension falls back to a 20x20 square.
                Width = graphic is { IntrinsicWidth: > 0, IntrinsicHeight: > 0 }
                    ? size * (graphic.IntrinsicWidth / graphic.IntrinsicHeight)
                    : size;
            }
            else
            {
                Width = size;
                Height = size;
            }
        }

        private void Rebuild()
        {
            string? path = AssetPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                Child = null;
                return;
            }

            // The SVG existence check only chooses the branch; the shapes themselves come from
            // ClientIconGeometry, keyed by the same path.
            Uri uri = new($"avares://Talrovik/Assets/Icons/{path}.svg");
            if (AssetLoader.Exists(uri))
            {
                Child = BuildVector(path, Tint);
                return;
            }

            // Goes through the shared cache, so repeated icons reuse one decoded Bitmap per URI,
            // and a missing PNG yields null.
            Bitmap? bitmap = EmbeddedBitmapCache.Get(new Uri($"avares://Talrovik/Assets/Icons/{path}.png"));
            if (bitmap is not null)
            {
                var image = new Image { Source = bitmap, Stretch = Stretch.Uniform };
                // Set on each new Image because Rebuild discards the previous child, which is why
                // a mode change triggers Rebuild.
                RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode);
                Child = image;
                return;
            }

            // Neither SVG nor PNG exists, so nothing is drawn, but the box keeps its size.
            Child = null;
        }

        private static Canvas BuildVector(string path, IBrush? tint)
        {
            ClientIconGraphic graphic = ClientIconGeometry.GetColorGraphic(path);
            // Sizing the canvas to the intrinsic dimensions gives the Viewbox the coordinate space
            // the geometries use; zero dimensions fall back to 1 so the canvas never has zero
            // area.
            var canvas = new Canvas
            {
                Width = graphic.IntrinsicWidth > 0 ? graphic.IntrinsicWidth : 1,
                Height = graphic.IntrinsicHeight > 0 ? graphic.IntrinsicHeight : 1
            };

            foreach (ClientIconShape shape in graphic.Shapes)
            {
                var item = new Avalonia.Controls.Shapes.Path { Data = shape.Geometry };
                if (shape.Filled)
                {
                    // Tint takes priority over the shape's own fill; if both are null, the Path
                    // gets no fill.
                    IBrush? fill = tint ?? shape.FillBrush;
                    if (fill is not null)
                        item.Fill = fill;
                }

                if (shape.Stroked)
                {
                    IBrush? stroke = tint ?? shape.StrokeBrush;
                    if (stroke is not null)
                    {
                        item.Stroke = stroke;
                        // Thickness is set only when a stroke brush exists, so shapes without one
                        // keep the Path default.
                        item.StrokeThickness = shape.StrokeThickness;
                    }
                }

                canvas.Children.Add(item);
            }

            return canvas;
        }

        private ClientIconGraphic? ResolveGraphicForAspect()
        {
            if (string.IsNullOrEmpty(AssetPath)) return null;
            // Unlike Rebuild, this doesn't check whether the SVG asset exists; any graphic with
            // shapes and a positive height is taken as the source of the ratio.
            ClientIconGraphic graphic = ClientIconGeometry.GetColorGraphic(AssetPath);
            if (graphic.Shapes.Count > 0 && graphic.IntrinsicHeight > 0)
                return graphic;

            try
            {
                Bitmap? bitmap =
                    EmbeddedBitmapCache.Get(
                        new Uri($"avares://Talrovik/Assets/Icons/{AssetPath}.png"));
                // An empty shape list carrying the PNG's pixel size supplies just the ratio that
                // ApplySize needs.
                return bitmap is not null
                    ? new ClientIconGraphic([], bitmap.PixelSize.Width, bitmap.PixelSize.Height)
                    : null;
            }
            catch (Exception ex) when (ex is FileNotFoundException or ArgumentException)
            {
                // A missing or unreadable PNG leaves the aspect unknown, so ApplySize falls back
                // to a square.
                return null;
            }
        }

    }
}
