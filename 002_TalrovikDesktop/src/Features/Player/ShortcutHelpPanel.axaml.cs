/*
 * Builds the player's keyboard-shortcut help overlay in code: a card with a title and close
 * button, one block per shortcut group laid out in two columns, and a closing hint. Reading
 * Sections rebuilds the shortcut table through T. The section titles, labels and keycaps get
 * lambdas that look their entries up by position in a fresh copy of that table, so the text comes
 * from a new translation whenever a lambda runs. Closing is reported to the owner through the
 * Dismissed callback, which the backdrop and the close button both fire.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System.Collections.Generic;
using static Talrovik.Desktop.Localization.L;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

internal sealed record ShortcutHelpSection(string Title, IReadOnlyList<ShortcutHelpItem> Items);

public partial class ShortcutHelpPanel : UserControl
{
    /// <summary>
    /// Expression-bodied, so every access builds a new list and calls T again. The lookups in
    /// BuildCard and ItemRow find entries by section and item position, so they depend on every
    /// read giving the same order and counts.
    /// </summary>
    private static IReadOnlyList<ShortcutHelpSection> Sections =>
    [
        new ShortcutHelpSection(T("播放控制"), [
            new ShortcutHelpItem([T("空格")], T("播放 / 暂停")),
            new ShortcutHelpItem(["K"], T("播放 / 暂停")),
            new ShortcutHelpItem(["→"], T("快进 5 秒")),
            new ShortcutHelpItem(["L"], T("快进 10 秒")),
            new ShortcutHelpItem(["←"], T("快退 5 秒")),
            new ShortcutHelpItem(["J"], T("快退 10 秒")),
        ]),
        new ShortcutHelpSection(T("屏幕"), [
            new ShortcutHelpItem(["F"], T("切换全屏")),
            new ShortcutHelpItem(["Esc"], T("关闭弹层 / 退出全屏 / 关闭播放器")),
        ]),
        new ShortcutHelpSection(T("音量"), [
            new ShortcutHelpItem(["↑"], T("增加音量")),
            new ShortcutHelpItem(["M"], T("静音 / 取消静音")),
            new ShortcutHelpItem(["↓"], T("减少音量")),
        ]),
        new ShortcutHelpSection(T("播放列表"), [
            new ShortcutHelpItem(["N"], T("下一个")),
            new ShortcutHelpItem(["End"], T("播放列表最后一个")),
            new ShortcutHelpItem(["P"], T("上一个")),
            new ShortcutHelpItem(["Home"], T("播放列表第一个")),
        ]),
        new ShortcutHelpSection(T("高级"), [
            new ShortcutHelpItem(["Shift", ","], T("上一帧（暂停时）")),
            new ShortcutHelpItem(["Shift", "←"], T("减速播放")),
            new ShortcutHelpItem(["Shift", "."], T("下一帧（暂停时）")),
            new ShortcutHelpItem(["Shift", "→"], T("加速播放")),
            new ShortcutHelpItem(["0-9"], T("跳转到视频的 0%–90%")),
            new ShortcutHelpItem(["C"], T("如果视频支持字幕，开启 / 关闭字幕")),
            new ShortcutHelpItem(["Shift", "?"], T("显示 / 隐藏此帮助")),
        ]),
    ];

    public ShortcutHelpPanel()
    {
        InitializeComponent();
        // A press on the backdrop requests dismissal. If Dismissed is null, nothing happens.
        ScrimHost.PointerPressed += (_, _) => Dismissed?.Invoke();
        // Marking card presses as handled stops them routing further. If the card sits inside the
        // backdrop, a click on the card then does not count as a click outside it.
        CardHost.PointerPressed += (_, e) => e.Handled = true;
        CardHost.Child = BuildCard();
    }

    /// <summary>
    /// Called by the backdrop press and the close button. Nothing in this class hides the panel
    /// itself, so the owner must do it here.
    /// </summary>
    public System.Action? Dismissed { get; set; }

    private StackPanel BuildCard()
    {
        StackPanel stack = new()
        {
            Spacing = 16
        };

        // The title column takes the remaining width, and the close button's column sizes to the
        // button.
        Grid header = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        TextBlock titleBlock = new()
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = PlayerPanelKit.White(0.9),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        titleBlock.LocText("键盘快捷键");
        Grid.SetColumn(titleBlock, 0);
        header.Children.Add(titleBlock);
        Button close = PlayerPanelKit.CloseButton(() => Dismissed?.Invoke(), 24, 12);
        Grid.SetColumn(close, 1);
        header.Children.Add(close);
        stack.Children.Add(header);

        IReadOnlyList<ShortcutHelpSection> sections = Sections;
        for (int index = 0; index < sections.Count; index++)
        {
            // A fresh copy for each pass, so every lambda captures its own value. Capturing index
            // itself would share one variable that ends equal to sections.Count, which would be
            // out of range when the lambda runs later.
            int sectionIndex = index;
            ShortcutHelpSection section = sections[index];

            StackPanel block = new()
            {
                Spacing = 8
            };

            TextBlock sectionTitle = new()
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = PlayerPanelKit.White(0.45)
            };
            sectionTitle.LocText(() => Sections[sectionIndex].Title);
            block.Children.Add(sectionTitle);

            Grid twoColumns = new()
            {
                ColumnDefinitions = new ColumnDefinitions("*,*")
            };
            // Rounds up for an odd count. Seven items give (7+1)/2 = 4 rows, and six give 3.
            int rows = (section.Items.Count + 1) / 2;
            for (int i = 0; i < rows; i++)
            {
                twoColumns.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            for (int i = 0; i < section.Items.Count; i++)
            {
                int itemIndex = i;
                StackPanel row = ItemRow(sectionIndex, itemIndex);
                // Items 0 and 1 form the first row and get no top gap, while later rows get 8. The
                // right margin of 8 keeps the two columns apart.
                row.Margin = new Avalonia.Thickness(0, i < 2 ? 0 : 8, 8, 0);
                // Items fill left to right, then down. For example, item 4 goes to row 2, column
                // 0, and item 5 to row 2, column 1.
                Grid.SetRow(row, i / 2);
                Grid.SetColumn(row, i % 2);
                twoColumns.Children.Add(row);
            }

            block.Children.Add(twoColumns);

            stack.Children.Add(block);
        }

        TextBlock footer = new()
        {
            FontSize = 11,
            Foreground = PlayerPanelKit.White(0.35),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        // The hint is localized from its source-text key, like the title above.
        footer.LocText("提示：按 Esc 或 Shift + ? 可关闭此窗口");
        stack.Children.Add(footer);

        return stack;
    }

    /// <summary>
    /// Builds one entry: the key chips joined by "+" separators, then the action label, which is
    /// cut off with an ellipsis when it does not fit.
    /// </summary>
    private static StackPanel ItemRow(int sectionIndex, int itemIndex)
    {
        ShortcutHelpItem item = Sections[sectionIndex].Items[itemIndex];
        StackPanel row = new()
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
        };

        StackPanel keys = new()
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 3,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        for (int i = 0; i < item.Keys.Count; i++)
        {
            // Separators go only between keys, so ["Shift", ","] shows as Shift + , and a
            // single-key item shows no "+".
            if (i > 0)
            {
                keys.Children.Add(new TextBlock
                {
                    Text = "+",
                    FontSize = 10,
                    FontWeight = FontWeight.Medium,
                    Foreground = PlayerPanelKit.White(0.4),
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                });
            }
            // Copied for the same closure reason as sectionIndex, so each keycap keeps its own key
            // position.
            int keyIndex = i;
            keys.Children.Add(PlayerPanelKit.Keycap(() => Sections[sectionIndex].Items[itemIndex].Keys[keyIndex]));
        }
        row.Children.Add(keys);

        TextBlock label = new()
        {
            FontSize = 12,
            Foreground = PlayerPanelKit.White(0.8),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label.LocText(() => Sections[sectionIndex].Items[itemIndex].Label);
        row.Children.Add(label);

        return row;
    }
}
