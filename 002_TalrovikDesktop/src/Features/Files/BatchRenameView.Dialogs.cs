/*
 * Builds the batch rename view's overlays inside DialogHost: a CSV rename sheet, a card with one
 * input, and a confirm box, plus brush and button helpers. Each Show method builds a new control
 * tree, sets the host's mask brush, puts the tree in DialogHost.Child and makes the host visible.
 * Because every call replaces Child, only one overlay is on screen at a time. HideDialog hides the
 * host and drops the tree. Closing works differently per overlay: ShowConfirm hides itself before
 * running its action, ShowCard leaves closing to the caller's callbacks, and the CSV sheet's
 * buttons only clear the view model's ShowsCsvDialog flag.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Localization;   // L
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 批量重命名对话框。
/// 弹层（CSV 重命名、输入卡片、确认框）都在 DialogHost 内自绘。
/// </summary>
public partial class BatchRenameView : UserControl
{
    /// <summary>保存组合并关闭 —— 保存成功后收起输入区。</summary>
    private static async Task SaveCommonAndClose(BatchRenameViewModel vm, string name)
    {
        // SaveRulesAsCommonAsync reports success as a bool, and the input area collapses only on
        // true, so after a failed save the name the user typed stays on screen.
        if (await vm.SaveRulesAsCommonAsync(name))
        {
            vm.ShowsSaveCommonRule = false;
        }
    }

    /// <summary>组合规则重命名 —— 去掉首尾空白，非空才提交。</summary>
    private void ShowRenameCommonRule(BatchRenameViewModel vm, BatchRenameCommonRule rule)
    {
        // The box starts out holding the rule's current name, so the user edits it rather than
        // typing it again.
        var input = new TextBox { Text = rule.Name, PlaceholderText = "组合名称", MinWidth = 320 }.LocW();
        ShowCard(L.T("重命名"), input, L.T("保存"), () =>
        {
            // Null text becomes "", so input of only spaces trims to length 0 and just closes the
            // card without renaming anything.
            var name = input.Text?.Trim() ?? "";
            if (name.Length == 0) { HideDialog(); return; }
            // The card is hidden first and the rename task is then discarded, so the card neither
            // waits for nor reacts to the rename's result.
            HideDialog();
            _ = vm.RenameCommonRuleAsync(rule.Id, name);
        }, HideDialog);
    }

    /// <summary>
    /// Lays out an 880×560 sheet in seven rows: header, divider, column header, divider, preview
    /// (the only star row, so it takes the leftover height), divider, footer. It is a snapshot of
    /// vm.Rows and vm.IsCsvUploading at call time; later changes show only if it is built again.
    /// </summary>
    private void ShowCsvOverlay(BatchRenameViewModel vm)
    {
        var cv = new Grid { Width = 880, Height = 560,
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto,Auto") };

        var head = new StackPanel { Spacing = 6, Margin = new Thickness(20, 16) };
        var titleRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        var csvTitle = Text("基于CSV文件重命名", 13, "X115.TextMain", FontWeight.SemiBold).Loc();
        Grid.SetColumn(csvTitle, 0); titleRow.Children.Add(csvTitle);
        // The spinner is added only if an upload is already running when the sheet is built.
        if (vm.IsCsvUploading)
        {
            var csvSpinner = LoadingSpinner.Small();
            Grid.SetColumn(csvSpinner, 1);
            titleRow.Children.Add(csvSpinner);
        }
        var csvClose = PlainButton(Icon(ClientIconAsset.Close, 14, "X115.IconBtn"), L.T("关闭"));
        // This does not call HideDialog; it only sets ShowsCsvDialog to false and leaves the sheet
        // in DialogHost.
        csvClose.Click += (_, _) => vm.ShowsCsvDialog = false;
        Grid.SetColumn(csvClose, 2); titleRow.Children.Add(csvClose);
        head.Children.Add(titleRow);
        head.Children.Add(Text("新名称为空时，文件名将保持不变", 10, "X115.TextSub").Loc());
        Grid.SetRow(head, 0); cv.Children.Add(head);

        var divTop = Divider();
        Grid.SetRow(divTop, 1); cv.Children.Add(divTop);

        // Template 44,12,*,12,* gives a 44-wide index column, two 12-wide gutters, and two equal
        // star columns for the current and new names. Each preview line below uses the same string
        // so its cells line up under these headings.
        var colHead = new Grid { ColumnDefinitions = new ColumnDefinitions($"44,12,*,12,*"), Margin = new Thickness(20, 10) };
        var idxHead = Text("序号", 10, "X115.TextSub").Loc(); Grid.SetColumn(idxHead, 0); colHead.Children.Add(idxHead);
        var curHead = Text("当前名称", 10, "X115.TextSub").Loc(); Grid.SetColumn(curHead, 2); colHead.Children.Add(curHead);
        var newHead = Text("新的名称", 10, "X115.TextSub").Loc(); Grid.SetColumn(newHead, 4); colHead.Children.Add(newHead);
        var colHeadBar = new Border { Background = Brush("X115.SearchBg"), Child = colHead };
        Grid.SetRow(colHeadBar, 2); cv.Children.Add(colHeadBar);

        var divMid = Divider();
        Grid.SetRow(divMid, 3); cv.Children.Add(divMid);

        var previewRows = new StackPanel();
        for (var i = 0; i < vm.Rows.Count; i++)
        {
            var row = vm.Rows[i];
            var line = new Grid { ColumnDefinitions = new ColumnDefinitions($"44,12,*,12,*"), Margin = new Thickness(20, 11) };
            // The index is 1-based: i = 0 shows "1.".
            var idx = Text($"{i + 1}.", 12, "X115.TextSub"); Grid.SetColumn(idx, 0); line.Children.Add(idx);
            var cur = Text(row.Item.Name, 12, "X115.TextMain"); cur.TextTrimming = TextTrimming.CharacterEllipsis; Grid.SetColumn(cur, 2); line.Children.Add(cur);
            // Rows whose Changed is false show a muted dash instead of NewName. Changed rows show
            // the new name in the brand colour.
            var nw = Text(row.Changed ? row.NewName : "—", 12, row.Changed ? "X115.Brand" : "X115.TextMuted");
            nw.TextTrimming = TextTrimming.CharacterEllipsis; Grid.SetColumn(nw, 4); line.Children.Add(nw);
            // Odd indices (the second, fourth, … rows) are wrapped in a border with the
            // half-opacity stripe brush. Even ones go in bare, which gives the alternating
            // stripes.
            previewRows.Children.Add(i % 2 == 1
                ? new Border { Background = StripeBrush(), Child = line }
                : line);
        }
        // Only this region scrolls when the rows are taller than the star row leaves room for.
        var previewScroll = new ScrollViewer { Content = previewRows };
        Grid.SetRow(previewScroll, 4); cv.Children.Add(previewScroll);

        var divBottom = Divider();
        Grid.SetRow(divBottom, 5); cv.Children.Add(divBottom);

        var foot = new Grid { ColumnDefinitions = new ColumnDefinitions($"Auto,Auto,*,Auto,Auto"), Margin = new Thickness(20, 12) };
        // IsEnabled is fixed from IsCsvUploading at build time, so the button stays disabled for
        // as long as this tree is shown with an upload running.
        var importBtn = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    Icon(ClientIconAsset.Download, 12, "X115.OnBrand"),
                    Text("导入CSV文件", 12, "X115.OnBrand").Loc(),
                },
            },
            Padding = new Thickness(10, 5), Background = Brush("X115.Brand"),
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = !vm.IsCsvUploading,
        };
        importBtn.LocTip("选择本地 CSV 文件导入（上传到备忘区换取提取码）");
        // The import task is discarded, so this handler neither awaits it nor sees its exceptions.
        // Template saving below works the same way.
        importBtn.Click += (_, _) => _ = ImportCsvAsync(vm);
        Grid.SetColumn(importBtn, 0);
        foot.Children.Add(importBtn);
        var tplBtn = PlainButton(Text("下载CSV文件模板", 12, "X115.Brand").Loc(), null);
        tplBtn.Margin = new Thickness(16, 0, 0, 0);
        tplBtn.LocTip("把当前文件名预填进模板另存到本地");
        tplBtn.Click += (_, _) => _ = SaveCsvTemplateAsync(vm);
        Grid.SetColumn(tplBtn, 1);
        foot.Children.Add(tplBtn);
        var csvCancel = new Button
        {
            Content = "取消",
            Padding = new Thickness(16, 6),
            Cursor = new Cursor(StandardCursorType.Hand),
        }.Loc();
        csvCancel.Click += (_, _) => vm.ShowsCsvDialog = false;
        Grid.SetColumn(csvCancel, 3);
        foot.Children.Add(csvCancel);
        var csvOk = BuildPrimaryButton(L.T("确定"), true, 64);
        csvOk.Margin = new Thickness(16, 0, 0, 0);
        // OK and Cancel both only clear ShowsCsvDialog; neither applies or discards anything by
        // itself.
        csvOk.Click += (_, _) => vm.ShowsCsvDialog = false;
        Grid.SetColumn(csvOk, 4);
        foot.Children.Add(csvOk);
        Grid.SetRow(foot, 6); cv.Children.Add(foot);
        // ClipToBounds keeps the striped rows and header bar inside the card's bounds.
        var csvCard = new Border { Background = Brush("X115.SurfaceElevated"), CornerRadius = new CornerRadius(12), ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = cv };
        // Each overlay kind uses its own mask brush key: SheetMask here, Mask for cards,
        // DialogMask for confirms.
        DialogHost.Background = Brush("X115F.SheetMask");
        DialogHost.Child = csvCard;
        DialogHost.IsVisible = true;
    }

    /// <summary>
    /// Neither button hides the card on its own. onConfirm and onCancel must call HideDialog
    /// themselves, as ShowRenameCommonRule does with both.
    /// </summary>
    private void ShowCard(string title, Control content, string confirmText, Action onConfirm, Action onCancel)
    {
        var panel = new StackPanel { Spacing = 16, Width = 380, Margin = new Thickness(20) };
        panel.Children.Add(Text(title, 15, "X115.TextMain", FontWeight.SemiBold));
        panel.Children.Add(content);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button
        {
            Content = "取消",
            Padding = new Thickness(16, 6),
            Cursor = new Cursor(StandardCursorType.Hand),
        }.Loc();
        cancel.Click += (_, _) => onCancel();
        buttons.Children.Add(cancel);

        var ok = BuildPrimaryButton(confirmText, true, 64);
        ok.Click += (_, _) => onConfirm();
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);

        DialogHost.Background = Brush("X115F.Mask");
        DialogHost.Child = new Border { Background = Brush("X115.Surface"), CornerRadius = new CornerRadius(12), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = panel };
        DialogHost.IsVisible = true;
    }

    /// <summary>
    /// An empty message skips the body text, and showsCancel = false leaves an OK-only notice.
    /// </summary>
    private void ShowConfirm(string title, string message, string confirmText,
        bool destructive, Action onConfirm, bool showsCancel = true)
    {
        var panel = new StackPanel { Spacing = 12, Width = 340, Margin = new Thickness(20) };
        panel.Children.Add(Text(title, 15, "X115.TextMain", FontWeight.SemiBold));
        if (message.Length > 0)
            panel.Children.Add(new TextBlock { Text = message, FontSize = 12, Foreground = Brush("X115.TextSub"), TextWrapping = TextWrapping.Wrap });

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        if (showsCancel)
        {
            var cancel = new Button
            {
                Content = "取消",
                Padding = new Thickness(16, 6),
                Cursor = new Cursor(StandardCursorType.Hand),
            }.Loc();
            cancel.Click += (_, _) => HideDialog();
            buttons.Children.Add(cancel);
        }
        // A destructive action gets the danger background instead of the brand colour. The text
        // always uses the on-brand brush.
        var ok = new Button
        {
            Content = new TextBlock { Text = confirmText, Foreground = Brush("X115.OnBrand") },
            Background = destructive ? Brush("X115F.Danger") : Brush("X115.Brand"),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(16, 6),
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Hiding before onConfirm matters: if onConfirm opens another dialog, it replaces Child
        // after the hide and stays visible. In the reverse order, the new dialog would be hidden
        // at once.
        ok.Click += (_, _) => { HideDialog(); onConfirm(); };
        buttons.Children.Add(ok);
        panel.Children.Add(buttons);

        DialogHost.Background = Brush("X115F.DialogMask");
        DialogHost.Child = new Border
        {
            Background = Brush("X115.Surface"),
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = panel,
        };
        DialogHost.IsVisible = true;
    }

    /// <summary>
    /// Clearing Child lets go of the last overlay's tree. The next Show call always builds a fresh
    /// one, so no state carries over between dialogs.
    /// </summary>
    private void HideDialog()
    {
        DialogHost.IsVisible = false;
        DialogHost.Child = null;
    }

    /// <summary>选中行的强调边框色（品牌色，不透明度 0.65）。</summary>
    private IBrush SelectedCardBorderBrush() =>
        Brush("X115.Brand") is ISolidColorBrush s ? new SolidColorBrush(s.Color, 0.65) : Brush("X115.Brand");

    /// <summary>预览项悬停边框色（品牌色，不透明度 0.4）。</summary>
    private IBrush PreviewHoverBorderBrush() =>
        Brush("X115.Brand") is ISolidColorBrush s ? new SolidColorBrush(s.Color, 0.4) : Brush("X115.Brand");

    /// <summary>预览行条纹背景色（搜索栏底色，不透明度 0.5）。</summary>
    private IBrush StripeBrush() =>
        Brush("X115.SearchBg") is ISolidColorBrush s ? new SolidColorBrush(s.Color, 0.5) : Brush("X115.SearchBg");

    /// <summary>列表顶栏按钮：padding 10×5、圆角 6 的描边按钮。</summary>
    private Button BuildBorderedButton(string text) => BuildBorderedButton(Text(text, 12, "X115.TextMain"));

    /// <summary>同上，但内容可以是图标等任意控件。</summary>
    private Button BuildBorderedButton(Control content)
    {
        // Both overloads end here and return a new button on every call, with an elevated surface,
        // a 1-px input-border outline and no click handler attached. The string overload wraps its
        // text in a 12-pt TextMain text control first.
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(10, 5),
            Background = Brush("X115.SurfaceElevated"),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("X115.InputBorder"),
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
        };
        return button;
    }
}
