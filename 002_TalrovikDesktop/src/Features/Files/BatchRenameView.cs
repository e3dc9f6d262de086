/*
 * Builds the editing forms for one batch-rename rule, which is addressed by its index in the rule
 * list. BuildRuleTypePicker switches a rule's type. BuildRuleForm picks a type-specific form, and
 * most of those forms are stacks of BuildFormRow rows. Every control reads its starting value
 * through SafeConfig(index, key) and writes edits back through SetConfig (or SetResetFileName),
 * keyed by the same config strings. The controls share no state beyond those calls, except two:
 * the find-and-replace form registers a refresher in _ruleFormRefreshers, and the delete form's
 * range toggle calls RebuildRulesPanel to rebuild the controls.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.VisualTree;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

public partial class BatchRenameView
{
    /// <summary>规则类型下拉项：通过索引定位规则。</summary>
    private ComboBox BuildRuleTypePicker(int index, RenameRuleType current)
    {
        // Items are added in Enum.GetValues order, so the position of a type in this array is also
        // its item index in the picker.
        var picker = StyledPicker();
        RenameRuleType[] types = Enum.GetValues<RenameRuleType>();
        foreach (var type in types)
        {
            picker.Items.Add(new ComboBoxItem { Content = type.DisplayName(), Tag = type });
        }

        // This is set before the handler is attached, so the initial selection raises no change.
        // If current is not among the enum values, IndexOf returns -1 and nothing is selected.
        picker.SelectedIndex = Array.IndexOf(types, current);
        picker.SelectionChanged += (_, _) =>
        {
            // The comparison with RuleTypeAt(index) skips SetRuleType when the chosen type equals
            // the one already stored for that rule.
            if (picker.SelectedItem is ComboBoxItem { Tag: RenameRuleType next }
                && next != RuleTypeAt(index))
            {
                SetRuleType(index, next);
            }
        };
        return picker;
    }

    /// <summary>
    /// 规则表单行：左侧标签（固定宽；首行靠上对齐）+ 右侧控件。
    /// 控件统一靠左对齐。
    /// </summary>
    private Grid BuildFormRow(string label, Control content, bool required = false, bool top = false)
    {
        // There are three columns: a fixed 68-pixel label column, a 10-pixel gap, and the rest of
        // the width for the control.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("68,10,*") };
        var labelPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = top ? VerticalAlignment.Top : VerticalAlignment.Center,
        };
        labelPanel.Children.Add(Text(label, 12, "X115.TextSub"));
        if (required)
        {
            labelPanel.Children.Add(new TextBlock
            {
                Text = "*",
                FontSize = 12,
                Foreground = Brush("X115.Danger"),
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        // With top set, the label aligns to the top, and the 3-pixel margin brings it roughly
        // level with the first text line of a tall or multiline control.
        if (top)
        {
            labelPanel.Margin = new Thickness(0, 3, 0, 0);
        }

        Grid.SetColumn(labelPanel, 0);
        row.Children.Add(labelPanel);
        // This overrides any alignment the caller set on the control, so every form control hugs
        // the left edge.
        content.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(content, 2);
        row.Children.Add(content);
        return row;
    }

    /// <summary>
    /// CapsLook, StChange and ChangeHalfWidth share the generic single-choice form and store the
    /// chosen number under "func" or "convert". The display order need not follow the stored
    /// numbers: StChange lists 1, 4, 2. Any type not listed gets an empty Panel.
    /// </summary>
    private Panel BuildRuleForm(int index, RenameRuleType type) =>
        type switch
        {
            RenameRuleType.FindAndReplace => BuildFindAndReplaceForm(index),
            RenameRuleType.ResetAllFileName => BuildResetAllFileNameForm(index),
            RenameRuleType.AddStr => BuildAddStrForm(index),
            RenameRuleType.DelStr => BuildDelStrForm(index),
            RenameRuleType.MoveStr => BuildMoveStrForm(index),
            RenameRuleType.CapsLook => BuildSingleChoiceForm(index, "func",
            [
                (0, L.T("小写转大写")),
                (1, L.T("大写转小写")),
                (2, L.T("每个单词首字母大写")),
                (3, L.T("第一个字母大写")),
            ]),
            RenameRuleType.StChange => BuildSingleChoiceForm(index, "convert",
            [
                (1, L.T("繁体转简体")),
                (4, L.T("简体转繁体(香港)")),
                (2, L.T("简体转繁体(台湾)")),
            ]),
            RenameRuleType.ChangeHalfWidth => BuildSingleChoiceForm(index, "func",
            [
                (1, L.T("全角转中文半角")),
                (2, L.T("全角转英文半角")),
                (3, L.T("半角转中文全角")),
                (4, L.T("半角转英文全角")),
            ]),
            RenameRuleType.AddParent => BuildAddParentForm(index),
            RenameRuleType.AddSeparator => BuildAddSeparatorForm(index),
            RenameRuleType.Music => BuildTokenComposerForm(index, RenameRuleType.Music),
            RenameRuleType.Image => BuildTokenComposerForm(index, RenameRuleType.Image),
            RenameRuleType.AddTime => BuildAddTimeForm(index),
            RenameRuleType.Csv => BuildCsvRuleForm(index),
            _ => new Panel(),
        };

    private StackPanel BuildFindAndReplaceForm(int index)
    {
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(BuildFormRow(L.T("查找方法"),
            BuildIntPicker(index, "find_func", 0, (0, L.T("常规查找")), (1, L.T("正则查找")))));
        stack.Children.Add(
            BuildFormRow(L.T("查找内容"),
                BuildTextField(index, "find_str", L.T("输入要查找的内容"), multiline: true),
                required: true, top: true));
        stack.Children.Add(BuildFormRow(L.T("替换为"),
            BuildTextField(index, "replace_str", L.T("输入替换后的内容（留空则删除）"), multiline: true)));
        var hint = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        hint.Children.Add(Icon(ClientIconAsset.Info, 12, "X115.TextSub"));
        hint.Children.Add(LocBindings.Loc(Text("提示：留空表示删除查找到的内容", 12, "X115.TextSub")));
        stack.Children.Add(hint);
        // The stored "ignore" flag is the inverse of this checkbox. A missing value counts as
        // ignore = true, so the box starts unchecked. Unchecking writes ignore = true, and a null
        // check state counts as unchecked.
        var matchCase = new CheckBox { FontSize = 13, IsChecked = !(SafeConfig(index, "ignore")?.BoolValue ?? true) };
        matchCase = LocBindings.LocContent(matchCase, "匹配大小写字母");
        matchCase.IsCheckedChanged += (_, _) => SetConfig(index, "ignore",
            new RuleConfigValue.BoolVariant(!(matchCase.IsChecked ?? false)));
        stack.Children.Add(matchCase);
        // The box is disabled while find_func is 1, the regex mode per the picker above. The
        // handler also refuses to write find_first in that mode, so a stale toggle cannot change
        // it.
        var findFirst = new CheckBox
        {
            FontSize = 13,
            IsChecked = SafeConfig(index, "find_first")?.BoolValue ?? false,
            IsEnabled = SafeConfig(index, "find_func")?.IntValue != 1,
        };
        findFirst = LocBindings.LocContent(findFirst, "只匹配第一个");
        findFirst.IsCheckedChanged += (_, _) =>
        {
            if (SafeConfig(index, "find_func")?.IntValue != 1)
            {
                SetConfig(index, "find_first",
                    new RuleConfigValue.BoolVariant(findFirst.IsChecked ?? false));
            }
        };
        // The find_func picker lives in a separate control, so this closure re-reads find_func
        // each time it runs and updates the enabled state of the checkbox.
        _ruleFormRefreshers.Add(() =>
        {
            // 正则查找时「只匹配第一个」锁定
            findFirst.IsEnabled = SafeConfig(index, "find_func")?.IntValue != 1;
        });
        stack.Children.Add(findFirst);
        return stack;
    }

    private StackPanel BuildResetAllFileNameForm(int index)
    {
        var stack = new StackPanel { Spacing = 12 };
        // A missing file_name becomes an empty string, which the placeholder describes as keeping
        // the existing name.
        string fileName = SafeConfig(index, "file_name")?.StringValue ?? "";
        // Edits go through SetResetFileName rather than a plain SetConfig call, unlike the other
        // fields.
        TextBox nameBox = BuildBareTextField(fileName, L.T("留空则使用现有名称"),
            value => SetResetFileName(index, value));
        stack.Children.Add(BuildFormRow(L.T("新文件名"), nameBox));
        stack.Children.Add(BuildFormRow(L.T("序号位置"),
            BuildIntPicker(index, "serial_position", 0, (0, L.T("名称之前")), (1, L.T("名称之后")))));
        stack.Children.Add(BuildFormRow(L.T("开始序号"), BuildNumberRow(index, "start_serial", 1, 1, 999, "1~999")));
        stack.Children.Add(BuildFormRow(L.T("序号位数"), BuildNumberRow(index, "serial_len", 1, 1, 5, "1~5")));
        // When no separator is stored, option 5 is the default.
        stack.Children.Add(BuildFormRow(L.T("分隔符"), BuildIntPicker(index, "separator", 5,
            (0, L.T("无")),
            (1, L.T("破折号 -")),
            (2, L.T("句号 .")),
            (3, L.T("空格")),
            (4, L.T("下划线 _")),
            (5, L.T("顿号 、")))));
        return stack;
    }

    private StackPanel BuildAddStrForm(int index)
    {
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(BuildFormRow(L.T("添加内容"),
            BuildTextField(index, "str", L.T("输入要添加的字符")), required: true));
        stack.Children.Add(BuildFormRow(L.T("插入位置"), BuildNumberRow(index, "pos", 1, 1, 255, "1~255")));
        return stack;
    }

    private StackPanel BuildDelStrForm(int index)
    {
        var stack = new StackPanel { Spacing = 12 };
        (int, string)[] delTypes =
        [
            (1, L.T("字母")),
            (2, L.T("数字")),
            (3, L.T("特殊字符")),
            (4, L.T("序号&编号")),
            (5, L.T("标点符号")),
            (6, L.T("单位符号")),
            (7, L.T("箭头符号")),
            (8, L.T("制表符号")),
        ];
        // del_func is a comma-separated list of type numbers. Unparsable or negative entries are
        // dropped, and duplicates collapse. For example, "1,x,3,3" gives {1, 3}. This snapshot is
        // used only to set the initial check states.
        var selected = new HashSet<int>((SafeConfig(index, "del_func")?.StringValue ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s, out var v) ? v : -1)
            .Where(v => v >= 0));
        var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var (value, title) in delTypes)
        {
            var cb = new CheckBox
            {
                Content = title,
                FontSize = 13,
                IsChecked = selected.Contains(value),
                MinWidth = 76,
                Margin = new Thickness(0, 0, 6, 6),
            };
            cb.IsCheckedChanged += (_, _) =>
            {
                // Each handler re-reads the stored list instead of using the snapshot above, so
                // toggles made by sibling checkboxes are kept. SortedSet writes the list in
                // ascending order: checking 2 when "5,1" is stored writes "1,2,5".
                var set = new SortedSet<int>((SafeConfig(index, "del_func")?.StringValue ?? "")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => int.TryParse(s, out var v) ? v : -1)
                    .Where(v => v >= 0));
                if (cb.IsChecked == true)
                {
                    set.Add(value);
                }
                else
                {
                    set.Remove(value);
                }

                SetConfig(index, "del_func", new RuleConfigValue.StringVariant(string.Join(",", set)));
            };
            wrap.Children.Add(cb);
        }

        stack.Children.Add(BuildFormRow(L.T("删除类型"), wrap, top: true));

        // The position range counts as active exactly when a start_position key exists, whatever
        // its value.
        bool posEnabled = SafeConfig(index, "start_position") is not null;
        var posBox = new StackPanel { Spacing = 6 };
        var posToggle = new CheckBox { FontSize = 12, IsChecked = posEnabled };
        posToggle = LocBindings.LocContent(posToggle, "删除位置区间");
        posToggle.IsCheckedChanged += (_, _) =>
        {
            // Turning the range on seeds both ends with 1, and turning it off removes both keys.
            if (posToggle.IsChecked == true)
            {
                SetConfig(index, "start_position", new RuleConfigValue.IntVariant(1));
                SetConfig(index, "end_position", new RuleConfigValue.IntVariant(1));
            }
            else
            {
                SetConfig(index, "start_position", null);
                SetConfig(index, "end_position", null);
            }

            // The enabled state and opacity of the range panel are computed only when the form is
            // built, so the panel is rebuilt to show the new toggle state.
            RebuildRulesPanel();
        };
        posBox.Children.Add(posToggle);
        // When disabled, the range inputs are dimmed to 45% opacity and indented 20 pixels under
        // the toggle.
        var range = new StackPanel { Spacing = 6, Margin = new Thickness(20, 0, 0, 0), IsEnabled = posEnabled,
            Opacity = posEnabled ? 1 : 0.45 };
        var startLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        startLine.Children.Add(LocBindings.Loc(Text("从", 10, "X115.TextSub")));
        // Start and end positions take values from 1 to 251, and the muted caption below shows the
        // same range.
        startLine.Children.Add(BuildNumberField(index, "start_position", 1, 1, 251));
        startLine.Children.Add(BuildDirectionPicker(index, "start_direction"));
        range.Children.Add(startLine);
        var endLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        endLine.Children.Add(LocBindings.Loc(Text("至", 10, "X115.TextSub")));
        endLine.Children.Add(BuildNumberField(index, "end_position", 1, 1, 251));
        endLine.Children.Add(BuildDirectionPicker(index, "end_direction"));
        range.Children.Add(endLine);
        range.Children.Add(Text("1~251", 10, "X115.TextMuted"));
        posBox.Children.Add(range);
        stack.Children.Add(posBox);

        stack.Children.Add(BuildFormRow(L.T("指定字符"),
            BuildTextField(index, "del_str", L.T("输入要删除的字符"))));
        var delFirst = new CheckBox
        {
            FontSize = 13,
            IsChecked = SafeConfig(index, "del_first")?.BoolValue ?? false,
        };
        delFirst = LocBindings.LocContent(delFirst, "仅匹配第一个");
        // del_first is stored as a plain boolean, with a null check state saved as false.
        delFirst.IsCheckedChanged += (_, _) =>
            SetConfig(index, "del_first", new RuleConfigValue.BoolVariant(delFirst.IsChecked ?? false));
        stack.Children.Add(delFirst);
        return stack;
    }

    private ComboBox BuildDirectionPicker(int index, string key)
    {
        string? value = SafeConfig(index, key)?.StringValue;
        var picker = StyledPicker();
        picker.Width = 100;
        foreach (var (option, title) in new[] { ("leftToRight", L.T("从左往右")), ("rightToLeft", L.T("从右往左")) })
        {
            picker.Items.Add(new ComboBoxItem { Content = title, Tag = option });
        }

        // A missing or empty value, or "leftToRight", selects item 0. Any other stored string
        // shows as item 1, "rightToLeft".
        picker.SelectedIndex = string.IsNullOrEmpty(value) || value == "leftToRight" ? 0 : 1;
        picker.SelectionChanged += (_, _) =>
        {
            // The item's Tag string is written back, so the config holds "leftToRight" or
            // "rightToLeft" rather than an index.
            if (picker.SelectedItem is ComboBoxItem { Tag: string tag })
            {
                SetConfig(index, key, new RuleConfigValue.StringVariant(tag));
            }
        };
        return picker;
    }
}
