/*
 * Builds the small Avalonia controls used on the player's dark panels: brushes, text and chip
 * buttons, dividers, setting rows, a toggle pill, step and close buttons, keycaps, outline buttons
 * and a scrim. Each builder creates new controls on every call and wires the caller's Action to
 * the button's Click, or to PointerPressed for the scrim. Text builders take a Func<string> and
 * pass their TextBlock through LocBindings.LocText, and the string overloads just wrap the string
 * in a lambda. SetTextButtonForeground and SetChipActive restyle a button after it is built, but
 * they change its label only when the button's Content is a TextBlock.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Player;

// 播放器侧栏(队列 / 用户中心)与均衡器共用的白透明组件工具箱。
// 所有控件色都读自 Host 的 PlayerColors token 动态资源,保证主题/字体切换时联动。
internal static class PlayerPanelKit
{
    // 播放器深色面板上的几种标准霞光强调色。
    public static readonly IBrush Brand = PlayerColors.Brand;
    /// <summary>
    /// Gold is read from PlayerColors.DefOrigin, and GoldAlpha below uses the matching
    /// DefOriginAlpha, so the two stay one colour family.
    /// </summary>
    public static readonly IBrush Gold = PlayerColors.DefOrigin;
    public static readonly IBrush Star = PlayerColors.Star;
    public static readonly IBrush Danger = PlayerColors.Delete;

    // 侧栏背景档位。
    public static readonly IBrush CardBg = PlayerColors.CardBg;
    public static readonly IBrush SheetBg = PlayerColors.SheetBg;
    public static readonly IBrush UpgradeCardBg = PlayerColors.UpgradeCardBg;
    /// <summary>
    /// DrawerBg comes from PlayerColors.DrawerBase, not from a member with the same name.
    /// </summary>
    public static readonly IBrush DrawerBg = PlayerColors.DrawerBase;

    /// <summary>
    /// Each of these helpers asks PlayerColors for a brush on every call, while the static readonly
    /// fields above are read only once, when the class is first initialized.
    /// </summary>
    public static IBrush White(double opacity) => PlayerColors.White(opacity);
    public static IBrush Black(double opacity) => PlayerColors.Black(opacity);
    public static IBrush BrandAlpha(double opacity) => PlayerColors.BrandAlpha(opacity);
    public static IBrush GoldAlpha(double opacity) => PlayerColors.DefOriginAlpha(opacity);

    // 无底无边的点击热区(图标按钮/行点击/chip 步进)。
    public static Button Plain(object content, Action onClick, Func<string>? tooltip = null)
    {
        // With no background, border or padding, the content alone sets the button's size, and
        // stretched horizontal content lets a full-width row respond to clicks across its whole
        // width.
        var b = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // A tooltip is attached only when a delegate is given; passing a Func instead of a string
        // lets LocTip re-read the text later.
        if (tooltip != null) Localization.LocBindings.LocTip(b, tooltip);

        // The sender and event args are ignored, so onClick takes no arguments and has to capture
        // any state it needs.
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>纯文字按钮(侧栏底栏 安装升级 / 立即安装 等),前景色由调用方给定。</summary>
    public static Button TextButton(string text, IBrush foreground, Action onClick,
        double fontSize = 11, bool enabled = true)
        => TextButton(() => text, foreground, onClick, fontSize, enabled);

    /// <summary>文案响应 Loc 语言变更的纯文字按钮。</summary>
    public static Button TextButton(Func<string> text, IBrush foreground, Action onClick,
        double fontSize = 11, bool enabled = true)
    {
        var label = new TextBlock { FontSize = fontSize, Foreground = foreground, VerticalAlignment = VerticalAlignment.Center };
        // TextButton reuses Plain without a tooltip and then switches content alignment from
        // Stretch to Center, so the label sits in the middle of the hit area.
        var b = Plain(Localization.LocBindings.LocText(label, text), onClick);
        b.HorizontalContentAlignment = HorizontalAlignment.Center;
        // When enabled is false the button is disabled, so onClick is not raised until a caller
        // sets IsEnabled back to true.
        b.IsEnabled = enabled;
        return b;
    }

    /// <summary>切换文字按钮颜色(重绘取色用,如视频开关的 开/关)。</summary>
    public static void SetTextButtonForeground(Button button, IBrush foreground)
    {
        // If Content is anything other than a TextBlock, the call does nothing and reports no
        // error.
        if (button.Content is TextBlock tb) tb.Foreground = foreground;
    }

    /// <summary>保存式 chip 选中样式(字号/记忆时长)。选中 = 霞光字 + 浅霞光底 + 霞光描边。</summary>
    public static void SetChipActive(Button chip, bool active)
    {
        // Only the label depends on Content being a TextBlock; the background and border below are
        // set whatever the content is.
        if (chip.Content is TextBlock tb)
        {
            tb.FontWeight = active ? FontWeight.Medium : FontWeight.Normal;
            tb.Foreground = active ? Brand : White(0.8);
        }
        // These brushes match the ones Chip uses, so a chip built by Chip can be toggled in place;
        // for example, active=true gives Medium weight, Brand text, BrandAlpha(0.12) fill and a
        // Brand border. BorderThickness is not set here, so it keeps the value it had when the
        // chip was built.
        chip.Background = active ? BrandAlpha(0.12) : White(0.08);
        chip.BorderBrush = active ? (IBrush)Brand : Brushes.Transparent;
    }

    /// <summary>分割线(opacity 档:队列 0.18、跨端/劳模视界 0.1)。</summary>
    public static Border Divider(double opacity = 0.1, double verticalMargin = 4, double leftInset = 0) => new()
    {
        Height = 1,
        Background = White(opacity),
        Margin = new Thickness(leftInset, verticalMargin, 0, verticalMargin)
    };

    /// <summary>等分 chip(跨端/劳模视界的方向·模式切换,全宽等分)。
    /// 悬浮手型游标;选中 = 霞光字 + 霞光 0.12 底
    /// + 霞光描边(实色底色的用法见 <see cref="ChipSolid(string, bool, Action, bool)"/>)。</summary>
    public static Button Chip(string text, bool active, Action onTap, bool stretch = true)
        => Chip(() => text, active, onTap, stretch);

    /// <summary>文案响应 Loc 语言变更的等分 chip。</summary>
    public static Button Chip(Func<string> text, bool active, Action onTap, bool stretch = true)
        => ChipCore(text, active, onTap, stretch,
            active ? Brand : White(0.8),
            active ? BrandAlpha(0.12) : White(0.08),
            active ? Brand : Brushes.Transparent,
            corner: 6, paddingH: 2);

    /// <summary>实色 chip(用于队列的 查找卡顿 / 使用帮助 等):
    /// 选中 = 霞光实色底 + 白字,未选中 = 白 0.8 字 + 白 0.08 底;圆角 7 + 横向 9 内边距。</summary>
    public static Button ChipSolid(string text, bool active, Action onTap, bool stretch = true)
        => ChipSolid(() => text, active, onTap, stretch);

    /// <summary>文案响应 Loc 语言变更的实色 chip。</summary>
    public static Button ChipSolid(Func<string> text, bool active, Action onTap, bool stretch = true)
        => ChipCore(text, active, onTap, stretch,
            foreground: White(active ? 1 : 0.8),
            background: active ? Brand : White(0.08),
            border: Brushes.Transparent,
            corner: 7, paddingH: 9);

    /// <summary>
    /// Both chip styles come from this one builder and differ only in their brushes, corner radius
    /// and horizontal padding: Chip uses corner 6 and padding (2, 6), and ChipSolid uses corner 7
    /// and padding (9, 6), which means paddingH on the left and right and 6 on the top and bottom.
    /// </summary>
    private static Button ChipCore(Func<string> text, bool active, Action onTap, bool stretch,
        IBrush foreground, IBrush background, IBrush border, double corner, double paddingH)
    {
        // The ellipsis trimming keeps a long label inside a narrow column of ChipsRow instead of
        // letting it widen the chip.
        var label = new TextBlock
        {
            FontSize = 12,
            FontWeight = active ? FontWeight.Medium : FontWeight.Normal,
            Foreground = foreground,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var root = new Button
        {
            Content = Localization.LocBindings.LocText(label, text),
            Background = background,
            BorderBrush = border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(corner),
            Padding = new Thickness(paddingH, 6),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // When stretch is false, HorizontalAlignment is left at its default.
        if (stretch) root.HorizontalAlignment = HorizontalAlignment.Stretch;

        root.Click += (_, _) => onTap();
        return root;
    }

    /// <summary>等分 chips 行:每个选项按钮各占等宽列,4px 间距。</summary>
    public static Grid ChipsRow(IReadOnlyList<Control> chips)
    {
        // Every chip gets its own Star column, so all columns are the same width; with three chips
        // the columns are 1*,1*,1* and the left margins are 0, 4 and 4. This overwrites any Margin
        // a chip already had, and an empty list returns a grid with no columns.
        var grid = new Grid();
        for (var i = 0; i < chips.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var chip = chips[i];
            chip.Margin = new Thickness(i == 0 ? 0 : 4, 0, 0, 0);
            Grid.SetColumn(chip, i);
            grid.Children.Add(chip);
        }
        return grid;
    }

    /// <summary>带标签的设置行(左侧灰阶标签 + 右侧 options)。
    /// labelTop = true 时标签顶对齐上移 6px,用于 options 自身较高的 chips 行。</summary>
    public static Grid SettingRow(string label, Control options, bool labelTop = false,
        double labelWidth = 44)
        => SettingRow(() => label, options, labelTop, labelWidth);

    /// <summary>文案响应 Loc 语言变更的设置行。</summary>
    public static Grid SettingRow(Func<string> label, Control options, bool labelTop = false,
        double labelWidth = 44)
    {
        // The label takes an Auto column and the options take the rest; the row's margin is 16 at
        // the sides and 8 above and below.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(16, 8) };
        // The label gets a fixed width (44 by default), so labels in stacked rows line up; with
        // labelTop it is top-aligned and pushed down by 6, which lines it up with the first line
        // of a taller chips row.
        var tb = new TextBlock
        {
            FontSize = 12,
            Foreground = White(0.55),
            Width = labelWidth,
            VerticalAlignment = labelTop ? VerticalAlignment.Top : VerticalAlignment.Center,
            Margin = new Thickness(0, labelTop ? 6 : 0, 6, 0)
        };
        var labelControl = Localization.LocBindings.LocText(tb, label);
        Grid.SetColumn(labelControl, 0);
        grid.Children.Add(labelControl);
        // The options control is placed into this grid as it is passed in; no copy is made.
        Grid.SetColumn(options, 1);
        grid.Children.Add(options);
        return grid;
    }

    /// <summary>小开关:40×22 胶囊轨 + 白球(在播放器里
    /// 复用到"持久记忆界面个性"这类设置开关)。on = onBrush 轨 + 球靠右。</summary>
    public static Control TogglePill(bool on, IBrush onBrush) => new Panel
    {
        Width = 40,
        Height = 22,
        Children =
        {
            new Border
            {
                // The pill is drawn only: its on state is fixed when it is built and it has no
                // click handler. The 16px knob is centred in the 22px track, which leaves 3px
                // above and below, and its 3px side margin puts it at x 3–19 when off and 21–37
                // when on.
                Width = 40, Height = 22, CornerRadius = new CornerRadius(11),
                Background = on ? onBrush : White(0.15)
            },
            new Ellipse
            {
                Width = 16, Height = 16, Fill = Brushes.White,
                HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(3, 0)
            }
        }
    };

    /// <summary>+/- 圆钮:再点一票 / 减少票数 用;
    /// 圆底(白 0.1)+ 水平条,plus = 再画一条竖条成十字。</summary>
    public static Button StepButton(bool plus, Action onClick)
    {
        // A 28px circle holds a centred 12×2 bar; when plus is true a 2×12 bar is added on top,
        // which turns the minus into a cross.
        var root = new Panel { Width = 28, Height = 28 };
        root.Children.Add(new Ellipse { Width = 28, Height = 28, Fill = White(0.1) });
        root.Children.Add(new Rectangle
        {
            Width = 12, Height = 2, Fill = White(0.9),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        });
        if (plus)
        {
            root.Children.Add(new Rectangle
            {
                Width = 2, Height = 12, Fill = White(0.9),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            });
        }
        // The tooltip key is chosen from plus, which is captured when the button is built.
        return Plain(root, onClick, () => L.T(plus ? "增加" : "减少"));
    }

    /// <summary>快捷键键帽:圆角 5 描边底 + 键名;
    /// 浮窗的 基准速度(上/下)/ 快进快退(左/右)复用。</summary>
    public static Border Keycap(string key) => Keycap(() => key);

    /// <summary>文案响应 Loc 语言变更的快捷键键帽。</summary>
    public static Border Keycap(Func<string> key)
    {
        var tb = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            Foreground = White(0.85),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A height of 22 and MinWidth of 22 keep a one-character key square, and longer key names
        // grow from the 7px side padding.
        return new Border
        {
            Background = White(0.08),
            BorderBrush = White(0.18),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Height = 22,
            MinWidth = 22,
            Padding = new Thickness(7, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Localization.LocBindings.LocText(tb, key)
        };
    }

    /// <summary>圆形 X 关闭钮:白 0.08 圆底 + 白 0.6 X
    /// 图标。播放器队列行 移除 / 浮窗"关闭浮窗"复用。</summary>
    public static Button CloseButton(Action onClick, double size = 24, double iconSize = 12)
    {
        // The circle and its hit area both follow size (24 by default), and the icon is centred at
        // iconSize, so changing one does not scale the other.
        var root = new Panel { Width = size, Height = size };
        root.Children.Add(new Ellipse { Width = size, Height = size, Fill = White(0.08) });
        root.Children.Add(new ClientIcon
        {
            AssetPath = "Client/public/close",
            Size = iconSize,
            Foreground = White(0.6),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        return Plain(root, onClick, () => L.T("关闭"));
    }

    /// <summary>底部描边按钮:透明底 + 白 0.25 描边,
    /// 13px 白 0.85 字,横向 24 / 纵向 8 内边距;完整播放视频 / 切换为迷你模式复用。
    /// foreground 不为空时改用该前景色。</summary>
    public static Button OutlineButton(string text, Action onClick, IBrush? foreground = null)
        => OutlineButton(() => text, onClick, foreground);

    /// <summary>文案响应 Loc 语言变更的底部描边按钮("切换为迷你模式 / 完整播放视频" 随模式切)。</summary>
    public static Button OutlineButton(Func<string> text, Action onClick, IBrush? foreground = null)
    {
        // When foreground is null, the label falls back to White(0.85).
        var tb = new TextBlock { FontSize = 13, Foreground = foreground ?? White(0.85), HorizontalAlignment = HorizontalAlignment.Center };
        var b = new Button
        {
            Content = Localization.LocBindings.LocText(tb, text),
            Background = Brushes.Transparent,
            BorderBrush = White(0.25),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(24, 8),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>遮罩:黑 opacity 底,按下时回调 onTap。</summary>
    public static Border Scrim(double opacity, Action onTap)
    {
        // The scrim is a Border rather than a Button, so it has no Click; onTap runs on
        // PointerPressed, when any pointer is pressed, without waiting for release.
        var b = new Border { Background = Black(opacity) };
        b.PointerPressed += (_, _) => onTap();
        return b;
    }
}
