/*
 * Runs several pointer-driven features of the files view: rubber-band (marquee) selection with
 * edge auto-scroll, dragging rows out through ClipDragCoordinator, dropping onto folder rows,
 * packing breadcrumb drag payloads, click and rename gestures on file names, and the status bar. A
 * marquee rectangle is passed to PreviewMarquee, which only repaints row visuals and keeps the
 * result in _marqueePreview; FinishMarquee later commits that set to the view model if the gesture
 * became active. While a marquee is active, a timer scrolls the content and re-runs the preview.
 * Shared state includes _rowVisuals (item id to row border), _marqueeActive,
 * _internalFolderDropTargetId and the view model's DraggingIds, which blocks a second drag until
 * cleared.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalbelor.Net.Files;
using Talrovik.Desktop;
using Talrovik.Desktop.UI;
using Talrovik.Desktop.Features.Files.Virtualization;
using Talrovik.Desktop.Localization;
using IOPath = System.IO.Path;

namespace Talrovik.Desktop.Features.Files;

public partial class FilesView : UserControl
{
    /// <summary>
    /// Computes the would-be selection without touching the view model: MarqueeSelection combines
    /// the hit items with _marqueeBase, and the result waits in _marqueePreview until FinishMarquee
    /// applies it.
    /// </summary>
    private void PreviewMarquee(FilesViewModel vm, MarqueeRect rect)
    {
        // A zero-width or zero-height rectangle, such as a purely vertical drag, is widened to 1
        // so it can still intersect rows or cells.
        rect = WithMinimumMarqueeExtent(rect);
        // Grid mode hit-tests against the recorded cell frames and only needs a set of ids. List
        // mode works out row positions from order and ListRowHeight, so the ids are passed as an
        // ordered list.
        _marqueePreview = vm.ViewMode == FilesViewModel.FileViewMode.Grid
            ? MarqueeSelection.Grid(
                _gridCellFrames,
                vm.Items.Select(item => item.Id).ToHashSet(StringComparer.Ordinal),
                rect,
                _marqueeBase).Selection
            : MarqueeSelection.List(
                vm.Items.Select(item => item.Id).ToList(),
                ListRowHeight,
                rect,
                _marqueeBase).Selection;

        var selectedBrush = Brush("X115.ActiveBg");
        // Every tracked row is repainted, so rows that fall out of a shrinking rectangle lose
        // their highlight.
        foreach (var (id, border) in _rowVisuals)
        {
            border.Background = _marqueePreview.Contains(id)
                ? selectedBrush
                : Brushes.Transparent;
        }
    }

    /// <summary>
    /// Keeps X and Y and raises each side to at least 1; for example, a 0.3 × 40 rectangle becomes
    /// 1 × 40.
    /// </summary>
    private static MarqueeRect WithMinimumMarqueeExtent(MarqueeRect rect) => new(
        rect.X,
        rect.Y,
        Math.Max(rect.Width, 1),
        Math.Max(rect.Height, 1));

    /// <summary>
    /// Positions the overlay with a left/top margin from MinX/MinY, so it draws the same box
    /// whichever direction the pointer was dragged.
    /// </summary>
    private void ShowMarqueeVisual(MarqueeRect rect)
    {
        // Does nothing until the overlay control exists.
        if (_marqueeVisual is not { } marqueeVisual)
        {
            return;
        }

        rect = WithMinimumMarqueeExtent(rect);
        marqueeVisual.Width = rect.Width;
        marqueeVisual.Height = rect.Height;
        marqueeVisual.Margin = new Thickness(rect.MinX, rect.MinY, 0, 0);
        marqueeVisual.IsVisible = true;
    }

    private void FinishMarquee(FilesViewModel vm)
    {
        // Read before ResetMarquee clears the flag; a press that never became an active marquee,
        // such as a plain click, commits nothing.
        var wasActive = _marqueeActive;
        ResetMarquee();
        if (wasActive)
        {
            // ResetMarquee leaves _marqueePreview alone, so it still holds the last previewed
            // selection here.
            vm.ApplyMarqueeSelection(_marqueePreview);
        }
    }

    private void ResetMarquee()
    {
        // Stops the timer first so no later tick repaints the preview after the gesture ends.
        StopMarqueeAutoScroll();
        _marqueePressed = false;
        _marqueeActive = false;
        if (_marqueeVisual is not null)
        {
            _marqueeVisual.IsVisible = false;
        }
    }

    /// <summary>
    /// Keeps a marquee selection going while the pointer rests near a viewport edge. The timer
    /// mutates the scroll offset directly, advancing the ScrollViewer about once per frame
    /// instead of creating one synthetic pointer event for every tick.
    /// </summary>
    private void StartMarqueeAutoScroll(FilesViewModel vm)
    {
        // Only one timer runs at a time; repeated calls while the pointer stays near an edge do
        // nothing, and every tick uses the view model captured by the first call.
        if (_marqueeScrollTimer is not null)
        {
            return;
        }

        // 1/60 s is about 16.7 ms.
        _marqueeScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1d / 60) };
        _marqueeScrollTimer.Tick += (_, _) => TickMarqueeAutoScroll(vm);
        _marqueeScrollTimer.Start();
    }

    /// <summary>
    /// Its result is added to the vertical offset on each tick, so a value of 0 means the pointer
    /// is not close enough to an edge to scroll.
    /// </summary>
    internal static double MarqueeAutoScrollSpeed(double pointerInViewport, double viewportHeight) =>
        MarqueeSelection.AutoScrollSpeed(pointerInViewport, viewportHeight);

    /// <summary>
    /// Calling this with no timer running does nothing.
    /// </summary>
    private void StopMarqueeAutoScroll()
    {
        _marqueeScrollTimer?.Stop();
        _marqueeScrollTimer = null;
    }

    private void TickMarqueeAutoScroll(FilesViewModel vm)
    {
        // The timer shuts itself down once the marquee is no longer active or the scroll viewer is
        // gone.
        if (!_marqueeActive || _contentScroll is not { } scroll)
        {
            StopMarqueeAutoScroll();
            return;
        }

        var offset = scroll.Offset.Y;
        var viewport = scroll.Viewport.Height;
        // Before layout the viewport height can be 0; that tick is skipped but the timer keeps
        // running.
        if (viewport <= 0)
        {
            return;
        }

        // _marqueePointer is in content coordinates, so the offset is subtracted. For example, a
        // pointer at Y 320 with offset 300 is 20 px below the viewport top.
        var pointerInViewport = _marqueePointer.Y - offset;
        var speed = MarqueeAutoScrollSpeed(pointerInViewport, viewport);
        if (speed == 0)
        {
            return;
        }

        // Largest valid offset, floored at 0 when the content is shorter than the viewport.
        var maximum = Math.Max(0, scroll.Extent.Height - viewport);
        var nextOffset = Math.Clamp(offset + speed, 0, maximum);
        // At either end, clamping returns the same offset, and the tick stops before repainting
        // anything.
        if (Math.Abs(nextOffset - offset) < 0.01)
        {
            return;
        }

        scroll.Offset = scroll.Offset.WithY(nextOffset);
        // Moves the content-space pointer by the amount scrolled, so the pointer stays at the same
        // spot on screen. With 20 px into the viewport and a new offset of 290, Y becomes 310.
        _marqueePointer = _marqueePointer.WithY(pointerInViewport + nextOffset);

        // The fixed start point and the moved pointer span the rectangle, so the selection grows
        // while content scrolls under a still pointer.
        var rect = MarqueeSelection.Rect(
            _marqueeStart.X,
            _marqueeStart.Y,
            _marqueePointer.X,
            _marqueePointer.Y);
        PreviewMarquee(vm, rect);
        ShowMarqueeVisual(rect);
    }

    /// <summary>
    /// A drag starts only if the press began on one of dragHandles, the left button is held, and
    /// the gate's threshold is passed. The tunnel handler with handledEventsToo sees the press even
    /// when a child control has already handled it.
    /// </summary>
    private void AttachRowDrag(Control source, FilesViewModel vm, FileItem item, params Control[] dragHandles)
    {
        source.AddHandler(
            InputElement.PointerPressedEvent,
            (_, e) =>
            {
                // A press outside every handle resets the gate so a later move cannot start a
                // drag; a handle press is kept in _rowDragPointerPressed.
                if (!FromDragHandle(e.Source, dragHandles))
                {
                    _rowDragGate.Reset();
                }
                else _rowDragPointerPressed = e;
            },
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        _rowDragGate.Watch(source, e => FromDragHandle(e, dragHandles));

        source.PointerMoved += (_, args) =>
        {
            // A non-empty DraggingIds means a drag is already running, so one gesture starts at
            // most one DragOutAsync.
            if (vm.DraggingIds.Count > 0
                || !args.GetCurrentPoint(source).Properties.IsLeftButtonPressed
                || !_rowDragGate.Met(source, args, ClipDragCoordinator.DragStartThreshold))
            {
                return;
            }

            // Without a top-level storage provider the move is ignored.
            if (TopLevel.GetTopLevel(this) is { StorageProvider: { } storage })
            {
                // Source directories are resolved before DraggingIds is set, from the same id list
                // that is dragged.
                var ids = vm.DragIds(item.Id);
                var sourceDirectoryIds = ResolveRowDragSourceDirectories(vm, ids);
                vm.DraggingIds = ids;
                try
                {
                    // The returned task is discarded. The catch clears DraggingIds if the call
                    // throws before returning. Otherwise the coordinator is given
                    // EndInternalRowDrag, to clear the drag state, and a callback that reloads
                    // each source directory.
                    _ = ClipDragCoordinator.DragOutAsync(
                        storage,
                        vm.DragPickCodeForIds(ids),
                        vm.DragDataForIds(ids),
                        source,
                        DragDropEffects.Move,
                        sourceDirectoryIds,
                        EndInternalRowDrag,
                        sourceDirectoryId => ReloadSourceDirectoryAfterDrag(vm, sourceDirectoryId));
                }
                catch
                {
                    EndInternalRowDrag();
                }
            }
        };
    }

    /// <summary>
    /// True when the event source is a handle or sits inside one in the visual tree; a source that
    /// is not a Visual never matches.
    /// </summary>
    private static bool FromDragHandle(object? eventSource, IReadOnlyList<Control> handles) =>
        eventSource is Visual visual
        && handles.Any(handle => ReferenceEquals(visual, handle)
            || visual.GetVisualAncestors().Any(ancestor => ReferenceEquals(ancestor, handle)));

    /// <summary>
    /// Only folder rows become drop targets; the method does nothing for files.
    /// </summary>
    private void AttachFolderRowDrop(Border row, FilesViewModel vm, FileItem item)
    {
        if (!item.IsFolder)
        {
            return;
        }

        DragDrop.SetAllowDrop(row, true);
        row.AddHandler(
            DragDrop.DragOverEvent,
            (_, e) =>
            {
                // Ids carried in the internal format are preferred; otherwise the DraggedIds list
                // is used.
                var internalIds = e.DataTransfer.TryGetValue(FilesInternalDragOver.Format);
                var draggedIds = e.DataTransfer.Contains(FilesInternalDragOver.Format) && internalIds is string encoded
                    ? EncodedIds(encoded)
                    : DraggedIds;

                // An accepted drag highlights this row, reports Move and marks the event handled
                // so it does not bubble further. A refused one clears the highlight, reports None
                // and leaves the event unhandled.
                if (vm.AcceptsInternalMoveToFolder(item, draggedIds))
                {
                    SetInternalFolderDropTarget(item.Id);
                    e.DragEffects = DragDropEffects.Move;
                    e.Handled = true;
                }
                else
                {
                    ClearInternalFolderDropTarget(item.Id);
                    e.DragEffects = DragDropEffects.None;
                }
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        row.AddHandler(
            DragDrop.DragLeaveEvent,
            // A leave raised from a child of the row, with the pointer still inside it, keeps the target.
            (_, e) => { if (!new Rect(row.Bounds.Size).Contains(e.GetPosition(row))) ClearInternalFolderDropTarget(item.Id); },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        row.AddHandler(
            DragDrop.DropEvent,
            async (_, e) =>
            {
                // The drop only acts when this row is the currently highlighted target, so
                // dropping on a row that never showed as accepted does nothing.
                if (!e.DataTransfer.Contains(FilesInternalDragOver.Format)
                    || !string.Equals(_internalFolderDropTargetId, item.Id, StringComparison.Ordinal))
                    return;
                ClearInternalFolderDropTarget(item.Id);
                var internalIds = e.DataTransfer.TryGetValue(FilesInternalDragOver.Format);
                // The format is known to be present here; if its value is not a string, DraggedIds
                // is used instead.
                var draggedIds = internalIds is string encoded
                    ? EncodedIds(encoded)
                    : DraggedIds;
                if (vm.AcceptsInternalMoveToFolder(item, draggedIds))
                {
                    // Source directories are worked out before the move, while vm.Items still
                    // holds the moved items. The reload runs only after MoveItemsToFolderAsync
                    // finishes.
                    var ids = FolderDropIds(draggedIds, item.Id);
                    var sourceDirectoryIds = ResolveRowDragSourceDirectories(vm, ids);
                    e.DragEffects = DragDropEffects.Move;
                    e.Handled = true;
                    await vm.MoveItemsToFolderAsync(item, ids);
                    await ReloadSourceDirectoriesAfterMoveAsync(
                        vm,
                        vm.CurrentDirectoryId,
                        sourceDirectoryIds,
                        reloadCurrentIfUnchanged: false);
                }
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// Drops the target folder itself and repeats, keeping first-seen order: [a, f, a, b] with
    /// target f gives [a, b].
    /// </summary>
    internal static IReadOnlyList<string> FolderDropIds(
        IReadOnlyList<string> ids,
        string targetFolderId) =>
        ids.Where(id => !string.Equals(id, targetFolderId, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Hit-tests a point in this view's coordinates. Returns null unless there is a single pane (or
    /// no workspace host), the view model accepts internal moves and the view is in list mode. The
    /// first matching folder row wins, and null comes back when the folder was the only dragged id.
    /// </summary>
    internal FolderRowDropTarget? FolderRowDropTargetAt(
        Point pointInView,
        IReadOnlyList<string> draggedIds)
    {
        ArgumentNullException.ThrowIfNull(draggedIds);
        if ((WorkspaceHost?.PaneCount ?? 1) != 1
            || Vm is not { CanAcceptInternalMoveDrop: true, ViewMode: FilesViewModel.FileViewMode.List } vm)
        {
            return null;
        }

        foreach (var item in vm.Items)
        {
            // Hidden or zero-size rows are skipped; each row's top-left is translated into this
            // view before the bounds test.
            if (item.IsFolder
                && _rowVisuals.TryGetValue(item.Id, out var row)
                && row.IsEffectivelyVisible
                && row.Bounds.Width > 0 && row.Bounds.Height > 0
                && row.TranslatePoint(default, this) is { } topLeft
                && new Rect(topLeft, row.Bounds.Size).Contains(pointInView))
            {
                var ids = FolderDropIds(draggedIds, item.Id);
                return ids.Count == 0 ? null : new FolderRowDropTarget(item.Id, item.Name, ids);
            }
        }

        return null;
    }

    /// <summary>
    /// Setting the same id again does nothing. The old target is restored before the new one is
    /// highlighted, and null just clears it. The id is recorded even when no row visual exists for
    /// it.
    /// </summary>
    internal void SetInternalFolderDropTarget(string? targetId)
    {
        if (string.Equals(_internalFolderDropTargetId, targetId, StringComparison.Ordinal))
            return;
        if (_internalFolderDropTargetId is { } previous)
            RestoreFolderRowVisual(previous);
        _internalFolderDropTargetId = targetId;
        if (targetId is not null && _rowVisuals.TryGetValue(targetId, out var row))
        {
            row.Background = Brush("X115.ActionHoverBg");
            row.BorderBrush = Brush("X115.Brand");
            row.BorderThickness = new Thickness(1);
        }
    }

    /// <summary>
    /// Restores the normal look: the selected background first, then hover, else transparent, plus
    /// the 1 px bottom separator in place of the full highlight border.
    /// </summary>
    private void RestoreFolderRowVisual(string id)
    {
        if (Vm is not { } vm || !_rowVisuals.TryGetValue(id, out var row))
            return;
        row.Background = vm.Selection.Contains(id)
            ? Brush("X115.ActiveBg")
            : row.IsPointerOver ? Brush("X115.RowHoverBg") : Brushes.Transparent;
        row.BorderBrush = Brush("X115.RowBorder");
        row.BorderThickness = new Thickness(0, 0, 0, 1);
    }

    /// <summary>
    /// Emptying DraggingIds lets AttachRowDrag start a new drag.
    /// </summary>
    internal void EndInternalRowDrag()
    {
        if (Vm is { } vm)
            vm.DraggingIds = [];
    }

    /// <summary>
    /// When the view model accepts internal moves and has a current directory, that directory is
    /// the only source. Otherwise it collects the distinct parent ids of the dragged items found in
    /// vm.Items, using the current directory for items with no parent. If none are found, it falls
    /// back to the current directory, and the result can be empty.
    /// </summary>
    internal static List<string> ResolveRowDragSourceDirectories(
        FilesViewModel vm,
        IReadOnlyList<string> ids)
    {
        ArgumentNullException.ThrowIfNull(vm);
        ArgumentNullException.ThrowIfNull(ids);
        if (vm.CanAcceptInternalMoveDrop
            && !string.IsNullOrEmpty(vm.CurrentDirectoryId))
        {
            return [vm.CurrentDirectoryId];
        }

        var idSet = ids.ToHashSet(StringComparer.Ordinal);
        var sources = vm.Items
            .Where(candidate => idSet.Contains(candidate.Id))
            .Select(candidate => string.IsNullOrEmpty(candidate.ParentId)
                ? vm.CurrentDirectoryId
                : candidate.ParentId)
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (sources.Count == 0 && vm.CurrentDirectoryId.Length > 0)
            sources.Add(vm.CurrentDirectoryId);
        return sources;
    }

    /// <summary>
    /// The payload is CrumbDragPrefix followed by Base64 of the UTF-8 JSON of a CrumbDragValue.
    /// </summary>
    internal static string EncodeCrumbDrag(
        IReadOnlyList<string> ids,
        IReadOnlyList<string> sourceDirectoryIds)
    {
        var json = JsonSerializer.Serialize(new CrumbDragValue(ids, sourceDirectoryIds));
        return CrumbDragPrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Returns null for a missing or unprefixed payload. A decodable JSON value with at least one
    /// id is returned as is. Anything else, such as bad Base64 or JSON, is read as comma-separated
    /// ids with no source directories, so prefix + "a,,b" gives ids [a, b].
    /// </summary>
    internal static CrumbDragValue? DecodeCrumbDrag(string? payload)
    {
        if (payload is null || !payload.StartsWith(CrumbDragPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        var encoded = payload[CrumbDragPrefix.Length..];
        try
        {
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            if (JsonSerializer.Deserialize<CrumbDragValue>(json) is { Ids.Count: > 0 } value)
            {
                return value;
            }
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
        }

        // Fall back to a plain comma-separated id list.
        var legacyIds = encoded.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        return legacyIds.Count == 0
            ? null
            : new CrumbDragValue(legacyIds, Array.Empty<string>());
    }

    private void AttachFileNameInteractions(
        TextBlock name,
        FilesViewModel vm,
        FileItem item)
    {
        name.Background = Brushes.Transparent;
        // Shared by the Tapped and DoubleTapped handlers of this name block, so a double tap can
        // cancel a pending rename.
        var openedByDoubleTap = false;

        name.PointerEntered += (_, _) =>
        {
            // The hover highlight is skipped for selected items and during a rename.
            if (!vm.IsRenaming && !vm.IsSelected(item.Id))
            {
                name.Background = Brush("X115.FieldBg");
            }
        };
        name.PointerExited += (_, _) =>
        {
            if (!vm.IsRenaming)
            {
                name.Background = vm.IsSelected(item.Id)
                    ? Brush("X115.ActiveBg")
                    : Brushes.Transparent;
            }
        };
        name.Tapped += async (_, e) =>
        {
            if (vm.IsRenaming)
            {
                return;
            }

            // Marked handled so the row underneath does not also process the tap.
            name.Focus();
            e.Handled = true;
            // Shift is tested before Control/Meta, so Shift+Ctrl extends the selection instead of
            // toggling it.
            if (HasShift(e.KeyModifiers))
            {
                vm.ExtendSelection(item.Id);
                return;
            }

            if (HasCommand(e.KeyModifiers))
            {
                vm.ToggleSelect(item.Id);
                return;
            }

            // 资源管理器式文件名二段点击：已选中的项再点一次时，延迟进入重命名。
            if (vm.IsSelected(item.Id) && vm.Selection.Count == 1)
            {
                // The delay lets a DoubleTapped open happen first. Rename only starts if no double
                // tap opened the item, the same single item is still selected and no rename has
                // begun meanwhile.
                openedByDoubleTap = false;
                await Task.Delay(360);

                if (!openedByDoubleTap
                    && vm.IsSelected(item.Id)
                    && vm.Selection.Count == 1
                    && !vm.IsRenaming)
                {
                    ShowRenameDialog(vm, item);
                }

                return;
            }
            // Any other plain tap calls Select for this item.
            vm.Select(item.Id);
        };
        name.DoubleTapped += (_, e) =>
        {
            if (!vm.IsRenaming)
            {
                e.Handled = true;
                openedByDoubleTap = true;
                OpenItem(vm, item);
            }
        };
    }

    private static bool HasShift(KeyModifiers modifiers) =>
        (modifiers & KeyModifiers.Shift) != 0;

    /// <summary>
    /// Control or Meta both count as the command key.
    /// </summary>
    private static bool HasCommand(KeyModifiers modifiers) =>
        (modifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;


    /// <summary>
    /// Passing ThumbnailReloadToken lets the thumb reload when the view model changes the token.
    /// </summary>
    private static Control BuildThumb(FilesViewModel vm, FileItem file, double size) =>
        FileTypeThumb.Cover(file, size, vm.ShowCover, vm.ThumbnailReloadToken);

    /// <summary>
    /// Returns the content unchanged unless search results were limited; in that case a wrapping
    /// notice with available and reported counts goes above it.
    /// </summary>
    private Control WithSearchNotice(FilesViewModel vm, Control content)
    {
        if (!vm.SearchResultsLimited)
        {
            return content;
        }

        var notice = Text(
            L.F("已获取 {0} / {1} 项结果，请缩小搜索范围或增加筛选条件", vm.SearchAvailableCount, vm.SearchReportedCount),
            11,
            "X115.TextMuted");
        notice.Name = "SearchResultNotice";
        notice.TextWrapping = TextWrapping.Wrap;
        return new StackPanel { Spacing = 5, Children = { notice, content } };
    }

    /// <summary>
    /// Rebuilds the status bar from scratch on each call. Paged views show only the pager with no
    /// divider or padding. Other views show counts, selection, loading and background extraction.
    /// </summary>
    private void RebuildStatus()
    {
        if (Vm is not { } vm)
        {
            StatusHost.Child = null;
            return;
        }

        if (vm.IsPaged)
        {
            StatusDivider.IsVisible = false;
            StatusHost.Padding = new Thickness();
            StatusHost.Child = WithSearchNotice(vm, BuildPagerBar(vm));
            return;
        }

        StatusDivider.IsVisible = true;
        StatusHost.Padding = new Thickness(12, 5);
        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center
        };

        if (vm.IsSearchResult)
        {
            var search = Text(
                L.F("搜索结果 {0} 项 · 已显示 {1} 项", vm.SearchAvailableCount, vm.Items.Count)
                    + (vm.HasMore ? L.T("，滚动加载更多") : ""),
                11,
                "X115.TextMuted");
            search.Name = "SearchResultCount";
            left.Children.Add(search);
        }
        else if (vm.Items.Count > 0)
        {
            // For example, 3 folders and 7 files give a total of 10 with a suffix listing 7 files
            // and 3 folders.
            var folderCount = vm.Items.Count(item => item.IsFolder);
            var fileCount = vm.Items.Count - folderCount;
            var parts = new List<string>();
            if (fileCount > 0)
            {
                parts.Add(L.F("文件 {0} 个", fileCount));
            }

            if (folderCount > 0)
            {
                parts.Add(L.F("文件夹 {0} 个", folderCount));
            }

            var suffix = parts.Count == 0 ? "" : $"（{string.Join("，", parts)}）";
            var more = vm.HasMore ? L.T("，滚动加载更多") : "";
            left.Children.Add(Text(L.F("{0} 个{1}{2}", vm.Items.Count, suffix, more), 11, "X115.TextMuted"));
        }

        if (vm.Selection.Count > 0)
        {
            left.Children.Add(Text(L.F("已选 {0} 项", vm.Selection.Count), 11, "X115.TextMuted"));
        }

        if (vm.IsLoading)
        {
            left.Children.Add(
                new LoadingSpinner { Diameter = 16, VerticalAlignment = VerticalAlignment.Center });
        }

        // While a background extraction runs, a two-column grid lets the counts take the remaining
        // width. The clickable progress button sits at its natural width on the right.
        var extract = AppServices.Instance?.BackgroundExtract.Current;
        if (extract is not null)
        {
            var extractPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            extractPanel.Children.Add(new LoadingSpinner { Diameter = 16, VerticalAlignment = VerticalAlignment.Center });
            extractPanel.Children.Add(new TextBlock
            {
                Text = L.F("后台解压 {0}… {1}%", extract.FileName, extract.Progress),
                FontSize = 11,
                Foreground = Brush("X115.Brand"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            });
            var extractBtn = PlainButton(extractPanel);
            extractBtn.Click += (_, _) => ShowBackgroundExtractPanel(vm);
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Children.Add(left);
            Grid.SetColumn(extractBtn, 1);
            grid.Children.Add(extractBtn);
            StatusHost.Child = WithSearchNotice(vm, grid);
            return;
        }

        // Every branch ends by passing its content through WithSearchNotice, so the limit notice
        // shows in all layouts.
        StatusHost.Child = WithSearchNotice(vm, left);
    }
}
