/*
 * Builds the editing controls for batch-rename rules and keeps them bound to the view model's rule
 * list by rule index. Each field reads its starting value through SafeConfig, which returns null
 * instead of throwing for a missing view model, index or key. Each edit goes through SetConfig or
 * a sibling helper. These copy the rule's config dictionary, swap in a new rule record through
 * ReplaceRule, which assigns a fresh list to vm.Rules, and then call RulesChanged. Adding,
 * removing and retyping rules follow the same copy, assign and notify order, so no existing list
 * or dictionary is changed in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 批量重命名视图。
/// </summary>
public partial class BatchRenameView : UserControl
{
    // token 配色调色板。
    private static readonly string[] TokenPalette =
    [
        "X115F.TokenTeal", "X115F.TokenOrange", "X115F.TokenRed",
        "X115F.TokenPurple", "X115F.TokenGreen", "X115F.TokenBlue",
    ];

    /// <summary>
    /// Maps six fixed token names to theme resource keys, compared ordinally, so a lookup matches
    /// only the exact same characters.
    /// </summary>
    private static readonly Dictionary<string, string> TokenColors = new(StringComparer.Ordinal)
    {
        ["原文件名"] = "X115F.TokenBlue",
        ["艺术家"] = "X115F.TokenTeal",
        ["歌名"] = "X115F.TokenOrange",
        ["专辑"] = "X115F.TokenRed",
        ["时间"] = "X115F.TokenPurple",
        ["类型"] = "X115F.TokenGreen",
    };

    /// <summary>
    /// 批量重命名提示的停留时长。
    /// </summary>
    internal static readonly TimeSpan BatchRenameToastDuration = TimeSpan.FromSeconds(2);

    private Control BuildTextField(int index, string key, string placeholder, bool showsClear = false, bool multiline = false)
    {
        // A missing rule or key gives an empty box rather than null text.
        var current = SafeConfig(index, key)?.StringValue ?? "";
        var box = StyledTextField(current, placeholder);
        if (multiline) { box.AcceptsReturn = true; box.TextWrapping = TextWrapping.Wrap; box.Height = double.NaN; box.MinHeight = 30; }
        if (!showsClear)
        {
            // Every keystroke writes the whole text back, so the config always holds the current
            // box contents.
            box.TextChanged += (_, _) => SetConfig(index, key, new RuleConfigValue.StringVariant(box.Text ?? ""));
            return box;
        }
        // 带清空按钮的容器：清空按钮排在输入框与容器右缘之间。
        box.Background = Brushes.Transparent;
        // The inner box loses its own chrome because the Border returned below draws the same
        // background, border and corner radius around both the box and the clear button.
        box.BorderThickness = new Thickness(0);
        box.CornerRadius = new CornerRadius(0);
        box.Padding = new Thickness(0);
        var clear = PlainButton(Icon(Talrovik.Desktop.UI.ClientIconAsset.Close, 13, "X115.TextMuted"), null);
        clear.VerticalAlignment = VerticalAlignment.Center;
        clear.IsVisible = (box.Text ?? "").Length > 0;
        LocBindings.LocTip(clear, "清空");
        // Setting the text to empty raises TextChanged, and that handler both stores "" in the
        // config and hides the button.
        clear.Click += (_, _) => { box.Text = ""; box.Focus(); };
        box.TextChanged += (_, _) =>
        {
            SetConfig(index, key, new RuleConfigValue.StringVariant(box.Text ?? ""));
            // The clear button is shown only while there is text to clear.
            clear.IsVisible = (box.Text ?? "").Length > 0;
        };
        var wrapGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
        Grid.SetColumn(box, 0);
        wrapGrid.Children.Add(box);
        Grid.SetColumn(clear, 1);
        wrapGrid.Children.Add(clear);
        return new Border
        {
            Height = 30,
            Padding = new Thickness(10, 0),
            CornerRadius = new CornerRadius(6),
            Background = Brush("X115.SearchBg"),
            BorderBrush = Brush("X115.InputBorder"),
            BorderThickness = new Thickness(1),
            Child = wrapGrid,
        };
    }

    /// <summary>
    /// 不写入 <c>RenameRule.Config</c> 的输入框——变更内容通过 <paramref name="onChanged"/> 交给调用方。
    /// </summary>
    private TextBox BuildBareTextField(string initial, string placeholder, Action<string> onChanged)
    {
        var box = StyledTextField(initial, placeholder);
        box.TextChanged += (_, _) => onChanged(box.Text ?? "");
        return box;
    }

    /// <summary>
    /// 30px 高、6px 圆角、带边框描边、13px 字体的统一样式输入框。
    /// </summary>
    private TextBox StyledTextField(string initial, string placeholder) => new()
    {
        Text = initial,
        PlaceholderText = placeholder,
        FontSize = 13,
        Height = 30,
        MinHeight = 0,
        Padding = new Thickness(10, 0),
        CornerRadius = new CornerRadius(6),
        Background = Brush("X115.SearchBg"),
        BorderBrush = Brush("X115.InputBorder"),
        BorderThickness = new Thickness(1),
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    private NumericUpDown BuildNumberField(int index, string key, int defaultValue, int min, int max)
    {
        // A stored value outside the range is shown clamped, for example 150 with max 99 shows 99,
        // but the config keeps 150 until the user edits the field.
        var initial = Math.Clamp(SafeConfig(index, key)?.IntValue ?? defaultValue, min, max);
        var box = new NumericUpDown
        {
            Minimum = min,
            Maximum = max,
            Increment = 1,
            FormatString = "0",
            Value = initial,
            Width = 70,
            ShowButtonSpinner = false,
            FontSize = 13,
        };
        box.ValueChanged += (_, _) =>
        {
            // A null Value, such as an emptied box, writes nothing, so the config keeps its last
            // number.
            if (box.Value is { } v)
                SetConfig(index, key, new RuleConfigValue.IntVariant((int)Math.Clamp(v, min, max)));
        };
        return box;
    }

    private StackPanel BuildNumberRow(int index, string key, int def, int min, int max, string rangeHint)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(BuildNumberField(index, key, def, min, max));
        row.Children.Add(Text(rangeHint, 10, "X115.TextMuted"));
        return row;
    }

    private ComboBox BuildIntPicker(int index, string key, int def, params (int Int, string Label)[] options)
    {
        // With no stored value, def decides which option starts out selected.
        var cur = SafeConfig(index, key)?.IntValue ?? def;
        var picker = StyledPicker();
        var idx = 0;
        for (var i = 0; i < options.Length; i++)
        {
            var o = options[i];
            picker.Items.Add(new ComboBoxItem { Content = o.Label, Tag = o.Int });
            // Duplicate option values leave the last match selected, and a value with no match
            // falls back to option 0 without writing that choice to the config.
            if (o.Int == cur) idx = i;
        }
        picker.SelectedIndex = idx;
        picker.SelectionChanged += (_, _) =>
        {
            // Only items built above carry an int Tag, so an empty selection writes nothing.
            if (picker.SelectedItem is ComboBoxItem { Tag: int v })
                SetConfig(index, key, new RuleConfigValue.IntVariant(v));
        };
        return picker;
    }

    /// <summary>30px 高、6px 圆角、带边框描边、13px 字体的统一样式下拉框。</summary>
    private ComboBox StyledPicker() => new()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Height = 30,
        MinHeight = 0,
        Padding = new Thickness(10, 0),
        CornerRadius = new CornerRadius(6),
        Background = Brush("X115.SearchBg"),
        BorderBrush = Brush("X115.InputBorder"),
        BorderThickness = new Thickness(1),
        FontSize = 13,
        VerticalContentAlignment = VerticalAlignment.Center,
    };

    // ================================================================ shared controls

    /// <summary>安全读取某条规则的配置项（越界或缺失时返回 null）。</summary>
    private RuleConfigValue? SafeConfig(int index, string key)
    {
        var vm = Vm;
        // Returns null for a missing view model, an out-of-range index or an absent key, so
        // callers can fall back with ??.
        if (vm == null || index < 0 || index >= vm.Rules.Count) return null;
        return vm.Rules[index].Config.TryGetValue(key, out var v) ? v : null;
    }

    private void SetConfig(int index, string key, RuleConfigValue? value)
    {
        var vm = Vm;
        if (vm == null || index < 0 || index >= vm.Rules.Count) return;
        // The copy keeps the current rule's dictionary untouched, and the new rule record gets its
        // own dictionary.
        var cfg = new Dictionary<string, RuleConfigValue>(vm.Rules[index].Config);
        // A null value deletes the key instead of storing a null entry.
        if (value == null) cfg.Remove(key);
        else cfg[key] = value;
        ReplaceRule(vm, index, vm.Rules[index] with { Config = cfg });
        vm.RulesChanged();
    }

    private RenameRuleType? RuleTypeAt(int index)
    {
        var vm = Vm;
        // Out of range gives null rather than an exception.
        return vm == null || index < 0 || index >= vm.Rules.Count ? null : vm.Rules[index].Type;
    }

    /// <summary>
    /// 切换某条规则类型并清空其配置；部分类型预置 rename_str="原文件名"。
    /// </summary>
    private void SetRuleType(int index, RenameRuleType type)
    {
        var vm = Vm;
        if (vm == null || index < 0 || index >= vm.Rules.Count) return;
        // Changing the type throws away all the old config, since keys from one type need not fit
        // another. Only Music, Image and AddTime start with rename_str set to "原文件名".
        var cfg = new Dictionary<string, RuleConfigValue>();
        if (type is RenameRuleType.Music or RenameRuleType.Image or RenameRuleType.AddTime)
            cfg["rename_str"] = new RuleConfigValue.StringVariant("原文件名");
        // Building a new RenameRule rather than using "with" drops every field of the old rule
        // along with its config.
        ReplaceRule(vm, index, new RenameRule(type, cfg));
        vm.RulesChanged();
    }

    private void RemoveRule(int index)
    {
        var vm = Vm;
        // Removal is refused when only one rule is left, so the list never becomes empty.
        if (vm == null || index < 0 || index >= vm.Rules.Count || vm.Rules.Count <= 1) return;
        // Removing from a copy and assigning it gives vm.Rules a new list reference instead of
        // changing the old one.
        var list = new List<RenameRule>(vm.Rules);
        list.RemoveAt(index);
        vm.Rules = list;
        vm.RulesChanged();
    }

    private void AddRule()
    {
        var vm = Vm;
        // Adding stops at 15 rules. A new rule is appended at the end as FindAndReplace with empty
        // config.
        if (vm == null || vm.Rules.Count >= 15) return;
        var list = new List<RenameRule>(vm.Rules) { new(RenameRuleType.FindAndReplace) };
        vm.Rules = list;
        vm.RulesChanged();
    }

    /// <summary>写入重置文件名（最多 255 个字符），非空时开启 reset_func。</summary>
    private void SetResetFileName(int index, string text)
    {
        var vm = Vm;
        if (vm == null || index < 0 || index >= vm.Rules.Count) return;
        // Input of 300 characters keeps the first 255. Length counts UTF-16 code units.
        var name = text.Length > 255 ? text.Substring(0, 255) : text;
        // Other config keys of the rule are carried over, and only file_name and reset_func are
        // overwritten.
        var cfg = new Dictionary<string, RuleConfigValue>(vm.Rules[index].Config)
        {
            ["file_name"] = new RuleConfigValue.StringVariant(name),
            ["reset_func"] = new RuleConfigValue.IntVariant(name.Length != 0 ? 1 : 0),
        };
        ReplaceRule(vm, index, vm.Rules[index] with { Config = cfg });
        vm.RulesChanged();
    }

    /// <summary>从逗号分隔串里读取分割分量，并去除空项与重复项。</summary>
    private List<string> ReadTokens(int index)
    {
        // seen.Add returns false for a repeat, so Where keeps only the first occurrence and the
        // original order. For example, "原文件名,,歌名,原文件名" reads as [原文件名, 歌名].
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return (SafeConfig(index, "rename_str")?.StringValue ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Where(seen.Add)
            .ToList();
    }

    /// <summary>将分割分量写回配置并重绘规则面板。</summary>
    private void WriteTokens(int index, IReadOnlyList<string> tokens)
    {
        // Writing back gives the normalized string, so empty and duplicate entries dropped by
        // ReadTokens are gone from the config too.
        SetConfig(index, "rename_str", new RuleConfigValue.StringVariant(string.Join(",", tokens)));
        // The token controls are derived from this list, so the panel is rebuilt to show the new
        // order and count.
        RebuildRulesPanel();
    }

    // ================================================================ model mutation helpers

    private static void ReplaceRule(BatchRenameViewModel vm, int index, RenameRule rule)
    {
        // There is no bounds check here, so every caller checks the index first. Callers also call
        // RulesChanged afterwards, since this method only assigns the new list.
        var list = new List<RenameRule>(vm.Rules);
        list[index] = rule;
        vm.Rules = list;
    }
}
