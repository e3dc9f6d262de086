/*
 * Builds the per-rule settings forms of the batch rename view: sentence rows with number fields,
 * checkbox groups, option pickers, a CSV file picker and a token composer for composing a new
 * name. Each form reads and writes its rule's settings by rule index through SafeConfig,
 * SetConfig, ReadTokens and WriteTokens, and most clicks then call ApplyRulesToUi to rebuild the
 * rules UI. Closures stored in _ruleFormRefreshers let RefreshRuleForms push stored values back
 * into existing controls while _suppressRuleFormWriteback stops their change handlers from saving.
 * Token drags share fields (_draggingToken, _draggingTokenRuleId, the recorded press) between the
 * pointer handlers that start a drag and the drag-enter, drag-over and drop handlers on sibling
 * chips.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

public partial class BatchRenameView
{
    /// <summary>
    /// Lays out a sentence split into localized fragments around two number fields, stored under
    /// "from" and "to", each limited to 1..255 and defaulting to 1.
    /// </summary>
    private StackPanel BuildMoveStrForm(int index)
    {
        var stack = new StackPanel { Spacing = 12 };

        var fromRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        fromRow.Children.Add(LocBindings.Loc(Text("将第")));
        fromRow.Children.Add(BuildNumberField(index, "from", defaultValue: 1, min: 1, max: 255));
        fromRow.Children.Add(LocBindings.Loc(Text("位，")));
        stack.Children.Add(fromRow);

        var toRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        toRow.Children.Add(LocBindings.Loc(Text("移动到")));
        toRow.Children.Add(BuildNumberField(index, "to", defaultValue: 1, min: 1, max: 255));
        toRow.Children.Add(LocBindings.Loc(Text("位")));
        stack.Children.Add(toRow);

        return stack;
    }

    /// <summary>
    /// Adds one checkbox per option; a box shows checked when the stored int equals its value,
    /// checking it stores that value and unchecking it stores null.
    /// </summary>
    private StackPanel BuildSingleChoiceForm(int index, string key, (int, string)[] options)
    {
        var stack = new StackPanel { Spacing = 6 };
        foreach (var (value, label) in options)
        {
            var check = new CheckBox { Content = label, FontSize = 13 };
            // When nothing is stored, the null-propagated value compares unequal to every option,
            // so no box starts checked.
            check.IsChecked = SafeConfig(index, key)?.IntValue == value;
            var capturedValue = value;
            check.IsCheckedChanged += (_, _) =>
            {
                // Setting IsChecked from a refresher raises this event too; without this guard a
                // refresh would write values back into the config.
                if (_suppressRuleFormWriteback) return;
                SetConfig(index, key, check.IsChecked == true ? new RuleConfigValue.IntVariant(capturedValue) : null);
            };

            // The refresher recomputes the same equality as above, so a value changed elsewhere is
            // reflected without rebuilding the form.
            _ruleFormRefreshers.Add(() => check.IsChecked = SafeConfig(index, key)?.IntValue == capturedValue);
            stack.Children.Add(check);
        }
        return stack;
    }

    /// <summary>
    /// Compares the view model's rules with _builtRuleIds position by position, so a reorder counts
    /// as a change: built [A, B] against current [B, A] returns true at position 0. With no view
    /// model it reports no change.
    /// </summary>
    private bool RulesStructureChanged()
    {
        var model = Vm;
        if (model is null) return false;
        var rules = model.Rules;
        if (rules.Count != _builtRuleIds.Count) return true;
        for (var count = 0; count < rules.Count; count++)
            if (rules[count].Id != _builtRuleIds[count]) return true;
        return false;
    }

    /// <summary>
    /// Runs every refresher with writeback suppressed; the finally block clears the flag even if a
    /// refresher throws, so later user edits are still saved.
    /// </summary>
    private void RefreshRuleForms()
    {
        if (_ruleFormRefreshers.Count == 0) return;
        _suppressRuleFormWriteback = true;
        try { foreach (var refresher in _ruleFormRefreshers) refresher(); }
        finally { _suppressRuleFormWriteback = false; }
    }

    /// <summary>
    /// Level (1..3) and position pickers default to 1; the separator picker defaults to 0, which
    /// here is the "none" choice, with codes 1..5 for the characters.
    /// </summary>
    private StackPanel BuildAddParentForm(int index)
    {
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(BuildFormRow(L.T("文件夹层级"), BuildIntPicker(index, "level", 1,
            (1, L.T("父级")), (2, L.T("祖父级")), (3, L.T("曾祖父级")))));
        stack.Children.Add(BuildFormRow(L.T("添加位置"), BuildIntPicker(index, "position", 1,
            (1, L.T("名称之前")), (2, L.T("名称之后")))));
        stack.Children.Add(BuildFormRow(L.T("分隔符"), BuildIntPicker(index, "separator", 0,
            (0, L.T("无")), (1, L.T("破折号 -")), (2, L.T("句号 .")), (3, L.T("空格")), (4, L.T("下划线 _")), (5, L.T("顿号 、")))));
        return stack;
    }

    /// <summary>
    /// Unlike the parent form, the separator here has no "none" choice and defaults to code 1; the
    /// insert position is a number field limited to 1..255.
    /// </summary>
    private StackPanel BuildAddSeparatorForm(int index)
    {
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(BuildFormRow(L.T("分隔符"), BuildIntPicker(index, "separator", 1,
            (1, L.T("破折号 -")), (2, L.T("句号 .")), (3, L.T("空格")), (4, L.T("下划线 _")), (5, L.T("顿号 、")))));
        stack.Children.Add(BuildFormRow(L.T("插入位置"), BuildNumberField(index, "pos", defaultValue: 1, min: 1, max: 255)));
        return stack;
    }

    /// <summary>
    /// Stores the time source under "type" (default 1), then reuses the token composer with the
    /// AddTime token set.
    /// </summary>
    private StackPanel BuildAddTimeForm(int index)
    {
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(BuildFormRow(L.T("时间类型"), BuildIntPicker(index, "type", 1,
            (1, L.T("创建时间")), (2, L.T("最后修改时间")), (3, L.T("当前时间")))));
        stack.Children.Add(BuildTokenComposerForm(index, RenameRuleType.AddTime));
        return stack;
    }

    /// <summary>
    /// Shows the stored tokens as removable, draggable chips and, below, a pool of every available
    /// token except "歌名"; clicking a pool chip appends it. The pool lists "歌名" nowhere, so that
    /// token only appears when it is already stored.
    /// </summary>
    private StackPanel BuildTokenComposerForm(int index, RenameRuleType type)
    {
        var stack = new StackPanel { Spacing = 10 };
        var selected = ReadTokens(index);
        var all = type.RenameTokens();
        var poolTokens = all.Where(token => token != "歌名").ToList();

        stack.Children.Add(LocBindings.Loc(Text("新名称（拖动排序）")));

        var nameBox = new WrapPanel { Orientation = Orientation.Horizontal };
        var chipButtons = new Dictionary<string, Button>(StringComparer.Ordinal);
        // Guid.Empty stands for "no rule at this index" and stops drags from starting on these
        // chips.
        var ruleId = Vm is { } compositionModel && index >= 0 && index < compositionModel.Rules.Count
            ? compositionModel.Rules[index].Id
            : Guid.Empty;
        foreach (var token in selected)
        {
            var captured = token;
            var chip = PlainButton(BuildTokenChip(captured, all),
                L.T("拖动排序；点击移除"));
            chip.Margin = new Thickness(0, 0, 8, 8);
            // Clicking a chip removes it from the stored list (a drag reorder may have changed it
            // since this form was built) and rebuilds the whole rules UI. Remove drops only the
            // first match if a token is duplicated.
            chip.Click += (_, _) => { var current = ReadTokens(index); current.Remove(captured); WriteTokens(index, current); ApplyRulesToUi(); };
            // Chips are keyed by token text, so if a token is stored twice only the last chip for
            // it is kept here.
            chipButtons[captured] = chip;
            AttachTokenReorder(chip, nameBox, chipButtons, index, ruleId, captured);
            nameBox.Children.Add(chip);
        }

        var nameFrame = new Border
        {
            MinHeight = 34,
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(8),
            Background = Brush("X115.SurfaceElevated"),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("X115.InputBorder"),
            Child = selected.Count > 0
                ? nameBox
                : LocBindings.Loc(new TextBlock
                {
                    Text = "点击下方参数组合新名称",
                    FontSize = 10,
                    Foreground = Brush("X115.TextMuted"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0)
                })
        };

        stack.Children.Add(nameFrame);
        // Image rules and every other type except AddTime get a warning note; AddTime gets none.
        var limitNote = type switch
        {
            RenameRuleType.Image => L.T("注：当文件不为图片或参数无法获取时，添加不生效。"),
            RenameRuleType.AddTime => null,
            _ => L.T("注：当文件不为音频或参数无法获取时，添加不生效。")
        };
        if (limitNote is not null)
            stack.Children.Add(new TextBlock
            {
                Text = limitNote,
                FontSize = 10,
                Foreground = Brush("X115.Danger")
            });

        var poolTitle = type switch
        {
            RenameRuleType.Image => L.T("图像参数（点击添加）"),
            RenameRuleType.AddTime => L.T("日期&时间（点击添加）"),
            _ => L.T("音频参数（点击添加）")
        };
        var poolTitleText = Text(poolTitle);
        poolTitleText.Margin = new Thickness(0, 2, 0, 0);
        stack.Children.Add(poolTitleText);
        var pool = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var token in poolTokens)
        {
            var captured = token;
            var chip = PlainButton(BuildTokenChip(captured, all));
            chip.Margin = new Thickness(0, 0, 8, 8);
            // Add does not check for an existing entry, so clicking a pool chip again stores the
            // token a second time.
            chip.Click += (_, _) => { var current = ReadTokens(index); current.Add(captured); WriteTokens(index, current); ApplyRulesToUi(); };
            pool.Children.Add(chip);
        }
        stack.Children.Add(pool);
        return stack;
    }

    /// <summary>
    /// Returns a new list with the dragged token moved to the target's position. For [a, b, c],
    /// dragging c onto a gives [c, a, b] and dragging a onto c gives [b, c, a]; a missing token or
    /// dragging onto itself returns an unchanged copy.
    /// </summary>
    internal static IReadOnlyList<string> MoveToken(IReadOnlyList<string> selected, string dragging, string target)
    {
        var result = selected.ToList();
        var from = result.IndexOf(dragging);
        var to = result.IndexOf(target);
        if (from < 0 || to < 0 || from == to) return result;
        result.RemoveAt(from);
        result.Insert(to, dragging);
        return result;
    }

    private void AttachTokenReorder(Button chip, WrapPanel nameBox,
        IReadOnlyDictionary<string, Button> chipButtons, int index, Guid ruleId, string token)
    {
        DragDrop.SetAllowDrop(chip, true);

        _tokenDragGate.Watch(chip, null);
        // Tunnel routing with handledEventsToo records the press even when the button itself
        // handles it; DoDragDropAsync later needs this press event.
        chip.AddHandler(
            InputElement.PointerPressedEvent,
            (_, args) =>
            {
                var press = args.GetCurrentPoint(chip);
                if (press.Properties.IsLeftButtonPressed && !PlatformDragSessionGate.IsActive)
                {
                    _tokenDragPointerPressed = args;
                    // A new press clears the started flag so this gesture may begin one drag.
                    _tokenDragStartedForGesture = false;
                }
            },
            RoutingStrategies.Tunnel,
            true);
        chip.PointerMoved += async (_, args) =>
        {
            var current = args.GetCurrentPoint(chip);
            if (!current.Properties.IsLeftButtonPressed) return;
            // A drag starts at most once per press, only on a chip tied to a rule, and only after
            // the pointer has moved past the gate's threshold.
            if (_draggingToken is not null || _tokenDragStartedForGesture || ruleId == Guid.Empty
                || !_tokenDragGate.Exceeded(args))
                return;

            // The flag is set before TryEnter so a refused session is not retried on every further
            // move of the same gesture.
            _tokenDragStartedForGesture = true;
            if (!PlatformDragSessionGate.TryEnter())
            {
                _tokenDragGate.Reset();
                _tokenDragPointerPressed = null;
                return;
            }
            var pressed = _tokenDragPointerPressed;
            // Without a recorded press there is nothing to start the drag from, so the session
            // just entered is left again.
            if (pressed is null) { PlatformDragSessionGate.Exit(); return; }
            // These fields tell the drag handlers on sibling chips which rule and token are being
            // dragged.
            _draggingTokenRuleId = ruleId;
            _draggingToken = token;
            LastStartedTokenDrag = token;
            try
            {
                using var transfer = new DataTransfer();
                transfer.Add(DataTransferItem.Create(DataFormat.Text, token));
                await DragDrop.DoDragDropAsync(pressed!, transfer, DragDropEffects.Move);
            }
            catch (Exception error)
            {
                CrashLog.Record("批量重命名 token 拖动", error);
            }
            finally
            {
                _draggingTokenRuleId = null;
                _draggingToken = null;
                _tokenDragGate.Reset();
                _tokenDragPointerPressed = null;
                PlatformDragSessionGate.Exit();
            }
        };

        // Reorders live as the pointer enters each chip: the new order is saved as comma-joined
        // "rename_str" and the existing chip controls are moved rather than rebuilt.
        chip.AddHandler(DragDrop.DragEnterEvent, (_, args) =>
        {
            if (!CanReorderToken(index, ruleId, token))
            {
                args.DragEffects = DragDropEffects.None;
                return;
            }

            // Reading the stored tokens again means each enter builds on the order left by the
            // previous one.
            var reordered = MoveToken(ReadTokens(index), _draggingToken!, token);
            SetConfig(index, "rename_str", new RuleConfigValue.StringVariant(string.Join(",", reordered)));
            ReorderTokenChips(nameBox, chipButtons, reordered);
            args.DragEffects = DragDropEffects.Move;
            args.Handled = true;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        // Keeps the Move effect while hovering a valid target chip; otherwise the drop is refused.
        chip.AddHandler(DragDrop.DragOverEvent, (_, args) =>
        {
            var valid = CanReorderToken(index, ruleId, token);
            args.DragEffects = valid ? DragDropEffects.Move : DragDropEffects.None;
            args.Handled = valid;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
        // Only confirms the drop for the same rule; the order was already saved during drag-enter.
        chip.AddHandler(DragDrop.DropEvent, (_, args) =>
        {
            args.DragEffects = _draggingTokenRuleId == ruleId ? DragDropEffects.Move : DragDropEffects.None;
            args.Handled = args.DragEffects == DragDropEffects.Move;
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
    }

    /// <summary>
    /// Requires an active drag from this rule's composer, a different target token, and that the
    /// rule still sits at the same index.
    /// </summary>
    private bool CanReorderToken(int index, Guid ruleId, string target)
    {
        return _draggingTokenRuleId == ruleId && _draggingToken is not null
            && !string.Equals(_draggingToken, target, StringComparison.Ordinal)
            && Vm is { } vm && index >= 0 && index < vm.Rules.Count
            && vm.Rules[index].Id == ruleId;
    }

    /// <summary>
    /// Tokens with no matching chip are skipped, so the panel only ever holds chips built for this
    /// form.
    /// </summary>
    private static void ReorderTokenChips(WrapPanel nameBox,
        IReadOnlyDictionary<string, Button> chipButtons, IReadOnlyList<string> order)
    {
        nameBox.Children.Clear();
        foreach (var token in order)
            if (chipButtons.TryGetValue(token, out var chip))
                nameBox.Children.Add(chip);
    }

    private Border BuildTokenChip(string token, IReadOnlyList<string> allTokens)
    {
        return new Border
        {
            Padding = new Thickness(14, 7),
            CornerRadius = new CornerRadius(8),
            Background = Brush(TokenColorKey(token, allTokens)),
            Child = new TextBlock
            {
                Text = token == "歌名" ? L.T("音频文件名") : token,
                FontSize = 12,
                Foreground = Brush("X115.OnBrand")
            }
        };
    }

    /// <summary>
    /// A fixed colour from TokenColors wins; otherwise the token's position in the full list picks
    /// a palette entry, wrapping around, so position 5 with a four-entry palette uses entry 1. An
    /// unknown token uses entry 0.
    /// </summary>
    private static string TokenColorKey(string token, IReadOnlyList<string> allTokens)
    {
        if (TokenColors.TryGetValue(token, out var color)) return color;
        var position = allTokens.ToList().IndexOf(token);
        return TokenPalette[(position < 0 ? 0 : position) % TokenPalette.Length];
    }

    /// <summary>
    /// Shows the imported CSV name for this rule index, or a "select file" label, with a matching
    /// icon; the click asks the view model to open the file dialog.
    /// </summary>
    private StackPanel BuildCsvRuleForm(int index)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        stack.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(LocBindings.Loc(Text("选择CSV表格文件", 12, "X115.TextSub")));

        var name = Vm?.CsvImportedNames is { } names && names.TryGetValue(index, out var imported)
            ? imported
            : null;

        var selectButtonContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        selectButtonContent.Children.Add(Icon(name is null ? ClientIconAsset.CsvUpload : ClientIconAsset.FileText, 14, "X115.Brand"));
        var nameText = Text(name ?? L.T("选择文件"), 12, "X115.Brand");
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;
        // Long file names are cut with an ellipsis at 180 pixels so the button width stays
        // bounded.
        nameText.MaxWidth = 180;
        selectButtonContent.Children.Add(nameText);

        var selectButton = BuildBorderedButton(selectButtonContent);
        selectButton.Click += (_, _) => Vm?.OpenCsvDialog(index);
        stack.Children.Add(selectButton);

        return stack;
    }
}
