/*
 * A six-digit password entry panel that redraws its whole body from a few fields whenever its
 * state changes. Keystrokes land in a nearly invisible text box layered over the drawn boxes. Its
 * text is filtered to digits and stored in _code, and at six digits RunVerifyAsync calls the
 * injected Verify delegate. The phase drives what Rebuild draws: Verifying, then Success followed
 * by OnClose after a pause, or Error with a brief shake and a reset to empty input. Rebuild
 * replaces only _bodyHost's child, so the hidden field stays in the tree across redraws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 「验证安全密码」6 格密码输入面板。
/// 校验由注入的 Verify 委托承接；点击格子区域会把焦点送回隐藏输入框。
/// </summary>
public partial class SecurityVerifyView : UserControl
{
    /// <summary>
    /// Number of boxes drawn and the length at which verification starts automatically.
    /// </summary>
    private const int MaxDigits = 6;

    /// <summary>
    /// Input accepts typing, Verifying blocks a second run, and Success and Error only change
    /// colours and message until their pause ends.
    /// </summary>
    public enum VerifyPhase { Input, Verifying, Success, Error }

    private readonly ThemeBrush _theme;
    private readonly TextBox _hiddenField;
    /// <summary>
    /// Holds the rebuilt content, so swapping its Child leaves the sibling hidden field untouched.
    /// </summary>
    private readonly Border _bodyHost = new Border();
    private string _code = "";
    private VerifyPhase _phase = VerifyPhase.Input;
    /// <summary>
    /// True only during the 400 ms error pause; while it is set, BuildCodeBoxes shifts the box row
    /// 6 px to the left.
    /// </summary>
    private bool _shake;
    /// <summary>
    /// Set by a failed verification and never cleared; it is only shown while the phase is Error.
    /// </summary>
    private string? _errorText;
    private IReadOnlyList<string> _safetyNotes = Array.Empty<string>();

    public SecurityVerifyView()
    {
        _theme = new ThemeBrush(this);

        // 隐藏输入框：0.01 透明度下光标不可见，接住键盘与输入法提交的文本。
        // 仅保留数字，满 6 位自动提交。
        _hiddenField = new TextBox
        {
            Width = 1, Height = 1, Opacity = 0.01, MinWidth = 0, MinHeight = 0,
            Padding = new Thickness(0), BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, Foreground = Brushes.Transparent,
            CaretBrush = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        // Every edit, including the text writes in OnCodeInput and RunVerifyAsync, is routed
        // through OnCodeInput.
        _hiddenField.TextChanged += (_, _) => OnCodeInput(_hiddenField.Text ?? "");

        // RootHost is created by InitializeComponent, so the content can only be attached after
        // this call.
        InitializeComponent();
        // A Panel overlaps its children, which places the 1x1 centred field on top of the body
        // rather than below it.
        var stack = new Panel();
        stack.Children.Add(_bodyHost);
        stack.Children.Add(_hiddenField);
        RootHost.Child = stack;
        // Each element takes its brush from the current theme when it is built, so a theme change
        // needs a full rebuild.
        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, Rebuild);
        Rebuild();

        // 挂到视觉树后才能拿到键盘焦点；再 Post 一轮兜底，确保焦点进入隐藏输入框。
        AttachedToVisualTree += (_, _) =>
        {
            _hiddenField.Focus();
            Dispatcher.UIThread.Post(() => _hiddenField.Focus(), DispatcherPriority.Loaded);
        };
    }

    public IReadOnlyList<string> SafetyNotes
    {
        get => _safetyNotes;
        // Null becomes an empty list, so BuildSafetyCard's loop never sees null; setting the list
        // also redraws immediately.
        set { _safetyNotes = value ?? Array.Empty<string>(); Rebuild(); }
    }

    /// <summary>验证委托：输入 6 位密码，返回 null 表示成功，否则为错误文案。</summary>
    public Func<string, Task<string?>>? Verify { get; set; }
    /// <summary>忘记密码入口。</summary>
    public Action? OnForgot { get; set; }
    /// <summary>
    /// Invoked by the header close button and also automatically after a successful verification.
    /// </summary>
    public Action? OnClose { get; set; }
    /// <summary>节奏延迟，测试可覆写。</summary>
    public Func<TimeSpan, Task> Delay { get; set; } = Task.Delay;

    internal VerifyPhase Phase => _phase;
    internal string Code => _code;

    internal void OnCodeInput(string raw)
    {
        // Keeps the digits in order and then cuts them to six; for example, "12a3456789" becomes
        // "123456".
        var clamped = new string(raw.Where(char.IsDigit).Take(MaxDigits).ToArray());
        // Writing the filtered text back raises TextChanged again. That second pass now matches
        // its own filtered form and does the update, so each real change is handled once.
        if (!string.Equals(clamped, raw, StringComparison.Ordinal))
        {
            _code = clamped; _hiddenField.Text = clamped;    // 回写过滤后的值，触发的 TextChanged 会再走一遍
            return;
        }
        _code = clamped;
        // Typing after an error leaves the error state and clears the red styling.
        if (_phase == VerifyPhase.Error) _phase = VerifyPhase.Input;
        Rebuild();
        // The task is discarded. The phase guard in RunVerifyAsync stops an overlapping run, and
        // exceptions from Verify are caught there.
        if (clamped.Length == MaxDigits) _ = RunVerifyAsync();
    }

    internal async Task RunVerifyAsync()
    {
        // Ignores a repeat trigger, such as six digits being reached again while Verify is still
        // awaited.
        if (_phase == VerifyPhase.Verifying) return;
        _phase = VerifyPhase.Verifying; Rebuild();
        string? error;
        // A missing delegate counts as success. ConfigureAwait(true) resumes on the captured
        // context, so the controls are touched afterwards on the UI thread.
        try { error = Verify is null ? null : await Verify(_code).ConfigureAwait(true); }
        catch (Exception) { error = L.T("操作失败"); }
        if (error is null)
        {
            _phase = VerifyPhase.Success; Rebuild();
            // Keeps the success colours visible for 450 ms before closing; Delay can be replaced.
            await Delay(TimeSpan.FromMilliseconds(450)).ConfigureAwait(true);
            OnClose?.Invoke();
        }
        else
        {
            _errorText = error; _phase = VerifyPhase.Error; _shake = true; Rebuild();
            await Delay(TimeSpan.FromMilliseconds(400)).ConfigureAwait(true);
            // Clearing the field raises TextChanged while the phase is still Error.
            // OnCodeInput("") switches the phase to Input and rebuilds, and the lines here then
            // set Input again and redraw.
            _shake = false; _code = ""; _hiddenField.Text = ""; _phase = VerifyPhase.Input;
            Rebuild();
            _hiddenField.Focus();
        }
    }

    /// <summary>
    /// Builds the header, lock badge, prompt, code boxes, status message and safety card from the
    /// current fields, then swaps them in as a single child.
    /// </summary>
    private void Rebuild()
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = PanelUi.Text(_theme, "安全验证", 15, "TextMain", FontWeight.SemiBold).Loc();
        Grid.SetColumn(title, 0); header.Children.Add(title);
        var x = PanelUi.PlainButton(PanelUi.Icon(_theme, ClientIconAsset.Close, 12, "TextSub"), L.T("关闭"));
        x.Click += (_, _) => OnClose?.Invoke();
        Grid.SetColumn(x, 1); header.Children.Add(x);
        stack.Children.Add(new Border { Padding = new Thickness(20, 14), Child = header });
        stack.Children.Add(PanelUi.HDivider(_theme));

        var body = new StackPanel { Orientation = Orientation.Vertical };
        body.Children.Add(BuildLockBadge());
        body.Children.Add(new TextBlock
        {
            FontSize = 16, FontWeight = FontWeight.SemiBold,
            Foreground = _theme.B("TextMain"),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 20, 0, 0)
        }.LocText("请验证密钥以确认是你本人操作"));

        var hint = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(28, 28, 28, 0) };
        var label = PanelUi.Text(_theme, "请输入 6 位数密码", 13, "TextSub").Loc();
        Grid.SetColumn(label, 0); hint.Children.Add(label);
        var forgot = PanelUi.PlainButton(PanelUi.Text(_theme, "忘记密码？", 13, "Brand").Loc());
        forgot.Click += (_, _) => OnForgot?.Invoke();
        Grid.SetColumn(forgot, 1); hint.Children.Add(forgot);
        body.Children.Add(hint);

        body.Children.Add(BuildCodeBoxes());

        // Input and Success share the auto-verify hint. Error prefers the delegate's own text and
        // falls back to a default.
        var message = _phase switch
        {
            VerifyPhase.Verifying => L.T("验证中…"),
            VerifyPhase.Error => _errorText ?? L.T("密码错误，请重试"),
            _ => L.T("输入 6 位密码后将自动验证")
        };
        body.Children.Add(new Border
        {
            Margin = new Thickness(28, 16, 28, 0), Padding = new Thickness(0, 10),
            CornerRadius = new CornerRadius(6), Background = _theme.B("SearchBg"),
            Child = new TextBlock
            {
                Text = message, FontSize = 12,
                Foreground = _phase == VerifyPhase.Error ? new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C)) : _theme.B("TextSub"),
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center
            }
        });

        body.Children.Add(BuildSafetyCard());
        stack.Children.Add(body);
        _bodyHost.Child = stack;
    }

    private static Panel BuildLockBadge()
    {
        // 安全密钥图标，居中
        var badge = new Panel { Width = 104, Height = 104, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 28, 0, 0) };
        badge.Children.Add(new ColorIcon { AssetPath = "Client/public/security_verification_key",
            Size = 104, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        return badge;
    }

    private Panel BuildCodeBoxes()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(_shake ? -6 : 0, 14, 0, 0) };
        for (var i = 0; i < MaxDigits; i++)
        {
            var filled = i < _code.Length;
            // The active box is the next empty slot; with three digits entered it is index 3. No
            // box is active at six digits or outside the Input phase.
            var active = i == _code.Length && _phase == VerifyPhase.Input;
            row.Children.Add(CodeBox(filled, active));
        }
        // The transparent background makes the gaps between boxes hit-testable, so a click
        // anywhere across the row refocuses the hidden field.
        var panel = new Panel { Margin = new Thickness(28, 0, 28, 0), Background = Brushes.Transparent };
        panel.Children.Add(row);
        panel.PointerPressed += (_, _) => _hiddenField.Focus();
        return panel;
    }

    private Panel CodeBox(bool filled, bool active)
    {
        // In the Success and Error phases every box takes the phase colour whether filled or not.
        // Otherwise filled and active boxes use the Brand brush.
        var border = _phase switch
        {
            VerifyPhase.Success => new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53)),
            VerifyPhase.Error => new SolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C)),
            _ => filled || active ? _theme.B("Brand") : _theme.B("InputBorder")
        };
        var box = new Panel { Width = 48, Height = 48 };
        box.Children.Add(new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1.5), BorderBrush = border });
        // A dot stands for each entered digit, so the code itself is never drawn.
        if (filled)
        {
            box.Children.Add(new Ellipse { Width = 12, Height = 12, Fill = _theme.B("TextMain"),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        }
        return box;
    }

    private Border BuildSafetyCard()
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        head.Children.Add(new ClientIcon { Asset = ClientIconAsset.Privacy, Size = 15, Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x00)) });
        head.Children.Add(PanelUi.Text(_theme, "安全说明", 13, "TextMain", FontWeight.Medium).Loc());
        stack.Children.Add(head);
        // Each note gets a bullet prefix; an empty list leaves only the heading.
        foreach (var note in SafetyNotes)
            stack.Children.Add(new TextBlock { Text = "· " + note, FontSize = 12, Foreground = _theme.B("TextSub"), TextWrapping = TextWrapping.Wrap });
        return new Border
        {
            Margin = new Thickness(20, 20, 20, 20), Padding = new Thickness(14),
            CornerRadius = new CornerRadius(10), Background = _theme.B("SearchBg"),
            Child = stack
        };
    }
}
