/*
 * Fills a flyout panel with the subfolders of one shared folder, fetched through the view model,
 * and turns each into a clickable entry that navigates one level deeper. While the list loads the
 * panel shows a spinner; on failure it offers a reload that reruns the same render with the same
 * arguments. An empty result shows a placeholder message, and the entry whose id matches the
 * highlight id is drawn in the brand color with an active background and a trailing mark.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.FamilyShare;

public partial class ShareDetailView : UserControl
{
    private enum DialogRole
    {
        Normal = 0,
        Primary = 1,
        Danger = 2,
    }

    /// <summary>
    /// The host's children are replaced at every stage, so the panel can be re-rendered in place,
    /// as the reload button does, without stacking old content.
    /// </summary>
    private async Task RenderSubfoldersAsync(FamilyShareDetailViewModel vm,
                                             Panel host,
                                             Flyout flyout,
                                             int parentIndex,
                                             string parentCid,
                                             string? highlightId)
    {
        host.Children.Clear();
        host.Children.Add(LoadingSpinner.Small());

        IReadOnlyList<Zalbelor.Net.Sharing.ShareDetailFile> children;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the host can be changed
            // after the await.
            children = await vm.SubfoldersAsync(parentCid).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // Any exception from the fetch ends here; the spinner is removed and replaced by a
            // message plus a reload button.
            host.Children.Clear();
            var errors = new StackPanel
            {
                Spacing = 8,
                Margin = new Thickness(CrumbRootIconWidth),
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            errors.Children.Add(LocBindings.Loc(Text("加载失败", 12, "X115.TextSub")));
            var reloadButton = PlainButton(LocBindings.Loc(Text("重新加载", 12, "X115.Brand")));
            // The returned task is discarded, so a failure inside the retry is not observed by
            // this handler.
            reloadButton.Click += (_, _) =>
                _ = RenderSubfoldersAsync(vm, host, flyout, parentIndex, parentCid, highlightId);
            errors.Children.Add(reloadButton);
            host.Children.Add(errors);
            return;
        }

        // Clears the spinner before adding either the empty-state text or the list.
        host.Children.Clear();
        if (children.Count == 0)
        {
            host.Children.Add(LocBindings.LocText(new TextBlock
            {
                FontSize = 12,
                Foreground = Brush("X115.TextSub"),
                Margin = new Thickness(CrumbRootIconWidth),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }, "无子文件夹"));
            return;
        }

        var stack = new StackPanel();
        foreach (var child in children)
        {
            // A null highlight id matches no entry unless an entry's Fid is also null.
            bool isCurrent = child.Fid == highlightId;

            // Columns are icon, name and an optional trailing mark; the star column lets long
            // names shrink and end in an ellipsis.
            var datum = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(MarqueeThreshold, 7)
            };
            var folderMarker = Icon(ClientIconAsset.Folder, CrumbHostHorizontalPadding, "X115.Brand");
            Grid.SetColumn(folderMarker, 0);
            datum.Children.Add(folderMarker);

            var name = new TextBlock
            {
                Text = child.Name,
                FontSize = 13,
                Margin = new Thickness(8, 0, 0, 0),
                Foreground = isCurrent ? Brush("X115.Brand") : Brush("X115.TextMain"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(name, 1);
            datum.Children.Add(name);

            if (isCurrent)
            {
                var check = new Avalonia.Controls.Shapes.Path
                {
                    Data = Geometry.Parse("M 0 5 L 4 9 L 11 1"),
                    Stroke = Brush("X115.Brand"),
                    StrokeThickness = 1.6,
                    StrokeLineCap = PenLineCap.Round,
                    StrokeJoin = PenLineJoin.Round,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(check, 2);
                datum.Children.Add(check);
            }

            var item = new Border
            {
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(6, 1),
                Background = isCurrent ? Brush("X115.ActiveBg") : Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = datum
            };

            // Entries tagged "preview-selected" keep their current background on hover and on
            // exit.
            item.PointerEntered += (_, _) =>
            {
                if ((item.GetValue(Border.TagProperty) as string) is not "preview-selected")
                {
                    item.Background = Brush("X115.HoverStrong");
                }
            };
            item.PointerExited += (_, _) =>
            {
                if ((item.GetValue(Border.TagProperty) as string) is not "preview-selected")
                {
                    // On exit the background returns to the same choice made when the entry was
                    // built.
                    item.Background = isCurrent ? Brush("X115.ActiveBg") : Brushes.Transparent;
                }
            };

            var captured = child;
            // The flyout closes before navigating; parentIndex + 1 is the depth just below the
            // parent, so a parent at index 2 navigates to level 3 with the clicked child.
            item.PointerPressed += (_, _) =>
            {
                flyout.Hide();
                NavigateTo(vm, parentIndex + 1, captured);
            };

            stack.Children.Add(item);
        }

        // The fixed width and maximum height make long lists scroll inside the flyout instead of
        // growing it.
        host.Children.Add(new ScrollViewer
        {
            Width = 220,
            MaxHeight = 360,
            Content = stack
        });
    }
}
