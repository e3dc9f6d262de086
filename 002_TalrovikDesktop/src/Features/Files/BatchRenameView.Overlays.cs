/*
 * Builds the batch rename view's code-made pieces: the footer action bar, the rename history list,
 * a timed toast, CSV import and template export, and the overlay dialogs. Each Rebuild method
 * reads the current view model state and replaces its host's content wholesale rather than
 * patching it. RebuildDialog shows at most one overlay, chosen by priority: manual edit, save to
 * common combination, CSV, then error alert, otherwise hidden. Manual-edit state lives in the
 * view's _editingRow field, while the other overlays are driven by view model flags, so closing
 * any card ends in another RebuildDialog call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 批量重命名（两步式：设置规则 → 确认变更，另含 CSV /
/// 保存到常用组合 / 手动编辑 三个子弹窗）。
/// 弹框实现：ScrimHost 覆盖层（继承 UserControl 非 Window）。
/// </summary>
public partial class BatchRenameView : UserControl
{
    // ── 页脚：取消 / 确定 ──

    private void RebuildFooter()
    {
        var vm = Vm;
        // Without a view model the footer is emptied rather than left showing stale buttons.
        if (vm == null) { FooterHost.Child = null; return; }
        // One context object carries the view model and view, so the summary text and the cancel,
        // submit and restore handlers all work from the same state.
        var actions = new ActionBarContext { vm = vm, view = this };
        // Column 1 is a star column that stays empty, pushing cancel and confirm to the right edge
        // while the summary sits on the left.
        var panel = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(20, 12),
        };
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(Icon(vm.ShowsHistory ? ClientIconAsset.SquiggleArrowLeft : ClientIconAsset.RuleWarning, 12, "X115.TextSub"));
        // The label starts empty and its localized text is taken from the action context's summary
        // instead of a fixed string.
        left.Children.Add(Text(string.Empty, 12, "X115.TextSub").LocText(actions.SummaryText));
        Grid.SetColumn(left, 0);
        panel.Children.Add(left);
        var cancel = new Button { Content = "取消", Padding = new Thickness(16, 6), VerticalAlignment = VerticalAlignment.Center, Cursor = new Cursor(StandardCursorType.Hand) }.Loc();
        cancel.Click += actions.OnCancelClick;
        Grid.SetColumn(cancel, 2);
        panel.Children.Add(cancel);
        Button confirm;
        // In history mode the primary button restores the selected history entries; otherwise it
        // submits the planned renames.
        if (vm.ShowsHistory)
        {
            // Enabled only with at least one entry selected and no restore running; for example,
            // three selected while idle gives an enabled "恢复 (3)" button.
            bool enabled = vm.SelectedHistoryCount > 0 && !vm.IsRestoringHistory;
            confirm = BuildPrimaryButton(vm.IsRestoringHistory ? L.T("恢复中…") : L.F("恢复 ({0})", vm.SelectedHistoryCount), enabled, 72);
            // The handler re-reads IsRestoringHistory at click time, so a click that lands after a
            // restore has started but before the footer is rebuilt does nothing.
            confirm.Click += (s, e) => { if (vm.IsRestoringHistory) return; actions.OnRestoreClick(s, e); };
        }
        else
        {
            // Same guard as restore, keyed on IsSubmitting; this button's minimum width is 64
            // instead of 72.
            confirm = BuildPrimaryButton(vm.IsSubmitting ? L.T("提交中…") : L.T("确定"), !vm.IsSubmitting, 64);
            confirm.Click += (s, e) => { if (vm.IsSubmitting) return; actions.OnSubmitClick(s, e); };
        }
        confirm.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(confirm, 3);
        panel.Children.Add(confirm);
        FooterHost.Child = panel;
    }

    /// <summary>品牌绿主按钮（确定 / 恢复）：绿底白字 + 手型光标，启用态取自主题绿。</summary>
    private Button BuildPrimaryButton(string text, bool enabled, double minWidth = 64)
    {
        // Only the background changes with the enabled state; the label keeps the OnBrand
        // foreground either way.
        var button = new Button
        {
            Content = new TextBlock { Text = text, Foreground = Brush("X115.OnBrand"), HorizontalAlignment = HorizontalAlignment.Center },
            MinWidth = minWidth,
            Padding = new Thickness(16, 6),
            Background = Brush(enabled ? "X115.Brand" : "X115.BrandDisabled"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            IsEnabled = enabled,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        return button;
    }

    // ── 重命名历史（两步式的「历史记录」视图）──

    private void RebuildHistory()
    {
        // Nothing is built until both the history host and a view model exist.
        if (_historyHost == null || Vm is not { } vm) return;

        // 顶部：返回 + 「重命名历史」标题（+ 加载中指示）
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        var back = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        back.Children.Add(Icon(ClientIconAsset.ArrowLeft, 14, "X115.TextSub"));
        back.Children.Add(Text("返回", 13, "X115.TextSub").Loc());
        var backButton = PlainButton(back, null);
        // Back only clears ShowsHistory on the view model; the button itself rebuilds nothing.
        backButton.Click += (_, _) => vm.ShowsHistory = false;
        header.Children.Add(backButton);
        header.Children.Add(Text("重命名历史", 13, "X115.TextMain", FontWeight.SemiBold).Loc());
        if (vm.IsLoadingHistory) header.Children.Add(LoadingSpinner.Small());

        // Row 0 holds the header, row 1 the note, and row 2 takes the remaining height for the
        // list or the empty message.
        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*"), Margin = new Thickness(24, 20, 24, 0), RowSpacing = 4 };
        Grid.SetRow(header, 0);
        grid.Children.Add(header);
        var note = Text("仅显示当前所选项目的重命名记录", 10, "X115.TextSub").Loc();
        Grid.SetRow(note, 1);
        grid.Children.Add(note);

        // The empty message appears only once loading has finished; while the first page loads,
        // the list branch runs with zero rows and the header spinner shows progress.
        if (vm.HistoryItems.Count == 0 && !vm.IsLoadingHistory)
        {
            var empty = Text("暂无重命名记录", 12, "X115.TextMuted").Loc();
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            empty.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(empty, 2);
            grid.Children.Add(empty);
        }
        else
        {
            Control? footer = null;
            // A load-more footer is added only while the view model reports further pages.
            if (vm.HasMoreHistory)
            {
                var more = new Button
                {
                    Content = vm.IsLoadingHistory ? L.T("加载中…") : L.T("加载更多"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    IsEnabled = !vm.IsLoadingHistory,
                };
                // The returned task is discarded, so the click does not wait for the page to
                // arrive.
                more.Click += (_, _) => _ = vm.LoadHistoryAsync(false);
                footer = more;
            }
            // The virtualizer places lines at a fixed pitch, so every history card must fit in 94
            // units; hasFooter is not a flag but the footer height, 44 when the load-more button
            // exists and 0 otherwise.
            const double rowHeight = 94;
            int hasFooter = footer == null ? 0 : 44;
            // Rows are created by index only when needed, each wrapped in a Panel.
            var virt = new FixedLineVirtualizer(vm.HistoryItems.Count, rowHeight,
                index => new Panel { Children = { BuildHistoryRow(vm, vm.HistoryItems[index]) } },
                null, 12, 20,
                footer, hasFooter);
            var virtScroll = virt.Scroll;
            Grid.SetRow(virtScroll, 2);
            grid.Children.Add(virtScroll);
        }
        // The whole history subtree is swapped out on every rebuild.
        _historyHost.Children.Clear();
        _historyHost.Children.Add(grid);
    }

    private Button BuildHistoryRow(BatchRenameViewModel vm, RenameHistoryEntry entry)
    {
        // Selection is looked up by entry Id in the view model's set, not stored on the row.
        bool selected = vm.SelectedHistoryIds.Contains(entry.Id);
        var check = BuildCheckboxGlyph(selected);
        check.VerticalAlignment = VerticalAlignment.Top;
        check.Margin = new Thickness(0, 3, 0, 0);
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(BuildHistoryNameLine(L.T("原"), "X115.TextSub", null, entry.OldName, entry.IsFolder));
        body.Children.Add(BuildHistoryNameLine(L.T("新"), "X115.Brand", "X115.ActiveBg", entry.NewName, entry.IsFolder));
        // Times use an invariant "yyyy-MM-dd HH:mm" format; entries without a time show an empty
        // string.
        string time = entry.Time is { } t ? t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "";
        var inner = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // This replaces the margin set above, keeping the 3-unit top offset and adding a 12-unit
        // gap before the names.
        check.Margin = new Thickness(0, 3, 12, 0);
        Grid.SetColumn(check, 0);
        inner.Children.Add(check);
        Grid.SetColumn(body, 1);
        inner.Children.Add(body);
        var timeText = Text(time, 10, "X115.TextMuted");
        timeText.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(timeText, 2);
        inner.Children.Add(timeText);
        var card = new Border
        {
            Padding = new Thickness(16, 14),
            CornerRadius = new CornerRadius(10),
            Background = Brush("X115.SurfaceElevated"),
            BorderThickness = new Thickness(selected ? 1.5 : 1),
            BorderBrush = selected ? SelectedCardBorderBrush() : Brush("X115.CardBorder"),
            Child = inner,
        };
        var button = PlainButton(card, null);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Cards are disabled during a restore so the selection cannot change while it runs.
        button.IsEnabled = !vm.IsRestoringHistory;
        // The click only toggles the selection in the view model; redrawing is left to the
        // rebuild.
        button.Click += (_, _) => vm.ToggleHistorySelection(entry);
        return button;
    }

    /// <summary>
    /// A null tagBg falls back to the neutral tag background, which the "原" line uses.
    /// </summary>
    private ElasticRow BuildHistoryNameLine(string tag, string tagColor, string? tagBg, string name, bool isFolder)
    {
        var row = new ElasticRow { Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new Border
        {
            Padding = new Thickness(7, 3),
            CornerRadius = new CornerRadius(5),
            Background = Brush(tagBg ?? "X115F.TagNeutralBg"),
            Child = Text(tag, 10, tagColor),
        });
        // Folders get a folder thumbnail; files get one chosen from their name.
        row.Children.Add(isFolder ? FileTypeThumb.Folder(22, name) : FileTypeThumb.ForName(name, false, 22));
        var text = Text(name, 13, "X115.TextMain");
        text.TextTrimming = TextTrimming.CharacterEllipsis;
        // Marking the name flexible lets it take the row's leftover width and trim with an
        // ellipsis instead of pushing the row wider.
        ElasticRow.SetFlexible(text, true);
        row.Children.Add(text);
        return row;
    }

    /// <summary>历史记录行的勾选框：选中 = 实心绿底白勾，未选中 = 空心灰框。</summary>
    private Border BuildCheckboxGlyph(bool selected)
    {
        var border = new Border
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(3),
            BorderThickness = new Thickness(1.5),
        };
        if (selected)
        {
            border.Background = Brush("X115.Brand");
            border.BorderBrush = Brush("X115.Brand");
            // The check stroke is drawn in the 16×16 box's own coordinates.
            border.Child = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M 3.8,8 L 6.6,10.6 L 11.6,4.8"),
                Stroke = Brush("X115.OnBrand"),
                StrokeThickness = 1.6,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
            };
        }
        else
        {
            border.Background = Brushes.Transparent;
            border.BorderBrush = Brush("X115.TextMuted");
        }
        return border;
    }

    // ── Toast ──

    private void RebuildToast()
    {
        // Any running timer is stopped first, so a new toast gets the full display time instead of
        // the remainder of the previous one.
        _toastTimer?.Stop();
        // A missing view model or a null Toast hides and empties the host.
        if (Vm is not { Toast: { } toast })
        {
            ToastHost.IsVisible = false;
            ToastHost.Child = null;
            return;
        }
        ToastHost.Background = Brush("X115F.ToastScrim");
        ToastHost.CornerRadius = new CornerRadius(17);
        ToastHost.Padding = new Thickness(16, 8);
        ToastHost.Child = new TextBlock { Text = toast, FontSize = 13, Foreground = Brush("X115.OnBrand") };
        ToastHost.IsVisible = true;
        // The timer is created once and reused across toasts.
        _toastTimer ??= new DispatcherTimer { Interval = BatchRenameToastDuration };
        // Detaching before attaching keeps exactly one Tick handler no matter how often the toast
        // is rebuilt.
        _toastTimer.Tick -= OnToastTimerTick;
        _toastTimer.Tick += OnToastTimerTick;
        _toastTimer.Start();
    }

    private void OnToastTimerTick(object? sender, EventArgs e)
    {
        // The timer works as one-shot: it stops, then clears Toast on the view model so the toast
        // is hidden when the view rebuilds.
        _toastTimer?.Stop();
        if (_vm is { } vm)
            vm.Toast = null;
    }

    // ── CSV 导入 ──

    private async Task ImportCsvAsync(BatchRenameViewModel vm)
    {
        // Without a top-level window there is no storage provider, so the import is silently
        // skipped.
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "选择 CSV 文件",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("CSV 文件") { Patterns = new[] { "*.csv" } }, new FilePickerFileType("文本文件") { Patterns = new[] { "*.txt" } } },
        }).ConfigureAwait(true);
        // Only the first picked file is used, and a file with no local path or an empty one ends
        // the import.
        string? path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path == null || path.Length <= 0) return;
        // When no rule index is set for the CSV dialog, rule 0 receives the import.
        await vm.ImportCsvAsync(vm.CsvDialogRuleIndex ?? 0, path).ConfigureAwait(true);
    }

    private async Task SaveCsvTemplateAsync(BatchRenameViewModel vm)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;
        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "保存 CSV 文件模板",
            SuggestedFileName = CsvTemplateFileName,
            DefaultExtension = "csv",
            FileTypeChoices = new[] { new FilePickerFileType("CSV 文件") { Patterns = new[] { "*.csv" } } },
        }).ConfigureAwait(true);
        if (file == null) return;
        try
        {
            // The template lists the original names of the rows currently in the view model, in
            // row order.
            string content = BuildCsvTemplate(vm.Rows.Select(static row => row.Item.Name));
            await using var stream = await file.OpenWriteAsync().ConfigureAwait(true);
            // The encoder writes no BOM itself because the content already begins with one, so the
            // file ends up with exactly one.
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            await writer.WriteAsync(content).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access-denied failures become a user alert; other exceptions propagate
            // to the caller.
            vm.ErrorAlert = L.T("模板保存失败，请换个位置重试");
        }
    }

    internal static string BuildCsvTemplate(IEnumerable<string> originalNames)
    {
        var sb = new StringBuilder();
        // A leading U+FEFF byte order mark lets spreadsheet programs read the file as UTF-8.
        sb.Append('\uFEFF');
        sb.Append(CsvTemplateHeader).Append("\r\n");
        foreach (string name in originalNames)
            sb.Append(EscapeCsvField(name)).Append(",\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// A field is quoted only if it contains a comma, quote, CR or LF, with inner quotes doubled;
    /// for example say"x".txt becomes "say""x"".txt".
    /// </summary>
    internal static string EscapeCsvField(string value) =>
        value.Contains(',', StringComparison.Ordinal) || value.Contains('"', StringComparison.Ordinal) || value.Contains('\n', StringComparison.Ordinal) || value.Contains('\r', StringComparison.Ordinal)
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;

    // ── 弹框（ScrimHost 覆盖层）──

    private void RebuildDialog()
    {
        if (Vm is not { } vm)
        {
            HideDialog();
            return;
        }
        // Manual edit outranks every other overlay because it is set directly by the view.
        if (_editingRow is { } editing)
        {
            ShowManualEditOverlay(editing);
            return;
        }
        if (vm.ShowsSaveCommonRule)
        {
            ShowSaveCommonRuleOverlay(vm);
            return;
        }
        if (vm.ShowsCsvDialog)
        {
            ShowCsvOverlay(vm);
            return;
        }
        if (vm.ErrorAlert is { } error)
        {
            // The error alert shows only when no other overlay is open, and dismissing it clears
            // ErrorAlert.
            ShowConfirm(L.T("批量重命名"), error, L.T("确定"), false, () => vm.ErrorAlert = null, false);
            return;
        }
        HideDialog();
    }

    private void ShowManualEdit(BatchRenameViewModel.Row row)
    {
        // The edited row is stored on the view, not the view model, and RebuildDialog then opens
        // its card.
        _editingRow = row;
        RebuildDialog();
    }

    private void ShowManualEditOverlay(BatchRenameViewModel.Row row)
    {
        var item = row.Item;
        // 预填不含扩展名的主名，扩展名单独显示在输入框右侧
        string suffix = "";
        if (!item.IsFolder)
        {
            // Requiring dot > 0 means a name like ".hidden" counts as having no extension, and
            // "a.tar.gz" yields ".gz" as the suffix.
            int dot = item.Name.LastIndexOf('.');
            if (dot > 0)
                suffix = item.Name.Substring(dot);
        }
        // The suffix is removed only if the proposed name still ends with it; for example, Name
        // "photo.jpg" with NewName "trip.jpg" pre-fills "trip", while NewName "trip.png" is shown
        // whole.
        string baseName = suffix.Length > 0 && row.NewName.EndsWith(suffix, StringComparison.Ordinal)
            ? row.NewName[..^suffix.Length]
            : row.NewName;
        var input = new TextBox { Text = baseName, PlaceholderText = "请输入新名称" }.LocW();
        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(input, 0);
        content.Children.Add(input);
        if (suffix.Length > 0)
        {
            var suffixText = new TextBlock
            {
                Text = suffix,
                FontSize = 13,
                Foreground = Brush("X115.TextMuted"),
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 120,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(6, 0, 0, 0),
            };
            Grid.SetColumn(suffixText, 1);
            content.Children.Add(suffixText);
        }
        ShowCard(L.T("重命名"), content, L.T("确定"), () =>
        {
            // A blank or whitespace-only entry leaves the card open.
            if ((input.Text ?? "").Trim().Length == 0)
                return;
            _editingRow = null;
            // The raw, untrimmed text is passed on, and the returned task is not awaited.
            Vm?.ApplyManualEditAsync(row.Id, input.Text ?? "");
            // Once _editingRow is cleared, the rebuild closes this card or shows whichever overlay
            // is pending next.
            RebuildDialog();
        }, () =>
        {
            _editingRow = null;
            RebuildDialog();
        });
    }

    private void ShowSaveCommonRuleOverlay(BatchRenameViewModel vm)
    {
        // The default name joins the rule display names with "+", so two rules named A and B give
        // "A+B".
        string defaultName = string.Join("+", vm.Rules.Select(static r => r.Type.DisplayName()));
        var input = new TextBox { Text = defaultName, PlaceholderText = "输入组合名称", MinWidth = 320 }.LocW();
        ShowCard(L.T("保存到常用组合"), input, L.T("保存"), () =>
        {
            string name = input.Text?.Trim() ?? "";
            // An empty name after trimming keeps the card open; cancel just clears
            // ShowsSaveCommonRule.
            if (name.Length == 0) return;
            SaveCommonAndClose(vm, name);
        }, () => vm.ShowsSaveCommonRule = false);
    }
}
