/*
 * Builds and drives the rows of a shared-folder file listing: a rubber-band marquee selection over
 * the item area, list-row construction with hover actions, and a watch-progress badge per video.
 * Row, checkbox and watch visuals are recorded in dictionaries keyed by file Fid when built, so
 * selection, hover and progress changes can repaint those controls in place instead of rebuilding
 * the list. Marquee state lives in shared fields across the pointer handlers: a press arms it,
 * movement past a threshold activates it and previews a selection, and release or a lost button
 * commits it to the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Zalbelor.Net.Sharing;
using Talrovik.Desktop.Features.Files.Virtualization;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using AvaloniaInput = Avalonia.Input;
using AvaloniaInterop = Avalonia.Interactivity;

namespace Talrovik.Desktop.Features.FamilyShare;

public partial class ShareDetailView
{
    /// <summary>
    /// Wires the marquee gesture onto the item area. Pressed tunnels so the start point is recorded
    /// before child controls handle the press; released is registered with handledEventsToo so a
    /// child marking the release handled cannot leave the marquee stuck in the pressed state.
    /// </summary>
    private void AttachMarquee(Panel space, FamilyShareDetailViewModel vm)
    {
        space.AddHandler(AvaloniaInput.InputElement.PointerPressedEvent, (_, args) =>
        {
            if (!args.GetCurrentPoint(space).Properties.IsLeftButtonPressed)
            {
                return;
            }

            _marqueeStart = args.GetPosition(space);
            _marqueePressed = true;
            _marqueeActive = false;
            _marqueeSuppressTap = false;
            // A press that lands on an already-selected item denies the marquee, so dragging from
            // a selected item never starts a rubber band.
            _marqueeDenied = HitTestSelected(vm, _marqueeStart);
        }, AvaloniaInterop.RoutingStrategies.Tunnel);

        space.PointerMoved += (_, args) =>
        {
            if (!_marqueePressed)
            {
                return;
            }

            // The button can be released outside the element without a release event arriving;
            // seeing movement with the left button up ends the gesture here instead.
            if (!args.GetCurrentPoint(space).Properties.IsLeftButtonPressed)
            {
                FinishMarquee(vm);
                return;
            }

            if (_marqueeDenied)
            {
                return;
            }

            var current = args.GetPosition(space);
            if (!_marqueeActive)
            {
                // The marquee activates only once the pointer leaves a square of MarqueeThreshold
                // around the start on at least one axis; small jitter during a click stays a plain
                // tap.
                if (Math.Abs(current.X - _marqueeStart.X) < MarqueeThreshold &&
                    Math.Abs(current.Y - _marqueeStart.Y) < MarqueeThreshold)
                {
                    return;
                }

                // Ctrl or Meta makes the drag additive: the existing selection is copied as the
                // base the marquee adds to; otherwise the base is empty and the current selection
                // is cleared.
                var additive = (args.KeyModifiers & (AvaloniaInput.KeyModifiers.Control | AvaloniaInput.KeyModifiers.Meta)) != 0;
                _marqueeBase = additive ? new HashSet<string>(vm.Selected, StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
                _marqueeActive = true;
                // Capturing keeps move and release events coming to this element while the pointer
                // is dragged outside it.
                args.Pointer.Capture(space);
                if (!additive && vm.Selected.Count > 0)
                {
                    vm.ClearSelection();
                }
            }

            var rect = MarqueeSelection.Rect(_marqueeStart.X, _marqueeStart.Y, current.X, current.Y);
            PreviewMarquee(vm, rect);
            ShowMarqueeVisual(rect);
        };

        space.AddHandler(AvaloniaInput.InputElement.PointerReleasedEvent, (_, args) =>
        {
            if (!_marqueePressed)
            {
                return;
            }

            if (ReferenceEquals(args.Pointer.Captured, space))
            {
                args.Pointer.Capture(null);
            }

            FinishMarquee(vm);
        }, AvaloniaInterop.RoutingStrategies.Bubble, true);

        // After a committed marquee the first tap is swallowed once so it does not clear what was
        // just selected; a tap whose source is the empty area itself clears the selection.
        space.Tapped += (_, args) =>
        {
            if (_marqueeSuppressTap)
            {
                _marqueeSuppressTap = false;
                return;
            }

            if (ReferenceEquals(args.Source, space))
            {
                vm.ClearSelection();
            }
        };
    }

    /// <summary>
    /// Reports whether a point lies on a selected item. Grid mode checks the measured cell frames;
    /// list mode maps the Y position straight to a row index, so with 40-pixel rows a Y of 95 gives
    /// row 2, and indexes outside the current page return false.
    /// </summary>
    private bool HitTestSelected(FamilyShareDetailViewModel vm, Point point)
    {
        if (vm.ViewMode == ShareViewMode.Grid)
        {
            return _gridCellFrames.Any(pair => pair.Value.Contains(point.X, point.Y) && vm.Selected.Contains(pair.Key));
        }

        var index = (int)(point.Y / RowHeight);
        var files = vm.PageFiles;
        return index >= 0 && index < files.Count && vm.Selected.Contains(files[index].Fid);
    }

    /// <summary>
    /// Computes the tentative selection for the current rectangle and tints only the row visuals;
    /// checkboxes and the view model are left untouched until FinishMarquee. The base set is
    /// non-null here because this runs only after the move handler activated the marquee.
    /// </summary>
    private void PreviewMarquee(FamilyShareDetailViewModel vm, MarqueeRect rect)
    {
        var base_ = _marqueeBase!;
        rect = WithMinimumMarqueeExtent(rect);
        var pageFiles = vm.PageFiles;
        if (vm.ViewMode == ShareViewMode.Grid)
        {
            var visibleKeys = new HashSet<string>(pageFiles.Select(f => f.Fid), StringComparer.Ordinal);
            // 网格用量到的格子测量值做命中
            _marqueePreview = MarqueeSelection.Grid(_gridCellFrames, visibleKeys, rect, base_).Selection;
        }
        else
        {
            IReadOnlyList<string> keys = [.. pageFiles.Select(f => f.Fid)];
            _marqueePreview = MarqueeSelection.List(keys, RowHeight, rect, base_).Selection;
        }

        var activeBrush = Brush("X115.ActiveBg");
        foreach (var (key, visual) in _rowVisuals)
        {
            visual.Background = _marqueePreview.Contains(key) ? activeBrush : Brushes.Transparent;
        }
    }

    private void UpdateSelectionVisuals()
    {
        // 仅更新行背景与勾选视觉，不重建列表
        if (Vm is not { } vm)
        {
            return;
        }

        var activeBrush = Brush("X115.ActiveBg");
        foreach (var (key, visual) in _rowVisuals)
        {
            visual.Background = vm.Selected.Contains(key) ? activeBrush : Brushes.Transparent;
        }

        foreach (var (key, visual) in _checkboxVisuals)
        {
            ApplyCheckboxState(visual, vm.Selected.Contains(key));
        }
    }

    private static MarqueeRect WithMinimumMarqueeExtent(MarqueeRect rect)
    {
        // A pure horizontal or pure vertical drag normalizes to a
        // zero-width/zero-height rectangle; give the degenerate axis a
        // one-pixel extent.
        return new MarqueeRect(rect.X, rect.Y, Math.Max(rect.Width, 1), Math.Max(rect.Height, 1));
    }

    private void ShowMarqueeVisual(MarqueeRect rect)
    {
        if (_marqueeVisual is not { } visual)
        {
            return;
        }

        rect = WithMinimumMarqueeExtent(rect);
        visual.Width = rect.Width;
        visual.Height = rect.Height;
        visual.Margin = new Thickness(rect.MinX, rect.MinY, 0, 0);
        visual.IsVisible = true;
    }

    /// <summary>
    /// Reads the active flag and preview before ResetMarquee clears the flags. Only an activated
    /// drag commits and suppresses the following tap; a press without enough movement commits
    /// nothing, so the tap handler processes it normally.
    /// </summary>
    private void FinishMarquee(FamilyShareDetailViewModel vm)
    {
        var wasActive = _marqueeActive;
        var preview = _marqueePreview;
        ResetMarquee();
        if (wasActive)
        {
            _marqueeSuppressTap = true;
            vm.ApplyMarqueeSelection(preview!);
        }
    }

    /// <summary>
    /// The preview set is not cleared here; FinishMarquee reads it only when the marquee was
    /// active, and every activation overwrites it before any commit.
    /// </summary>
    private void ResetMarquee()
    {
        _marqueePressed = false;
        _marqueeActive = false;
        _marqueeDenied = false;
        if (_marqueeVisual is { } visual)
        {
            visual.IsVisible = false;
        }
    }

    // ---- 加载 / 空态 / 项目视图 ----

    private static StackPanel BuildLoadingView()
    {
        var panel = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(LoadingSpinner.Regular());
        panel.Children.Add(new TextBlock { Text = "加载中…", FontSize = 12, Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center }.Loc());
        return panel;
    }

    private static EmptyStateView BuildEmptyState() => new()
    {
        IconWidth = 130
    };

    /// <summary>
    /// Builds one list row: a flexible first column with optional checkbox, thumbnail, name, review
    /// status and meta line, and a fixed uploader column. The row border and checkbox are stored
    /// under the file's Fid, replacing any earlier entry for the same Fid.
    /// </summary>
    private Border BuildFileRow(FamilyShareDetailViewModel vm, ShareDetailFile file)
    {
        var selected = vm.Selected.Contains(file.Fid);

        // The width is formatted with the invariant culture so the column string always uses a dot
        // decimal separator regardless of the user's locale.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions($"*,{UploaderW.ToString(System.Globalization.CultureInfo.InvariantCulture)}")
        };

        // 首列：勾选框 | 缩略图 | 信息
        var left = new ElasticRow { Spacing = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        if (vm.ShowListCheckboxes)
        {
            var checkVisual = BuildCheckbox(selected);
            _checkboxVisuals[file.Fid] = checkVisual;
            // The tooltip text is chosen once from the selection state at build time and is not
            // updated by UpdateSelectionVisuals.
            var selToggle = PlainButton(checkVisual).LocTip(selected ? "取消选择" : "选择");
            selToggle.VerticalAlignment = VerticalAlignment.Center;
            selToggle.Click += (_, _) => vm.ToggleSelect(file.Fid);
            left.Children.Add(selToggle);
        }

        left.Children.Add(BuildThumbIcon(file, 32));
        var info = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new MiddleEllipsisTextBlock
        {
            FullText = file.Name, FontSize = 13,
            Foreground = Brush("X115.TextMain")
        });
        var reviewLabel = ReviewStatusLabel(file);
        if (reviewLabel != null)
        {
            info.Children.Add(new TextBlock
            {
                Text = reviewLabel, FontSize = 11,
                Foreground = Brush(ReviewStatusColorKey(file)),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        meta.Children.Add(new TextBlock { FontSize = 11, Foreground = Brush("X115.TextMuted"), VerticalAlignment = VerticalAlignment.Center }.LocText(() => RowMeta(file)));
        meta.Children.Add(BuildWatchProgress(vm, file, 8, 11));
        info.Children.Add(meta);
        ElasticRow.SetFlexible(info, true);
        left.Children.Add(info);
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        var right = new ElasticRow { Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        // An empty uploader name is passed to the avatar as "?" so it has a character to show.
        right.Children.Add(BuildAvatar(file.UploaderName.Length == 0 ? "?" : file.UploaderName,
            vm.FaceFor(file.UploaderUid), 22));
        var uploaderName = new TextBlock
        {
            Text = file.UploaderName,
            FontSize = 12,
            Foreground = Brush("X115.TextSub"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        ElasticRow.SetFlexible(uploaderName, true);
        right.Children.Add(uploaderName);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        // The action strip spans both columns, aligned right, and overlays the row content; it
        // stays hidden until the pointer enters the row.
        var hoverContainer = BuildRowHoverActions(vm, file);
        hoverContainer.HorizontalAlignment = HorizontalAlignment.Right;
        hoverContainer.VerticalAlignment = VerticalAlignment.Center;
        hoverContainer.Margin = new Thickness(0, 0, 12, 0);
        hoverContainer.IsVisible = false;
        Grid.SetColumn(hoverContainer, 0);
        Grid.SetColumnSpan(hoverContainer, 2);
        grid.Children.Add(hoverContainer);

        var container = new Border
        {
            Padding = new Thickness(CrumbRootIconWidth, 0),
            Height = RowHeight,
            Background = selected ? Brush("X115.ActiveBg") : Brushes.Transparent,
            Cursor = new AvaloniaInput.Cursor(AvaloniaInput.StandardCursorType.Hand)
        };
        // hover 轻量化：指针移入/移出只动本行 Background 与动作条 IsVisible，不重建整列表
        container.PointerEntered += (_, _) =>
        {
            // Hover tint is skipped for selected rows so the selected background wins; on exit the
            // background is recomputed from the current selection rather than restored from a
            // saved value.
            if (!vm.Selected.Contains(file.Fid))
            {
                container.Background = Brush("X115.RowHoverBg");
            }

            hoverContainer.IsVisible = true;
        };
        container.PointerExited += (_, _) =>
        {
            container.Background = vm.Selected.Contains(file.Fid) ? Brush("X115.ActiveBg") : Brushes.Transparent;
            hoverContainer.IsVisible = false;
        };
        // 双击打开；单击切换选中
        container.DoubleTapped += (_, _) => OpenFile(vm, file);
        container.Tapped += (_, args) =>
        {
            // Clicks on the checkbox or hover-action buttons also raise Tapped on the row;
            // ignoring them prevents a second toggle of the selection.
            if (TapFromChildButton(args.Source, container))
            {
                return;
            }

            vm.ToggleSelect(file.Fid);
        };
        container.ContextMenu = BuildFileContextMenu(vm, file);

        // 行底分割线
        var stack = new Grid();
        stack.Children.Add(grid);
        stack.Children.Add(new Border
        {
            Height = 1, VerticalAlignment = VerticalAlignment.Bottom,
            Background = Brush("X115.RowBorder")
        });
        container.Child = stack;

        _rowVisuals[file.Fid] = container;
        return container;
    }

    /// <summary>
    /// Walks up the visual tree from the tap source and stops at the row; any Button on that path
    /// means the tap came from a button inside the row. A source that is not a Visual yields false.
    /// </summary>
    private static bool TapFromChildButton(object? source, Visual container)
    {
        for (var v = source as Visual; v != null && !ReferenceEquals(v, container); v = v.GetVisualParent())
        {
            if (v is Button)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Produces text such as a size or the folder label, then a middle dot, then the modification
    /// time, or "-" when the time is missing.
    /// </summary>
    private static string RowMeta(ShareDetailFile file) =>
        (file.IsFolder ? L.T("文件夹") : Formatters.FormatBytes(file.Size)) + " · "
        + (file.ModTime is { } time ? Formatters.FormatDateTime(time) : "-");

    /// <summary>
    /// Returns a percentage only for non-folder videos with a positive length, a pick code and a
    /// positive recorded watch time. The result is clamped to 1..100: 30 seconds of a 600-second
    /// video gives 5, and 900 seconds gives 150, capped at 100.
    /// </summary>
    private static int? WatchPercentOf(FamilyShareDetailViewModel vm, ShareDetailFile file) =>
        !file.IsFolder && file.IsVideo && file.PlayLong > 0 && file.PickCode.Length > 0
        && vm.WatchSeconds.TryGetValue(file.PickCode, out var sec) && sec > 0
            ? Math.Min(100, Math.Max(1, sec * 100 / file.PlayLong))
            : null;

    /// <summary>
    /// The badge, a triangle glyph plus text, starts hidden and is registered under the Fid, so
    /// ApplyWatchProgress can show it immediately and on later refreshes.
    /// </summary>
    private StackPanel BuildWatchProgress(FamilyShareDetailViewModel vm, ShareDetailFile file,
        double iconSize, double fontSize)
    {
        var text = new TextBlock { FontSize = fontSize, Foreground = Brush("X115.Brand"), VerticalAlignment = VerticalAlignment.Center };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
        panel.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Avalonia.Media.Geometry.Parse("M 0,0 L 9,5 L 0,10 Z"),
            Fill = Brush("X115.Brand"), Width = iconSize, Height = iconSize,
            Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(text);
        _watchVisuals[file.Fid] = (panel, text);
        ApplyWatchProgress(vm, file);
        return panel;
    }

    // 轻量更新观看进度，不重建整列表
    private void ApplyWatchProgress(FamilyShareDetailViewModel vm, ShareDetailFile file)
    {
        // Files whose badge was never built are skipped, which makes this call safe on any page
        // file.
        if (!_watchVisuals.TryGetValue(file.Fid, out var v))
        {
            return;
        }

        if (WatchPercentOf(vm, file) is { } percent)
        {
            v.Text.Text = L.F("观看至{0}%", percent);
            v.Panel.IsVisible = true;
        }
        else
        {
            v.Panel.IsVisible = false;
        }
    }

    /// <summary>
    /// Re-evaluates every badge on the current page against the latest watch times without
    /// rebuilding rows.
    /// </summary>
    private void RefreshWatchProgressVisuals()
    {
        if (Vm is not { } vm)
        {
            return;
        }

        foreach (var file in vm.PageFiles)
        {
            ApplyWatchProgress(vm, file);
        }
    }

    /// <summary>
    /// Assembles the per-row action strip. Download requires download permission and excludes
    /// folders and flagged files; transfer allows folders but excludes flagged files; delete
    /// follows the view model's per-file check; report is added for every file.
    /// </summary>
    private Border BuildRowHoverActions(FamilyShareDetailViewModel vm, ShareDetailFile file)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        if (vm.CanDownload && !file.IsFolder && !file.IsViolation)
        {
            actions.Children.Add(BuildSelBarButton(ClientIconAsset.Download, "X115.Brand", () => vm.Download(file)).LocText("下载"));
        }

        if (vm.CanCopy && !file.IsViolation)
        {
            actions.Children.Add(BuildSelBarButton(ClientIconAsset.MoveTo, "X115.Brand",
                () => ShowTransferPicker(vm, [file.Fid])).LocText("转存"));
        }

        if (vm.CanDelete(file))
        {
            actions.Children.Add(BuildSelBarButton(ClientIconAsset.Delete, "X115FS.DangerAction",
                () => ShowDeleteConfirm(vm, [file.Fid])).LocText("删除"));
        }

        actions.Children.Add(BuildSelBarButton(ClientIconAsset.Police, "X115.TextSub",
            () => ShowReportDialog(vm, [file])).LocText("举报"));

        var container = new Border
        {
            Padding = new Thickness(4, 0),
            Height = 34,
            CornerRadius = new CornerRadius(8),
            Background = Brush("X115.SurfaceElevated"),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("X115.CardBorder"),
            BoxShadow = BoxShadows.Parse("0 2 6 0 #14000000"),
            Child = actions
        };
        return container;
    }

}
