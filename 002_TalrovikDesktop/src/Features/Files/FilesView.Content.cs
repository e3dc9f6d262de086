using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Skia;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Files.Virtualization;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using SkiaSharp;

namespace Talrovik.Desktop.Features.Files;

public partial class FilesView : UserControl
{
    /// <summary>
    /// Builds the "..." breadcrumb. Its flyout has one menu item per collapsed node in the given
    /// order, and each item opens that node's directory on the view model.
    /// </summary>
    private Button BuildEllipsisCrumb(FilesViewModel vm, IReadOnlyList<BreadcrumbNode> collapsed)
    {
        var label = new TextBlock
        {
            Text = "...",
            FontSize = CrumbFontSize,
            Foreground = Brush("X115.TextSub"),
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(6, 3),
        };
        var ellipsis = PlainButton(label, L.T("显示被折叠的层级"));

        var flyout = new MenuFlyout();
        foreach (var node in collapsed)
        {
            // The click handler captures only the id string, not the whole node.
            var id = node.Id;
            var item = new MenuItem { Header = new TextBlock { Text = node.Name } };
            item.Click += (_, _) => vm.OpenDirectoryAsync(id);
            flyout.Items.Add(item);
        }
        ellipsis.Flyout = flyout;
        return ellipsis;
    }

    /// <summary>
    /// Returns 0 while loading with no items yet, 1 when empty, 2 for grid and 3 for list. Loading
    /// with items already present falls through to 2 or 3, so an appended page keeps the same
    /// branch. Comparing the result with _contentBranch tells whether the kind of view would
    /// change.
    /// </summary>
    private static int ContentBranch(FilesViewModel vm)
        => vm.IsLoading && vm.Items.Count == 0 ? 0 : vm.Items.Count == 0 ? 1 : vm.ViewMode == FilesViewModel.FileViewMode.Grid ? 2 : 3;

    /// <summary>
    /// Fast path for paged loads. It returns true only when the same branch is shown, the previous
    /// list was non-empty, and the new list is longer and starts with exactly the same item
    /// instances by reference. For example, 50 old items and 100 new ones whose first 50 are the
    /// same objects update only the virtual window. On any other case it returns false and leaves
    /// the rebuild to the caller.
    /// </summary>
    private bool TryAppendItemsInPlace()
    {
        if (_vm is not { } vm || _contentLines is null || _contentSpace is null) return false;
        if (ContentBranch(vm) != _contentBranch) return false;
        var oldItems = _lastItems;
        var newItems = vm.Items;
        if (oldItems is null || oldItems.Count == 0 || newItems.Count <= oldItems.Count) return false;
        for (var i = 0; i < oldItems.Count; i++)
            if (!ReferenceEquals(oldItems[i], newItems[i])) return false;
        _lastItems = newItems;
        UpdateContentWindow(vm, force: false);
        return true;
    }

    /// <summary>
    /// Search id and page are included only for search results, so a plain directory's key does not
    /// depend on the last search. The keys are compared with == and used as dictionary keys, so
    /// equal fields mean the same saved offset.
    /// </summary>
    private static DirectoryScrollKey ScrollKey(FilesViewModel vm, string? directoryId = null)
        => new(vm, directoryId ?? vm.CurrentDirectoryId, vm.ViewMode,
            vm.IsSearchResult ? vm.SearchScrollId : null,
            vm.IsSearchResult ? vm.Page : null);

    private void AttachDirectoryScrollCapture()
    {
        // Does nothing when already subscribed to the same model. For a different model it first
        // unsubscribes from the old one, so events from a replaced view model no longer reach this
        // view.
        if (_vm is not { } vm || ReferenceEquals(_scrollCaptureOwner, vm)) return;
        DetachDirectoryScrollCapture();
        vm.WillNavigateDirectory += CaptureDirectoryBeforeNavigation;
        vm.DirectoryContentChanged += ResetDirectoryScrollToTop;
        _scrollCaptureOwner = vm;
    }

    private void DetachDirectoryScrollCapture()
    {
        var previous = _scrollCaptureOwner;
        if (previous is null) return;
        previous.WillNavigateDirectory -= CaptureDirectoryBeforeNavigation;
        previous.DirectoryContentChanged -= ResetDirectoryScrollToTop;
        _scrollCaptureOwner = null;
    }

    /// <summary>
    /// Handler for WillNavigateDirectory. It stores the scroller's offset under the key for the
    /// given directory, but only when that key is the active one. It then freezes that key, so
    /// offset changes during teardown are not recorded over the saved value. A pending restore for
    /// the same key is cancelled together with its timer.
    /// </summary>
    private void CaptureDirectoryBeforeNavigation(string directoryId)
    {
        if (_vm is not { } vm || _contentScroll is not { } scroll) return;
        var key = ScrollKey(vm, directoryId);
        if (_activeScrollKey != key) return;
        _directoryScrollOffsets[key] = Math.Max(0, scroll.Offset.Y);
        _frozenScrollKey = key;
        if (_pendingRestoreKey == key)
        {
            _pendingRestoreKey = null;
            _settledRestoreTimer?.Stop();
        }
    }

    /// <summary>
    /// Handler for DirectoryContentChanged. It drops this model's saved offsets for that directory
    /// in every view mode but keeps search-result keys. The matching keys are copied with ToList
    /// because removing entries while enumerating Keys would throw.
    /// </summary>
    private void ResetDirectoryScrollToTop(string directoryId)
    {
        if (_vm is not { } vm) return;
        foreach (var key in _directoryScrollOffsets.Keys
            .Where(k => k.Model == vm && k.DirectoryId == directoryId && k.SearchId is null).ToList())
            _directoryScrollOffsets.Remove(key);
        // Only when the active view is that same non-search directory does it cancel any pending
        // restore, jump to the top and refresh the window for offset 0.
        if (_activeScrollKey is not { } activeKey || activeKey.DirectoryId != directoryId || activeKey.SearchId is not null) return;
        _pendingRestoreKey = null;
        _pendingRestoreOffset = 0;
        _settledRestoreTimer?.Stop();
        if (_contentScroll is not { } scroll) return;
        scroll.Offset = scroll.Offset.WithY(0);
        _contentOffset = 0;
        UpdateContentWindow(vm, force: false);
    }

    /// <summary>
    /// Saves the live offset before a rebuild. A frozen key was already saved before navigation,
    /// and a pending key's offset is not yet the user's position, so both are skipped.
    /// </summary>
    private void CaptureActiveScrollPosition()
    {
        if (_activeScrollKey is not { } key || _contentScroll is not { } scroll
            || _frozenScrollKey == key || _pendingRestoreKey == key) return;
        _directoryScrollOffsets[key] = Math.Max(0, scroll.Offset.Y);
    }

    private void RegisterDirectoryScroll(ScrollViewer scroll, FilesViewModel vm)
    {
        var key = ScrollKey(vm);
        _activeScrollKey = key;
        // The scroller is recreated with every RebuildContent pass. It starts at zero,
        // so the virtual window must agree with that initial offset.
        _frozenScrollKey = null;
        _contentOffset = 0;
        // Saved offsets of 1 or less count as the top, so no restore is queued; a saved 0.5, for
        // example, leaves nothing pending.
        if (_directoryScrollOffsets.TryGetValue(key, out var offset) && offset > 1)
        {
            _pendingRestoreKey = key;
            _pendingRestoreOffset = Math.Max(0, offset);
        }
        else
        {
            _pendingRestoreKey = null;
            _pendingRestoreOffset = 0;
        }
    }

    /// <summary>
    /// Runs on every offset change. Frozen and pending keys are skipped so that offsets produced by
    /// layout never replace the stored value.
    /// </summary>
    private void RecordDirectoryScrollOffset(double offset)
    {
        if (_activeScrollKey is not { } key || _frozenScrollKey == key || _pendingRestoreKey == key) return;
        _directoryScrollOffsets[key] = Math.Max(0, offset);
    }

    // The ScrollViewer's first pass necessarily keeps a zero offset after the list
    // subtree is rebuilt. Re-apply the requested offset as soon as this exact
    // directory has enough extent, without disturbing a user scroll that happened
    // after the directory was displayed.
    private void TryRestoreDirectoryScrollIfPending()
    {
        // Acts only while the key is still pending and still matches the view model's current
        // directory, mode and search. Loading must have finished and layout must report a non-zero
        // viewport and extent.
        if (_vm is not { } vm || _contentScroll is not { } scroll || _activeScrollKey is not { } key
            || _pendingRestoreKey != key || key != ScrollKey(vm)
            || vm.IsLoading || scroll.Viewport.Height <= 0 || scroll.Extent.Height <= 0) return;
        // Clamps the target to the scrollable range. For example, saved 3000 with extent 2000 and
        // viewport 600 gives a maximum of 1400, so 1400 is applied for now.
        var maxOffset = Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height);
        var restored = Math.Min(_pendingRestoreOffset, maxOffset);
        scroll.Offset = scroll.Offset.WithY(restored);
        _contentOffset = scroll.Offset.Y;
        UpdateContentWindow(vm, force: false);

        // While more pages can still load, keep the key pending until the target offset fits.
        if (_pendingRestoreOffset > scroll.Offset.Y + 1 && vm.HasMore) return;
        ScheduleSettledDirectoryScrollRestore(scroll, key);
    }

    // Avalonia 12 can adjust an early scroll request after a shorter virtualized
    // generation has been committed. Re-apply the exact in-memory offset only
    // when this key is still pending and the newly laid-out extent can represent
    // the target.
    private void ScheduleSettledDirectoryScrollRestore(ScrollViewer scroll, DirectoryScrollKey key)
    {
        // Stops and replaces any earlier timer, so only the latest request can fire.
        _settledRestoreTimer?.Stop();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        _settledRestoreTimer = timer;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Clears the field only if it still points at this timer, so a newer timer is not
            // lost.
            if (ReferenceEquals(_settledRestoreTimer, timer)) _settledRestoreTimer = null;
            // Every condition is checked again because the scroller, key or loading state may have
            // changed during the 150 ms wait.
            if (_vm is not { } vm || !ReferenceEquals(_contentScroll, scroll)
                || _activeScrollKey != key || _pendingRestoreKey != key || key != ScrollKey(vm) || vm.IsLoading) return;
            var maxOffset = Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height);
            var restored = Math.Min(_pendingRestoreOffset, maxOffset);
            scroll.Offset = scroll.Offset.WithY(restored);
            _contentOffset = scroll.Offset.Y;
            UpdateContentWindow(vm, force: false);
            if (_pendingRestoreOffset > scroll.Offset.Y + 1 && vm.HasMore) return;
            // On success the applied offset becomes the saved value. Clearing the pending key lets
            // RecordDirectoryScrollOffset record again.
            _directoryScrollOffsets[key] = Math.Max(0, scroll.Offset.Y);
            _pendingRestoreKey = null;
        };
        timer.Start();
    }

    private void RebuildContent()
    {
        // Must run before the fields below are reset, because it needs the active key and scroller
        // that are cleared next.
        CaptureActiveScrollPosition();
        _internalFolderDropTargetId = null;
        ContentHost.Children.Clear();
        _rowVisuals.Clear();
        _checkboxVisuals.Clear();
        _thumbVisuals.Clear();
        _rowActionBackdrops.Clear();
        _gridCellFrames.Clear();
        _windowLineIds.Clear();
        _marqueeSpace = null;
        _marqueeVisual = null;
        ResetMarquee();

        _contentScroll = null;
        _contentSpace = null;
        _contentLines = null;
        _listRoot = null;
        _listHeader = null;
        _window = VirtualWindow.Empty;
        _activeScrollKey = null;
        // Detach the back-to-top button from the discarded scroller.
        BackToTop.Attach(null);
        _contentOffset = 0;
        // Records the list now shown, so TryAppendItemsInPlace compares later lists against it.
        _lastItems = Vm?.Items;
        _headerDetailExpandButton = null;

        var vm = Vm;
        if (vm is null)
        {
            // -1 lies outside ContentBranch's 0–3, so any later comparison sees a change.
            _contentBranch = -1;
            RefreshDetailSidebar();
            return;
        }

        _contentBranch = ContentBranch(vm);
        Control content;
        // The search hint takes precedence; the history hint applies only to a history list with a
        // kind, and any other empty list gets the plain empty-folder text.
        if (vm.IsLoading && vm.Items.Count == 0)
            content = BuildLoadingView();
        else if (vm.Items.Count == 0)
            content = BuildEmptyView(vm.IsSearchResult
                ? (Func<string>)(() => L.T("没有找到相关文件"))
                : vm.IsHistoryList && vm.HistoryKindValue is { } kind
                    ? () => HistoryEmptyHint(kind)
                    : () => L.T("此文件夹为空"));
        else
            content = vm.ViewMode != FilesViewModel.FileViewMode.Grid
                ? BuildList(vm)
                : BuildGrid(vm);
        ContentHost.Children.Add(content);

        // Posted at Loaded priority so the restore runs after the new scroller exists and has been
        // laid out. Loading and empty views have no scroller, so the restore returns early for
        // them.
        Dispatcher.UIThread.Post(TryRestoreDirectoryScrollIfPending, DispatcherPriority.Loaded);
        // Attach the back-to-top button to the newly created scroller.
        BackToTop.Attach(_contentScroll);
        RefreshDetailSidebar();
    }

    private static StackPanel BuildLoadingView()
    {
        var panel = new StackPanel
        {
            Spacing = MarqueeThreshold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        panel.Children.Add(new LoadingSpinner { Diameter = 32 });
        panel.Children.Add(LocBindings.Loc(new TextBlock
        {
            Text = "加载中…",
            FontSize = 12,
            Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Center,
        }));
        return panel;
    }

    private static EmptyStateView BuildEmptyView(Func<string> title)
        => LocBindings.Bind(new EmptyStateView { IconWidth = 130 }, EmptyStateView.TitleProperty, title);

    private Grid BuildList(FilesViewModel vm)
    {
        // The header takes the Auto row and the scrolling body the star row.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        _listRoot = root;
        var header = BuildListHeader(vm); _listHeader = header;
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        // One panel holds the virtual lines and the marquee overlay; its transparent
        // background keeps empty space hit-testable for the marquee.
        _contentLines = new Panel();
        _contentPadding = default;
        var space = new Panel { Background = Brushes.Transparent };
        space.Children.Add(_contentLines);
        _marqueeVisual = BuildMarqueeVisual();
        space.Children.Add(_marqueeVisual);
        _marqueeSpace = space;
        _contentSpace = space;

        var scroll = new ScrollViewer { Content = space };
        _contentScroll = scroll;
        // Registering before the PropertyChanged handler is attached makes the key active before
        // any offset event arrives.
        RegisterDirectoryScroll(scroll, vm);
        scroll.PropertyChanged += (_, args) =>
        {
            if (args.Property == ScrollViewer.ViewportProperty && args.NewValue is Size size)
            {
                // MinHeight keeps the marquee surface as tall as the viewport even when there are
                // only a few rows.
                space.MinHeight = size.Height;
                _contentViewport = size.Height;
                UpdateContentWindow(vm);
                TryRestoreDirectoryScrollIfPending();
            }
            else if (args.Property == ScrollViewer.OffsetProperty && args.NewValue is Avalonia.Vector offset)
            {
                _contentOffset = offset.Y;
                RecordDirectoryScrollOffset(offset.Y);
                UpdateContentWindow(vm);
            }
            else if (args.Property == ScrollViewer.ExtentProperty)
                TryRestoreDirectoryScrollIfPending();
        };
        AttachMarquee(space, vm);

        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);
        // Forced so the lines are realized right away. _contentViewport is not reset by
        // RebuildContent, so the previous height serves until layout reports the new viewport.
        UpdateContentWindow(vm, force: true);
        return root;
    }

    private void QueueListHeaderRefresh()
    {
        // The flag merges repeated requests into one Background post until that post runs.
        if (_listHeaderRefreshQueued || _listRoot is not { } requestedRoot) return;
        _listHeaderRefreshQueued = true;
        // The list root and view model may change before this queued turn runs;
        // only swap the header when the same list is still shown.
        Dispatcher.UIThread.Post(() =>
        {
            _listHeaderRefreshQueued = false;
            if (!ReferenceEquals(_listRoot, requestedRoot) || _listHeader is not { } currentHeader
                || Vm is not { ViewMode: FilesViewModel.FileViewMode.List } vm) return;
            var index = requestedRoot.Children.IndexOf(currentHeader);
            if (index < 0) return;
            // Cleared so the field no longer refers to a control inside the header being removed.
            _headerDetailExpandButton = null;
            var replacement = BuildListHeader(vm);
            Grid.SetRow(replacement, 0);
            requestedRoot.Children.RemoveAt(index);
            // The replacement goes in at the same child index, so the Grid's child order is
            // unchanged.
            requestedRoot.Children.Insert(index, replacement);
            _listHeader = replacement;
            RefreshDetailSidebar();
        }, DispatcherPriority.Background);
    }

    // Updates live thumbnail reload tokens without rebuilding the content.
    private void RefreshVisibleThumbnailReloadTokens()
    {
        // Sets the current token on each realized thumbnail host that is a CachedThumbImage and on
        // every CachedThumbImage nested inside it.
        if (Vm is not { } vm) return;
        // Update both the thumbnail host itself and any thumbnails nested inside it.
        foreach (var visual in _thumbVisuals.Values)
        {
            if (visual is CachedThumbImage host) host.ReloadToken = vm.ThumbnailReloadToken;
            foreach (var cached in visual.GetVisualDescendants().OfType<CachedThumbImage>())
                cached.ReloadToken = vm.ThumbnailReloadToken;
        }
    }

    // Virtualized line management: only the lines touching the viewport plus a buffer
    // are realized. Scroll updates keep unchanged lines and only add or remove lines at
    // the edges; a forced rebuild discards all realized lines and their per-item maps.
    private void UpdateContentWindow(FilesViewModel vm, bool force = false)
    {
        if (_contentLines is not { } lines || _contentSpace is not { } space) return;
        var isGrid = vm.ViewMode == FilesViewModel.FileViewMode.Grid;
        var columns = Math.Max(1, _gridColumns);
        var lineHeight = isGrid ? GridCellHeight : ListRowHeight;
        // Grid lines are rounded up: 23 items in 5 columns give (23 + 4) / 5 = 5 lines.
        var lineCount = isGrid
            ? (vm.Items.Count + columns - 1) / columns
            : vm.Items.Count;
        // The full height covers every item, so the extent is right even though only some lines
        // are realized.
        space.Height = lineCount * lineHeight + _contentPadding.Top + _contentPadding.Bottom;
        var itemsPerLine = isGrid ? columns : 1;
        var window = FilesVirtualWindow.Compute(
            lineCount, _contentOffset, _contentViewport, lineHeight,
            FilesVirtualWindow.BufferLinesFor(lineHeight));
        // No offset change while lines stay complete -> nothing rebuilds; at most refill a stale partial grid line.
        if (!force && window == _window)
        {
            RefillStalePartialLine(vm, lines, isGrid, columns, lineHeight);
            TriggerLoadMoreIfNeeded(vm, window, itemsPerLine);
            return;
        }
        var previous = _window;
        _window = window;
        lines.Margin = _contentPadding;
        // The kept range is the overlap of the old and new windows. For example, old 10–30 and new
        // 15–35 keep 15–30: 5 lines go from the front, none from the back, and 30–35 are appended.
        var keepFirst = Math.Max(previous.First, window.First);
        var keepLast = Math.Min(previous.Last, window.Last);
        // Edge shifting needs realized children and id lists that both match the old window's
        // count. AppendLine skips lines it cannot build, so the counts can differ, and then a full
        // rebuild is used.
        var directionalShift = _windowLineIds.Count == previous.Count && lines.Children.Count == previous.Count;
        // keepFirst >= keepLast means the windows do not overlap, as after a large jump.
        if (force || !directionalShift || keepFirst >= keepLast)
        {
            lines.Children.Clear();
            _windowLineIds.Clear();
            _rowVisuals.Clear();
            _checkboxVisuals.Clear();
            _thumbVisuals.Clear();
            _rowActionBackdrops.Clear();
            _gridCellFrames.Clear();
            for (var line = window.First; line < window.Last; line++)
                AppendLine(vm, lines, line, isGrid, columns, lineHeight);
            TriggerLoadMoreIfNeeded(vm, window, itemsPerLine);
            return;
        }
        for (var removedLeadings = keepFirst - previous.First; removedLeadings > 0; removedLeadings--)
            RemoveLineAt(lines, 0);
        for (var removedTrailings = previous.Last - keepLast; removedTrailings > 0; removedTrailings--)
            RemoveLineAt(lines, lines.Children.Count - 1);
        // Walks downward while inserting at index 0, so the final child order stays ascending.
        for (var line = keepFirst - 1; line >= window.First; line--)
            InsertLine(vm, lines, 0, line, isGrid, columns, lineHeight);
        for (var line = keepLast; line < window.Last; line++)
            AppendLine(vm, lines, line, isGrid, columns, lineHeight);
        RefillStalePartialLine(vm, lines, isGrid, columns, lineHeight);
        TriggerLoadMoreIfNeeded(vm, window, itemsPerLine);
    }

    // Rebuilds a partially filled grid line whose item count has changed.
    private void RefillStalePartialLine(FilesViewModel vm, Panel lines, bool grid, int columns, double lineHeight)
    {
        // Full lines cannot change, so only lines with fewer ids than columns are checked. With 23
        // items in 5 columns the last line has 3 ids; once 25 items are loaded it has 5, so it is
        // rebuilt at the same index.
        if (!grid || _windowLineIds.Count != lines.Children.Count) return;
        for (var i = 0; i < _windowLineIds.Count; i++)
        {
            if (_windowLineIds[i].Count >= columns) continue;
            var line = _window.First + i;
            if (LineItemIds(vm, line, grid, columns).Count != _windowLineIds[i].Count)
            {
                RemoveLineAt(lines, i);
                InsertLine(vm, lines, i, line, grid, columns, lineHeight);
            }
        }
    }

    // Item ids on one line: one per list row, up to the column count per grid line.
    private static List<string> LineItemIds(FilesViewModel vm, int line, bool grid, int columns)
    {
        // A list line past the end yields an empty id list.
        if (!grid) return line < vm.Items.Count ? [vm.Items[line].Id] : new List<string>();

        var first = line * columns;
        var end = Math.Min(first + columns, vm.Items.Count);
        // Math.Max keeps the capacity from going negative when the line starts past the last item.
        var ids = new List<string>(Math.Max(0, end - first));
        for (var offset = first; offset < end; offset++) ids.Add(vm.Items[offset].Id);
        return ids;
    }

    // A line's view: a grid line is a row of column cells, a list line is one row.
    private Control? BuildLine(FilesViewModel vm, int line, bool grid, int columns)
        => grid
            ? BuildGridLine(vm, line, columns)
            : line < vm.Items.Count ? BuildListRow(vm, vm.Items[line]) : null;

    // Places a line at its fixed offset from the top.
    private static void PositionLine(Control control, int line, double lineHeight)
    {
        control.VerticalAlignment = VerticalAlignment.Top;
        control.Margin = new Thickness(0, line * lineHeight, 0, 0);
    }

    private void AppendLine(FilesViewModel vm, Panel lines, int line, bool grid, int columns, double lineHeight)
    {
        var control = BuildLine(vm, line, grid, columns);
        if (control is null) return;
        PositionLine(control, line, lineHeight);
        lines.Children.Add(control);
        _windowLineIds.Add(LineItemIds(vm, line, grid, columns));
    }

    private void InsertLine(FilesViewModel vm, Panel lines, int index, int line, bool grid, int columns, double lineHeight)
    {
        var control = BuildLine(vm, line, grid, columns);
        if (control is null) return;
        PositionLine(control, line, lineHeight);
        lines.Children.Insert(index, control);
        _windowLineIds.Insert(index, LineItemIds(vm, line, grid, columns));
    }

    // Removing a line drops its visual/geometry entries so no dangling per-item maps accumulate.
    private void RemoveLineAt(Panel lines, int index)
    {
        // An out-of-range index is ignored, leaving both collections unchanged.
        if (index < 0 || index >= lines.Children.Count || index >= _windowLineIds.Count) return;
        foreach (var id in _windowLineIds[index])
        {
            // Clears the folder drop target when that item leaves the realized window.
            if (string.Equals(_internalFolderDropTargetId, id, StringComparison.Ordinal))
                _internalFolderDropTargetId = null;
            _rowVisuals.Remove(id);
            _checkboxVisuals.Remove(id);
            _thumbVisuals.Remove(id);
            _rowActionBackdrops.Remove(id);
            _gridCellFrames.Remove(id);
        }
        _windowLineIds.RemoveAt(index);
        lines.Children.RemoveAt(index);
    }

    private static void TriggerLoadMoreIfNeeded(FilesViewModel vm, VirtualWindow window, int itemsPerLine)
    {
        // ShouldLoadMore decides from the window and item count. An empty list never requests
        // more, and the returned task is not awaited.
        if (FilesVirtualWindow.ShouldLoadMore(window, vm.Items.Count, itemsPerLine) && vm.Items.Count > 0)
            _ = vm.LoadMoreIfNeededAsync();
    }
}
