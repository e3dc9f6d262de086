/*
 * Handles the batch rename view's events: dragging token chips to reorder them, plus clicks on the
 * action bar, the history list and its rows. A token drag starts in OnPointerMoved, which stores
 * the dragging rule id and token on ujl. OnDragEnter and OnDragOver on the other chips read those
 * fields. OnDragOver writes the new order into the rule's "rename_str" config as a comma-joined
 * string and moves the chip buttons while the pointer is still moving. The finally block clears
 * the drag state and pairs each successful PlatformDragSessionGate.TryEnter with one Exit.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform;
using System;

namespace Talrovik.Desktop.Features.Files;

public partial class BatchRenameView
{
    private sealed partial class TokenChipContext
    {
        internal void OnDragOver(object? sender, DragEventArgs args)
        {
            // If ujl refuses this reorder, the effect is set to None and the tokens and chips are
            // left unchanged.
            if (!ujl.CanReorderToken(index, ruleId, token))
            {
                args.DragEffects = DragDropEffects.None;
                return;
            }
            // The reorder happens on every drag-over, so the config and the chips follow the
            // pointer live, and OnDrop only has to confirm the effect.
            var reordered = MoveToken(ujl.ReadTokens(index), ujl._draggingToken!, token);
            ujl.SetConfig(index, "rename_str", new RuleConfigValue.StringVariant(string.Join(",", reordered)));
            ReorderTokenChips(nameBox, chipButtons, reordered);
            args.DragEffects = DragDropEffects.Move;
            args.Handled = true;
        }

        internal void OnDrop(object? sender, DragEventArgs args)
        {
            // Drop does not change the token order again; it only reports Move and marks the event
            // handled when the reorder is allowed.
            args.DragEffects = ujl.CanReorderToken(index, ruleId, token) ? DragDropEffects.Move : DragDropEffects.None;
            args.Handled = args.DragEffects == DragDropEffects.Move;
        }

        internal void OnDragEnter(object? sender, DragEventArgs args)
        {
            // Only a drag that started from a chip of this same rule is accepted on enter.
            args.DragEffects = ujl._draggingTokenRuleId == ruleId
                ? DragDropEffects.Move
                : DragDropEffects.None;
            args.Handled = args.DragEffects == DragDropEffects.Move;
        }

        internal async void OnPointerMoved(object? sender, PointerEventArgs args)
        {
            // A drag starts only while the left button is held, no token is already dragging, this
            // gesture has not started one yet, the rule id is set, and the movement gate has been
            // exceeded.
            if (!args.GetCurrentPoint(chip).Properties.IsLeftButtonPressed ||
                ujl._draggingToken is not null || ujl._tokenDragStartedForGesture ||
                ruleId == Guid.Empty || !ujl._tokenDragGate.Exceeded(args))
                return;
            // This flag is set before the platform gate is tried, so later moves in the same
            // gesture do not retry even when the gate refuses.
            ujl._tokenDragStartedForGesture = true;
            if (!PlatformDragSessionGate.TryEnter())
            {
                ujl._tokenDragGate.Reset();
                ujl._tokenDragPointerPressed = null;
                return;
            }
            var pointer = ujl._tokenDragPointerPressed;
            // The gate was entered above, so it must be exited before returning when no pressed
            // pointer was recorded.
            if (pointer is null)
            {
                PlatformDragSessionGate.Exit();
                return;
            }
            ujl._draggingTokenRuleId = ruleId;
            ujl._draggingToken = token;
            ujl.LastStartedTokenDrag = token;
            try
            {
                using (var data = new DataTransfer())
                {
                    data.Add(DataTransferItem.Create(DataFormat.Text, token));
                    await DragDrop.DoDragDropAsync(pointer, data, DragDropEffects.Move);
                }
            }
            catch (Exception ex)
            {
                CrashLog.Record("批量重命名 token 拖动", ex);
            }
            finally
            {
                // The drag state is cleared and the gate exited whether the drag finished or
                // threw; _tokenDragStartedForGesture is not reset here.
                ujl._draggingTokenRuleId = null;
                ujl._draggingToken = null;
                ujl._tokenDragGate.Reset();
                ujl._tokenDragPointerPressed = null;
                PlatformDragSessionGate.Exit();
            }
        }
    }

    private sealed class ActionBarContext
    {
        public BatchRenameViewModel vm = null!;
        public BatchRenameView view = null!;

        /// <summary>
        /// The text shows the selected restore count in history mode, and a fixed message
        /// otherwise.
        /// </summary>
        internal string SummaryText()
            => vm.ShowsHistory ? L.F("已选择 {0} 条恢复记录", vm.SelectedHistoryCount) : L.T("将应用到所选项目");

        internal void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            view.OnCancel?.Invoke();
        }

        internal async void OnRestoreClick(object? sender, RoutedEventArgs e)
        {
            await UiAsyncGuard.RunAsync("恢复批量重命名历史", async () =>
            {
                var count = await vm.RestoreSelectedHistoryAsync();
                // OnRestored fires only when the view model returns a count; a null result raises
                // nothing.
                if (count is { } restored) view.OnRestored?.Invoke(restored);
            });
        }

        internal async void OnSubmitClick(object? sender, RoutedEventArgs e)
        {
            await UiAsyncGuard.RunAsync("提交批量重命名", async () =>
            {
                // OnFinished fires only when SubmitAsync returns a non-null result.
                if (await vm.SubmitAsync() is { } applied) view.OnFinished?.Invoke(applied);
            });
        }
    }

    private sealed class HistoryListContext
    {
        public BatchRenameViewModel vm = null!;
        public BatchRenameView view = null!;

        internal void OnBackClick(object? sender, RoutedEventArgs e)
        {
            vm.ShowsHistory = false;
        }

        internal void OnReloadClick(object? sender, RoutedEventArgs e)
        {
            // The load is started without being awaited.
            vm.LoadHistoryAsync(false);
        }

        internal Control BuildRow(int index)
        {
            var panel = new Panel();
            // Each history row is built by the view and placed inside a new Panel.
            panel.Children.Add(view.BuildHistoryRow(vm, vm.HistoryItems[index]));
            return panel;
        }
    }

    private sealed class HistoryRowContext
    {
        public BatchRenameViewModel vm = null!;
        public RenameHistoryEntry entry = null!;

        internal void OnRowClick(object? sender, RoutedEventArgs e)
        {
            vm.ToggleHistorySelection(entry);
        }
    }
}
