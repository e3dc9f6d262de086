/*
 * Renders a file-type vector graphic to a 128-pixel PNG in a cache folder and returns its path for
 * use as a toast image, or null if that fails. EnsureRenderedAsync checks the name, looks in the
 * in-memory cache, reuses an existing file, and otherwise runs RenderCore on the Avalonia UI
 * thread. Each result, including null for a failure, is stored per icon name for the rest of the
 * process.
 */
using System.Collections.Concurrent;
using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Zalbelor.Net.Support;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Platform.Notifications.Windows;

public static class ToastFileIconAsset
{
    public const int PixelSize = 128;
    /// <summary>
    /// A null value records a failed attempt, so TryGetValue returns it and that icon name is not
    /// tried again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);

    public static Task<string> EnsureRenderedAsync(string iconName)
        => EnsureRenderedAsync(iconName, AppPaths.ToastIconDir);

    internal static async Task<string> EnsureRenderedAsync(string iconName, string targetDir)
    {
        if (string.IsNullOrWhiteSpace(iconName) || !IsSafeName(iconName))
            return null;

        if (Cache.TryGetValue(iconName, out string cached)) return cached;

        try
        {
            string target = Path.Combine(targetDir, iconName + ".png");
            // A PNG already on disk is reused as it is, without checking its contents; rendering
            // happens only when the file is missing.
            if (File.Exists(target)) return Cache[iconName] = target;

            string result = await Dispatcher.UIThread.InvokeAsync(
                () => RenderCore(iconName, target));
            return Cache[iconName] = result;
        }
        catch (Exception)
        {
            Cache[iconName] = null;
            return null;
        }
    }

    internal static void ResetForTests() => Cache.Clear();

    internal static string RenderCore(string iconName, string targetPath)
    {
        try
        {
            var graphic = ClientIconGeometry.GetFileTypeGraphic(iconName);
            if (graphic.Shapes.Count == 0 || graphic.IntrinsicWidth <= 0 || graphic.IntrinsicHeight <= 0)
                return null;

            var bitmap = new RenderTargetBitmap(
                new Avalonia.PixelSize(PixelSize, PixelSize),
                new Vector(96, 96));
            using (bitmap)
            {
                using (var context = bitmap.CreateDrawingContext(true))
                {
                    // Fits the graphic into the square and centres it. For a 24x32 graphic, scale
                    // = min(128/24, 128/32) = 4, so the drawing becomes 96x128, translateX = (128
                    // - 96) / 2 = 16 and translateY = 0.
                    double scale = Math.Min(
                        (double)PixelSize / graphic.IntrinsicWidth,
                        (double)PixelSize / graphic.IntrinsicHeight);
                    double translateX = (PixelSize - (graphic.IntrinsicWidth * scale)) / 2;
                    double translateY = (PixelSize - (graphic.IntrinsicHeight * scale)) / 2;
                    using var state = context.PushTransform(
                        Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(translateX, translateY));

                    foreach (var shape in graphic.Shapes)
                    {
                        // A shape is drawn only if it has a fill, or a stroke with a brush; shapes
                        // with neither are skipped.
                        var fill = shape.Filled ? shape.FillBrush : null;
                        var pen = shape.Stroked && shape.StrokeBrush is { } strokeBrush
                            ? new Pen(strokeBrush, shape.StrokeThickness, lineJoin: PenLineJoin.Miter)
                            : null;
                        if (fill is not null || pen is not null)
                            context.DrawGeometry(fill, pen, shape.Geometry);
                    }
                }

                Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                // Writing to a .tmp file and then moving it over the target means the target path
                // never holds a partly written PNG.
                string tmp = targetPath + ".tmp";
                using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    bitmap.Save(stream, PngBitmapEncoderOptions.Default);
                }
                File.Move(tmp, targetPath, overwrite: true);
                return targetPath;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool IsSafeName(string name)
    {
        foreach (char c in name)
        {
            // Only ASCII letters, digits, underscore and hyphen are accepted, so the name cannot
            // contain separators or dots and stays a single file name inside the target folder.
            if (!(char.IsAsciiLetterOrDigit(c) || c == '_' || c == '-'))
                return false;
        }
        return true;
    }
}
