using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Preview;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// The base icon for each entry: its cover thumbnail when it has one (folders
/// wear it inside the folder icon), otherwise the type icon for the entry.
/// </summary>
internal static class FileTypeThumb
{
    /// <summary>Type icon only — list rows, gallery placeholder.</summary>
    public static FileTypeIconView For(FileItem file, double size)
        => new()
        {
            Size = size,
            IconName = FileTypeIcon.IconNameForItem(
                isMultiFile: false,
                isFolder: file.IsFolder,
                isShared: file.IsShared,
                folderName: file.IsFolder ? file.Name : null,
                videoDefinition: file.VideoDefinition,
                ext: file.Ext),
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>
    /// Grid/gallery thumb, matching list rows: folders get their customized cover
    /// (`fl_cover`) with thumbnails, otherwise the type icon; top-stickied
    /// entries get the corner pin overlay (PC 115's `icon_file_settop`).
    /// </summary>
    public static Control Cover(FileItem file, double size, bool showCover = true, int reloadToken = 0)
    {
        ArgumentNullException.ThrowIfNull(file);
        var stack = new Panel { Width = size, Height = size };
        stack.Children.Add(BaseIcon(file, size, showCover, reloadToken));
        // The pin is added after the base icon so it draws on top of the cover or type icon.
        if (file.IsTop)
        {
            // Small cards get a larger pin so it stays readable.
            var pin = size <= 44 ? 0.56 : 0.37;
            stack.Children.Add(new FileTypeIconView
            {
                IconName = "icon_file_settop",
                Size = size * pin,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(size * 0.03, size * 0.03, 0, 0),
            });
        }
        return stack;
    }

    // The type icon with the media's playing duration badge over it. Used
    // where there is no cover.
    public static Control TypeWithDuration(FileItem file, double size)
    {
        ArgumentNullException.ThrowIfNull(file);
        var stack = new Panel { Width = size, Height = size };
        stack.Children.Add(For(file, size));
        if (MediaDurationSeconds(file) is { } seconds)
            stack.Children.Add(DurationBadge(Formatters.VideoDurationShort(seconds), size));
        return stack;
    }

    // Cover thumbnail when there is one: folders show it in a white-bordered
    // frame over the folder icon; files show it with resolution and duration
    // badges. Without a cover, the type icon with its duration.
    private static Control BaseIcon(FileItem file, double size, bool showCover, int reloadToken)
    {
        // With showCover false the cover URL is ignored and the entry falls through to the type
        // icon with its duration, the same as an entry without a thumbnail.
        var cover = showCover ? file.ThumbUrl : null;
        if (cover is null) return TypeWithDuration(file, size);

        // Worked out before the folder branch but only used for files; folder covers carry no
        // duration badge.
        var seconds = MediaDurationSeconds(file);

        // Folders show the cover inside a frame over the folder icon instead of filling the tile,
        // so they stay recognisable as folders.
        if (file.IsFolder)
        {
            var folderStack = new Panel { Width = size, Height = size };
            folderStack.Children.Add(For(file, size));
            folderStack.Children.Add(new Border
            {
                Width = size * 0.72,
                Height = size * 0.56,
                CornerRadius = new CornerRadius(size * 0.06),
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(Math.Max(1, size * 0.03)),
                ClipToBounds = true,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, size * 0.16, 0, 0),
                Child = new CachedThumbImage { Source = cover, ReloadToken = reloadToken },
            });
            return folderStack;
        }

        var overlays = new Panel();
        // The type icon is the placeholder, so the tile shows the same icon as a coverless entry
        // until the cover image is ready.
        overlays.Children.Add(new CachedThumbImage
        {
            Source = cover,
            ReloadToken = reloadToken,
            Placeholder = For(file, size),
        });
        // The resolution badge depends only on the label being present; its colour comes from the
        // separate definition value.
        var definitionLabel = file.VideoResolutionName;
        if (!string.IsNullOrEmpty(definitionLabel))
            overlays.Children.Add(ResolutionBadge(definitionLabel, file.VideoDefinition, size));
        if (seconds is { } duration)
            overlays.Children.Add(DurationBadge(Formatters.VideoDurationShort(duration), size));
        // Clipping the rounded border keeps the image and both badges inside the rounded corners.
        var fixture = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.16),
            ClipToBounds = true,
            Child = overlays,
        };
        return fixture;
    }

    // Playing duration of a video or audio file, when it is known and positive.
    private static int? MediaDurationSeconds(FileItem file)
    {
        var kind = PreviewKindClassifier.Of(file);
        // Only video and audio entries get a duration; other kinds return null even when a play
        // duration is set.
        if (kind is not (PreviewKind.Video or PreviewKind.Audio)) return null;
        // Zero or negative durations count as unknown, so no 0:00 badge is shown.
        return file.PlayDuration is { } seconds && seconds > 0 ? seconds : null;
    }

    /// <summary>PC .definition_tag: top-left corner, colored by the video's definition.</summary>
    private static Border ResolutionBadge(string label, int? definition, double thumbSize)
        => new()
        {
            Padding = new Thickness(Math.Max(2, thumbSize * 0.08), Math.Max(1, thumbSize * 0.025)),
            CornerRadius = new CornerRadius(Math.Max(2, thumbSize * 0.07)),
            Background = new SolidColorBrush(ResolutionColor(definition)),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = label,
                FontSize = Math.Max(6.5, Math.Min(9, thumbSize * 0.26)),
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
            },
        };

    /// <summary>PC .duration_tag: a full-width strip along the bottom, 60% black,
    /// centered white medium-weight text.</summary>
    private static Border DurationBadge(string text, double thumbSize)
        => new()
        {
            Padding = new Thickness(0, Math.Max(0.5, thumbSize * 0.02)),
            Background = new SolidColorBrush(Colors.Black, 0.6),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = new TextBlock
            {
                Text = text,
                FontSize = Math.Max(6, Math.Min(9, thumbSize * 0.2)),
                FontWeight = FontWeight.Medium,
                Foreground = Brushes.White,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            },
        };

    /// <summary>
    /// Definitions 1 to 5 and 100 get their own colours; null and any other value share the default
    /// blue, which matches 3.
    /// </summary>
    private static Color ResolutionColor(int? definition) => definition switch
    {
        5 => Color.FromRgb(0xFF, 0x70, 0x43),
        4 => Color.FromRgb(0xFF, 0xB3, 0x00),
        3 => Color.FromRgb(0x42, 0x85, 0xF4),
        2 => Color.FromRgb(0x00, 0xBF, 0xA5),
        1 => Color.FromRgb(0x29, 0xB6, 0xF6),
        100 => Color.FromRgb(0xEF, 0x53, 0x50),
        _ => Color.FromRgb(0x42, 0x85, 0xF4),
    };

    public static FileTypeIconView Folder(double size, string? name = null)
        => new()
        {
            Size = size,
            IconName = FileTypeIcon.FolderIconName(isShared: false, name: name),
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>Type icon by display name: folder, or the file's extension — used by the picker.</summary>
    public static FileTypeIconView ForName(string name, bool isFolder, double size)
        => isFolder
            ? Folder(size, name)
            : new()
            {
                Size = size,
                IconName = FileTypeIcon.IconName(false, FileTypeIcon.ExtOf(name)),
                VerticalAlignment = VerticalAlignment.Center,
            };
}
