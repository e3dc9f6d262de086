/*
 * Nested helper classes of FilesView keep per-control state in their primary constructors and
 * expose methods that are wired up as event handlers. They cover breadcrumb drop targets,
 * breadcrumb subfolder flyouts that fill themselves on demand, and hover, selection and opening
 * for list rows and grid cells. They also pin a row's actions while its menu is open, run
 * rubber-band marquee selection, and arm a row drag. State that several classes share lives on the
 * FilesView instance reached through viewRef, such as _pinnedRowActions, _rowVisuals,
 * _gridCellFrames and the _marquee fields. Marquee selection depends on order: Pressed records the
 * start, Moved activates and updates it, and Released or a buttonless move finishes it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Files.Virtualization;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

public partial class FilesView : UserControl
{
    private sealed partial class CrumbDropBehavior
    {
        public void DragOver(object? sender, DragEventArgs args)
        {
            // The drag counts as accepted only when the transferred text decodes to a non-null
            // crumb payload. Any other drag gets DragDropEffects.None and is left unhandled.
            var accepted = DecodeCrumbDrag(args.DataTransfer.TryGetText()) is not null;
            args.DragEffects = accepted ? DragDropEffects.Move : DragDropEffects.None;
            if (accepted)
            {
                // Accepted drags are marked handled, and the crumb wrapper is highlighted with a
                // hover background and a one-pixel brand border.
                args.Handled = true;
                wrapper.Background = vin.Brush("X115.ActionHoverBg");
                wrapper.BorderBrush = vin.Brush("X115.Brand");
                wrapper.BorderThickness = new Thickness(1);
                // The count shown comes from the view model's DraggingIds rather than the decoded
                // payload. When it is zero the hint is not made visible.
                var count = vm.DraggingIds.Count;
                if (count > 0)
                {
                    hintText.Text = L.F("移动{0}个文件到 {1}", count, targetName);
                    hint.IsVisible = true;
                }
            }
        }

        public void DragLeave(object? sender, RoutedEventArgs _)
        {
            // These lines undo what DragOver set, except the border brush, which stays but cannot
            // be seen once the thickness is zero.
            wrapper.Background = Brushes.Transparent;
            wrapper.BorderThickness = default;
            hint.IsVisible = false;
        }

        public void Drop(object? sender, DragEventArgs args)
        {
            // Visuals are cleared before decoding, so the highlight goes away even when the
            // payload does not decode and no move is requested.
            wrapper.Background = Brushes.Transparent;
            wrapper.BorderThickness = default;
            hint.IsVisible = false;
            var value = DecodeCrumbDrag(args.DataTransfer.TryGetText());
            if (value is not null)
            {
                // The decoded ids and their source directories are moved into this crumb's
                // targetId, and targetName is passed along with them.
                vm.RequestMoveToPath(value.Ids, targetId, targetName, value.SourceDirectoryIds);
                args.Handled = true;
            }
        }
    }

    /// <summary>
    /// Drives the chevron next to a breadcrumb node, whose flyout lists that node's subfolders. The
    /// open flag tracks whether the flyout is showing.
    /// </summary>
    private sealed class BreadcrumbSubfolderBehavior(FilesView viewRef, Border hit, ClientIcon icon, X115Flyout flyout, FilesViewModel vm, BreadcrumbNode parentNode, string highlightId)
    {
        private bool open;

        public void SetActive(bool active)
        {
            // Colour and background follow the active argument, but rotation follows only open. A
            // hovered chevron on a closed flyout is highlighted but not rotated, while an open one
            // turns 90 degrees.
            icon.Foreground = viewRef.Brush(active ? "X115.Brand" : "X115.CrumbSep");
            hit.Background = active ? viewRef.Brush("X115.BtnHoverBg") : Brushes.Transparent;
            icon.RenderTransform = open ? new RotateTransform(90) : null;
        }

        public void PointerEnter(object? sender, PointerEventArgs _)
        {
            SetActive(true);
        }

        public void PointerLeave(object? sender, PointerEventArgs _)
        {
            // On leave the highlight falls back to the open flag, so the chevron stays highlighted
            // while its flyout is shown.
            SetActive(open);
        }

        public void Opened(object? sender, System.EventArgs _)
        {
            open = true;
            SetActive(true);
            // The list is rebuilt on every open so it reflects the current subfolders. The hide
            // callback lets a row close the flyout when it navigates.
            flyout.Content = viewRef.BuildSubfolderList(vm, parentNode.Id, highlightId, () => flyout.Hide());
        }

        public void Closed(object? sender, System.EventArgs _)
        {
            open = false;
            SetActive(false);
        }
    }

    private sealed class SubfolderPopulateBehavior(Panel host, FilesViewModel vm, string parentId, FilesView viewRef, string highlightId, System.Action dismiss)
    {
        public void SetContent(Control content)
        {
            // Clearing before adding keeps exactly one child in host, so each state (spinner,
            // error, empty or list) replaces the previous one.
            host.Children.Clear();
            host.Children.Add(content);
        }

        public void Refresh()
        {
            SetContent(new LoadingSpinner { Margin = new Thickness(20), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        }

        public void RetryClick(object? sender, RoutedEventArgs _)
        {
            Populate();
        }

        /// <summary>
        /// The spinner is shown first, then the load is awaited with ConfigureAwait(true) so the
        /// host is changed back on the captured UI context. One of three outcomes then replaces the
        /// spinner.
        /// </summary>
        public async void Populate()
        {
            Refresh();
            IReadOnlyList<FileItem> items;
            try
            {
                items = await vm.SubfoldersAsync(parentId).ConfigureAwait(true);
            }
            catch
            {
                // Any exception from the load swaps the spinner for a message and a retry button.
                // The retry calls Populate again, which shows the spinner again before reloading.
                var retry = new StackPanel
                {
                    Spacing = 8,
                    Margin = new Thickness(16),
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                };
                retry.Children.Add(viewRef.Text("加载失败", 12, "X115.TextSub", FontWeight.Normal).Loc());
                var retryButton = PlainButton(viewRef.Text("重新加载", 12, "X115.Brand", FontWeight.Normal).Loc(), null);
                retryButton.Click += RetryClick;
                retry.Children.Add(retryButton);

                SetContent(retry);
                return;
            }

            // An empty result shows a centred message instead of an empty scroll area.
            if (items.Count == 0)
            {
                var empty = viewRef.Text("无子文件夹", 12, "X115.TextSub", FontWeight.Normal).Loc();
                empty.Margin = new Thickness(16);
                empty.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                SetContent(empty);
                return;
            }

            var list = new StackPanel { Spacing = 0 };
            foreach (var item in items)
            {
                // Only the row whose Id equals highlightId is flagged as current. For example,
                // with highlightId "b" among "a", "b" and "c", only the second row is flagged.
                list.Children.Add(viewRef.BuildSubfolderRow(vm, item, item.Id == highlightId, dismiss));
            }

            // Width is fixed at 220 and height is capped at 360, so long lists scroll vertically.
            // Horizontal scrolling is disabled, so long names cannot widen the flyout.
            var scroll = new ScrollViewer { Width = 220, MaxHeight = 360, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, Content = list };

            SetContent(scroll);
        }
    }

    private sealed class SubfolderRowHoverBehavior(bool isCurrent, Border container, FilesView viewRef, System.Action dismiss, FilesViewModel vm, FileItem folder)
    {
        public void Enter(object? sender, PointerEventArgs _)
        {
            // The current folder's row keeps its own background, so hover neither tints nor clears
            // it.
            if (!isCurrent)
            {
                container.Background = viewRef.Brush("X115.BtnHoverBg");
            }
        }

        public void Leave(object? sender, PointerEventArgs _)
        {
            if (!isCurrent)
            {
                container.Background = Brushes.Transparent;
            }
        }

        public void Pressed(object? sender, PointerPressedEventArgs args)
        {
            // The press is marked handled and the flyout is dismissed before navigating. The
            // navigation task is started and not awaited.
            args.Handled = true;
            dismiss();
            _ = vm.OpenDirectoryAsync(folder.Id);
        }
    }

    private sealed class HistoryMessageState(FilesViewModel.HistoryKind kind)
    {
        public string Text()
        {
            // The hint text is looked up from the captured kind each time it is requested.
            return HistoryEmptyHint(kind);
        }
    }

    private sealed class TimeColumnMenuState(FilesView viewRef, FilesViewModel vm)
    {
        /// <summary>
        /// One state instance is shared by every option button of the time-column menu, giving each
        /// access to the view and the view model.
        /// </summary>
        public FilesView _viewRef = viewRef;
        public FilesViewModel _vm = vm;
    }

    private sealed class TimeColumnMenuOptionButton(TimeColumnMenuState state, Avalonia.Controls.Button button, FilesViewModel.FileTimeColumn captured)
    {
        public void MenuOptionPointerEnter(object? sender, PointerEventArgs _)
        {
            button.Background = state._viewRef.Brush("X115.BtnHoverBg");
        }

        public void MenuOptionPointerLeave(object? sender, PointerEventArgs _)
        {
            button.Background = Brushes.Transparent;
        }

        public void Click(object? sender, RoutedEventArgs _)
        {
            // The null-conditional call means a missing flyout host is skipped. The column change
            // is then started without awaiting it.
            var flyout = state._viewRef.menuButtonFlyoutHost;
            flyout?.Hide();
            _ = state._vm.SelectTimeColumnAsync(captured);
        }
    }

    private sealed class ListRowBehavior(FilesViewModel vm, FileItem item, FilesView viewRef, Border container, Border hoverActions)
    {
        public string ReviewStatus()
        {
            // A null review label is turned into an empty string so bindings always get text.
            return ReviewStatusLabel(item) ?? string.Empty;
        }

        public void ToggleSelection()
        {
            vm.ToggleCheckboxSelection(item);
        }

        public void ShowRemarkEditor(object? sender, RoutedEventArgs args)
        {
            args.Handled = true;
            viewRef.ShowRemarkEditor(vm, item);
        }

        public void LocationClick(object? sender, RoutedEventArgs args)
        {
            args.Handled = true;
            _ = vm.OpenDirectoryAsync(item.ParentId);
        }

        public void PointerEnter(object? sender, PointerEventArgs _)
        {
            // Selected rows keep their selection background, so only unselected rows get the hover
            // tint. The hover actions are shown in either case.
            if (!vm.Selection.Contains(item.Id))
            {
                container.Background = viewRef.Brush("X115.RowHoverBg");
            }

            hoverActions.IsVisible = true;
        }

        public void PointerLeave(object? sender, PointerEventArgs _)
        {
            // When _pinnedRowActions refers to this row's hoverActions border, which
            // MoreFlyoutBehavior sets while its menu is open, leaving the row changes nothing.
            // This keeps the actions visible under the open menu.
            if (ReferenceEquals(hoverActions, viewRef._pinnedRowActions))
            {
                return;
            }

            if (!vm.Selection.Contains(item.Id))
            {
                container.Background = Brushes.Transparent;
            }

            hoverActions.IsVisible = false;
        }

        public void ListTapped(object? sender, TappedEventArgs args)
        {
            // Taps that start inside a button in the row are ignored, so pressing an action button
            // does not also change the selection.
            if (FromChildButton(args.Source!, container))
            {
                return;
            }

            // The item is passed with whether Shift and the command modifier were held, and the
            // view then takes focus.
            vm.ToggleSelect(item, HasShift(args.KeyModifiers), HasCommand(args.KeyModifiers));
            viewRef.Focus();
        }

        public void DoubleTapped(object? sender, TappedEventArgs _)
        {
            viewRef.OpenItem(vm, item);
        }
    }

    private sealed class ListLocationLabelBehavior(TextBlock locLabel)
    {
        public void Enter(object? sender, PointerEventArgs _)
        {
            locLabel.TextDecorations = TextDecorations.Underline;
        }

        public void Leave(object? sender, PointerEventArgs _)
        {
            locLabel.TextDecorations = null;
        }
    }

    private sealed class MoreFlyoutBehavior(FilesView viewRef, FilesViewModel vm, FileItem item, Border? backdropRef, MenuFlyout moreFlyout)
    {
        public void Download()
        {
            viewRef.Download(vm, [item]);
        }

        public void Share()
        {
            viewRef.ShowShareDialog(vm, [item]);
        }

        public void Rename()
        {
            viewRef.ShowRenameDialog(vm, item);
        }

        public void Opened(object? sender, System.EventArgs _)
        {
            // Opening pins this backdrop on the view, which makes the row's PointerLeave keep it
            // visible.
            viewRef._pinnedRowActions = backdropRef;
            if (backdropRef is { } backdrop)
            {
                backdrop.IsVisible = true;
            }
        }

        public void Closed(object? sender, System.EventArgs _)
        {
            // The pin is cleared only if it still refers to this backdrop, so a flyout that pinned
            // another row afterwards is not undone.
            if (ReferenceEquals(viewRef._pinnedRowActions, backdropRef))
            {
                viewRef._pinnedRowActions = null;
            }

            // If the pointer is still over the row, the row's own hover handlers keep control.
            // Otherwise the background returns to the selected brush or transparent and the
            // backdrop is hidden. A row missing from _rowVisuals is left untouched.
            if (viewRef._rowVisuals.TryGetValue(item.Id, out var container) && !container.IsPointerOver)
            {
                container.Background = vm.Selection.Contains(item.Id) ? viewRef.Brush("X115.ActiveBg") : Brushes.Transparent;
                if (backdropRef is { } backdrop)
                {
                    backdrop.IsVisible = false;
                }
            }
        }

        public void Pressed(object? sender, PointerPressedEventArgs args)
        {
            // The menu entries are rebuilt from the item on every press, so they match its current
            // state.
            viewRef.FillOperationEntries(moreFlyout.Items, vm, item);
        }
    }

    private sealed class ActionButtonPointerState(FilesView viewRef, Avalonia.Controls.Button button, bool danger, ClientIcon icon, System.Action action)
    {
        public void PointerEnter(object? sender, PointerEventArgs _)
        {
            // The danger flag switches both the hover background and the icon to the danger brush
            // keys.
            button.Background = viewRef.Brush(danger ? "X115F.DangerHoverBg" : "X115.ActionHoverBg");
            icon.Foreground = viewRef.Brush(danger ? "X115F.DangerAction" : "X115.Brand");
        }

        public void PointerLeave(object? sender, PointerEventArgs _)
        {
            button.Background = Brushes.Transparent;
            icon.Foreground = viewRef.Brush("X115.IconBtn");
        }

        public void Click(object? sender, RoutedEventArgs args)
        {
            args.Handled = true;
            action();
        }
    }

    private sealed class RowContextMenuState(FilesView viewRef, ContextMenu menu, FilesViewModel vm, FileItem item)
    {
        public void ContextRequested(object? sender, ContextRequestedEventArgs _)
        {
            // The context menu's entries are filled from the item each time the menu is requested.
            viewRef.FillOperationEntries(menu.Items, vm, item);
        }
    }

    private sealed class GridCellBehavior(
        FilesView viewRef,
        FilesViewModel vm,
        FileItem item,
        Border cell,
        Panel cellBody)
    {
        /// <summary>
        /// The actions border is created lazily on first hover and added to cellBody only once.
        /// Later calls return the same instance.
        /// </summary>
        private Border? gridActions;

        public string StatusLabel()
        {
            return ReviewStatusLabel(item) ?? string.Empty;
        }

        public Border CreateActions()
        {
            if (gridActions is null)
            {
                gridActions = viewRef.BuildGridHoverActions(vm, item);
                cellBody.Children.Add(gridActions);
            }

            return gridActions;
        }

        /// <summary>
        /// Records the cell's rectangle in marquee-space coordinates, keyed by item Id, for later
        /// hit-testing. This is skipped when there is no marquee space, when the cell has no width
        /// yet, or when the point cannot be translated. For example, a 160×180 cell at (40,120) is
        /// stored as (40,120,160,180).
        /// </summary>
        public void Loaded(object? sender, System.EventArgs _)
        {
            var space = viewRef._marqueeSpace;
            if (space is null || cell.Bounds.Width <= 0)
            {
                return;
            }

            var origin = cell.TranslatePoint(default, space);
            if (origin is { } point)
            {
                viewRef._gridCellFrames[item.Id] = new MarqueeRect(point.X, point.Y, cell.Bounds.Width, cell.Bounds.Height);
            }
        }

        public void PointerEnter(object? sender, PointerEventArgs _)
        {
            if (!vm.Selection.Contains(item.Id))
            {
                cell.Background = viewRef.Brush("X115.GridHoverBg");
            }

            CreateActions().IsVisible = true;
        }

        public void PointerLeave(object? sender, PointerEventArgs _)
        {
            if (!vm.Selection.Contains(item.Id))
            {
                cell.Background = Brushes.Transparent;
            }

            // The actions border is hidden only if a hover has already created it.
            if (gridActions is not null)
            {
                gridActions.IsVisible = false;
            }
        }

        public void Tapped(object? sender, TappedEventArgs args)
        {
            if (FromChildButton(args.Source!, cell))
            {
                return;
            }

            vm.ToggleSelect(item, HasShift(args.KeyModifiers), HasCommand(args.KeyModifiers));
            viewRef.Focus();
        }

        public void DoubleTapped(object? sender, TappedEventArgs _)
        {
            viewRef.OpenItem(vm, item);
        }
    }

    /// <summary>
    /// Runs rubber-band selection over space. Its progress is kept in the view's _marqueeStart,
    /// _marqueePressed, _marqueeActive, _marqueeBase and _marqueePointer fields.
    /// </summary>
    private sealed class MarqueeBehavior(FilesView viewRef, Panel space, FilesViewModel vm)
    {
        public void Pressed(object? sender, PointerPressedEventArgs args)
        {
            // Only a left-button press arms the marquee. It records the start point and selects
            // nothing yet.
            if (!args.GetCurrentPoint(space).Properties.IsLeftButtonPressed)
            {
                return;
            }

            viewRef._marqueeStart = args.GetPosition(space);
            viewRef._marqueePressed = true;
            viewRef._marqueeActive = false;
        }

        public void Moved(object? sender, PointerEventArgs args)
        {
            if (!viewRef._marqueePressed)
            {
                return;
            }

            // A move that arrives with the left button no longer down finishes the marquee here,
            // in case no release reaches this handler.
            if (!args.GetCurrentPoint(space).Properties.IsLeftButtonPressed)
            {
                viewRef.FinishMarquee(vm);
                return;
            }

            var pointer = args.GetPosition(space);
            if (!viewRef._marqueeActive)
            {
                // Movement under MarqueeThreshold on both axes is ignored. Exceeding it on either
                // axis activates the marquee.
                if (Math.Abs(pointer.X - viewRef._marqueeStart.X) < MarqueeThreshold && Math.Abs(pointer.Y - viewRef._marqueeStart.Y) < MarqueeThreshold)
                {
                    return;
                }

                var append = HasCommand(args.KeyModifiers);
                // With the command modifier held, the base set is an ordinal copy of the current
                // selection, so the marquee adds to it. Otherwise the base is empty and any
                // existing selection is cleared.
                viewRef._marqueeBase = append ? new HashSet<string>(vm.Selection, StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
                viewRef._marqueeActive = true;
                // Capturing the pointer keeps moves and the release coming to space even when the
                // pointer leaves it, and auto-scroll starts here.
                args.Pointer.Capture(space);
                viewRef.StartMarqueeAutoScroll(vm);
                if (!append && vm.Selection.Count > 0)
                {
                    vm.ClearSelection();
                }
            }

            viewRef._marqueePointer = pointer;
            // The rectangle spans from the start point to the current pointer. Each move first
            // previews the selection, then redraws the visual.
            var rect = MarqueeSelection.Rect(viewRef._marqueeStart.X, viewRef._marqueeStart.Y, pointer.X, pointer.Y);
            viewRef.PreviewMarquee(vm, rect);
            viewRef.ShowMarqueeVisual(rect);
        }

        public void Released(object? sender, PointerReleasedEventArgs args)
        {
            if (!viewRef._marqueePressed)
            {
                return;
            }

            // Capture is released only when space holds it, so capture owned by another control is
            // left alone.
            if (ReferenceEquals(args.Pointer.Captured, space))
            {
                args.Pointer.Capture(null);
            }

            viewRef.FinishMarquee(vm);
        }

        public void Tapped(object? sender, TappedEventArgs args)
        {
            // Only a tap directly on the empty space clears the selection. Taps on rows or cells
            // have other sources.
            if (ReferenceEquals(args.Source, space))
            {
                vm.ClearSelection();
                viewRef.Focus();
            }
        }
    }

    private sealed partial class RowDragBehavior(Control? source, Control[] dragHandles, FilesView viewRef, FilesViewModel vm, FileItem item)
    {
        public bool IsDragHandle(object eventSource)
        {
            return FromDragHandle(eventSource, dragHandles);
        }

        public void Pressed(object? sender, PointerPressedEventArgs args)
        {
            // A press arms a row drag only when it is a left press, not on a child button, on a
            // drag handle, and no platform drag session is active.
            if (!args.GetCurrentPoint(source).Properties.IsLeftButtonPressed)
            {
                return;
            }

            // A press on a child button resets any marquee and stops here, so the button keeps the
            // gesture.
            if (FromChildButton(args.Source!, source!))
            {
                viewRef.ResetMarquee();
                return;
            }

            if (!IsDragHandle(args.Source!))
            {
                return;
            }

            // A press on a drag handle also resets the marquee, so a drag and a marquee never
            // start from the same press.
            viewRef.ResetMarquee();
            if (PlatformDragSessionGate.IsActive)
            {
                return;
            }

            viewRef._rowDragPointerPressed = args;
            // The press is kept on the view, and the per-gesture started flag is atomically set to
            // zero, so this press begins a fresh gesture.
            Interlocked.Exchange(ref _rowDragStartedForGesture, 0);
        }
    }
}
