/*
 * A dialog view that asks for a file suffix; its content is built in code and rebuilt whenever the
 * theme variant changes. The one TextBox is kept across rebuilds and moved into a fresh Border
 * each time, so typed text survives a theme switch. Pressing Enter and the confirm button both go
 * through Confirm, which reports a trimmed suffix to OnConfirm or falls back to OnCancel when
 * nothing is left; the host supplies both callbacks.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

public partial class SuffixFilterDialogView : UserControl
{
    private readonly ThemeBrush _theme;
    private readonly TextBox _input;
    private string _initial = "";

    public SuffixFilterDialogView()
    {
        // The theme helper and the input are created before InitializeComponent and the first
        // Rebuild, because Rebuild reads both.
        _theme = new(this);
        _input = new TextBox
        {
            FontSize = 13,
            Height = 36,
            Padding = new(12, 0),
            CornerRadius = new(6),
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
        }.LocWatermark("输入文件后缀名（支持大小写）");
        _input.KeyDown += (_, e) =>
        {
            // Marking the key as handled stops the Enter press from travelling any further once
            // Confirm has run.
            if (e.Key == Avalonia.Input.Key.Return) { e.Handled = true; Confirm(); }
        };
        InitializeComponent();
        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, Rebuild);
        Rebuild();
        AttachedToVisualTree += (_, _) => _input.Focus();
    }

    /// <summary>
    /// A null value is stored as an empty string, and the input box is updated with it immediately.
    /// </summary>
    public string Initial { get => _initial; set { _initial = value ?? ""; _input.Text = _initial; } }
    public Action<string>? OnConfirm { get; set; }
    public Action? OnCancel { get; set; }

    internal void Confirm()
    {
        // Spaces are trimmed first, then dots from both ends, and case is kept: "  .TXT. " becomes
        // ".TXT." and then "TXT".
        var v = (_input.Text ?? "").Trim().Trim('.');
        // An input that is empty after trimming counts as a cancel, so OnConfirm never receives an
        // empty string.
        if (v.Length == 0) { OnCancel?.Invoke(); return; }
        OnConfirm?.Invoke(v);
    }

    private void Rebuild()
    {
        // The reused TextBox must leave its previous Border first, because a control can have only
        // one visual parent.
        if (_input.Parent is Border oldHost) oldHost.Child = null;
        var root = new StackPanel { Orientation = Orientation.Vertical };

        var titleRow = new Grid { ColumnDefinitions = new("*,Auto") };
        var title = PanelUi.Text(_theme, "按后缀名筛选", 15, "TextMain", FontWeight.SemiBold).Loc();
        Grid.SetColumn(title, 0);
        titleRow.Children.Add(title);
        var close = PanelUi.CloseButton(_theme, () => OnCancel?.Invoke());
        Grid.SetColumn(close, 1);
        titleRow.Children.Add(close);
        root.Children.Add(new Border { Padding = new(20, 16, 20, 0), Child = titleRow });

        // Brushes are applied again on every rebuild so the input picks up the colours of the new
        // theme variant.
        _input.Background = _theme.B("SurfaceElevated");
        _input.BorderBrush = _theme.B("InputBorder");
        _input.BorderThickness = new(1);
        _input.Foreground = _theme.B("TextMain");
        root.Children.Add(new Border { Padding = new(20, 18), Child = _input });

        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        btns.Children.Add(PanelUi.PcModalButton(_theme, () => L.T("取消"), false, () => OnCancel?.Invoke()));
        btns.Children.Add(PanelUi.PcModalButton(_theme, () => L.T("确定"), true, Confirm));
        root.Children.Add(new Border { Padding = new(20, 0, 20, 18), Child = btns });
        RootHost.Child = root;
    }
}
