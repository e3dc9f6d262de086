/*
 * Models a rename-rule config value as a closed set of three variants, each readable as a bool, an
 * int or a string. It also converts rename rule types to and from their form names and display
 * labels.
 */
namespace Zalbelor.Net.Files;

/// <summary>One value of a rename rule's config: a bool, an int or a string.</summary>
public abstract record RuleConfigValue
{
    /// <summary>
    /// The private constructor keeps every subtype nested here, so the switches below meet only
    /// these three variants.
    /// </summary>
    private RuleConfigValue() { }

    public sealed record BoolVariant(bool Value) : RuleConfigValue;
    public sealed record IntVariant(int Value) : RuleConfigValue;
    public sealed record StringVariant(string Value) : RuleConfigValue;

    /// <summary>
    /// Only the exact strings "true" and "1" read as true; "True" or "yes" give false.
    /// </summary>
    public bool BoolValue => this switch
    {
        BoolVariant b => b.Value,
        IntVariant i => i.Value != 0,
        StringVariant s => s.Value is "true" or "1",
        _ => false
    };

    /// <summary>
    /// A string that int.TryParse rejects reads as 0.
    /// </summary>
    public int IntValue => this switch
    {
        IntVariant i => i.Value,
        BoolVariant b => b.Value ? 1 : 0,
        StringVariant s => int.TryParse(s.Value, out var v) ? v : 0,
        _ => 0
    };

    /// <summary>
    /// Ints are formatted with the invariant culture, so the text does not depend on local
    /// settings.
    /// </summary>
    public string StringValue => this switch
    {
        StringVariant s => s.Value,
        IntVariant i => i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        BoolVariant b => b.Value ? "true" : "false",
        _ => ""
    };

    /// <summary>The value as sent in a form field.</summary>
    public string FormValue => StringValue;
}

public static class RenameRuleTypeExtensions
{
    /// <summary>
    /// Lowercases the first letter of the enum name, e.g. FindAndReplace becomes "findAndReplace".
    /// </summary>
    public static string ToApiValue(this RenameRuleType type) =>
        char.ToLowerInvariant(type.ToString()[0]) + type.ToString()[1..];

    public static bool TryFromApiValue(string value, out RenameRuleType type)
    {
        // "audio" is how Music goes out in the form.
        if (value == "audio") { type = RenameRuleType.Music; return true; }
        // Any other value is matched by scanning every enum member through ToApiValue.
        foreach (var t in Enum.GetValues<RenameRuleType>())
            if (t.ToApiValue() == value) { type = t; return true; }
        // An unknown value leaves type at its default and returns false.
        type = default;
        return false;
    }

    /// <summary>
    /// A type without a label falls back to its enum name.
    /// </summary>
    public static string DisplayName(this RenameRuleType type) => type switch
    {
        RenameRuleType.FindAndReplace => "查找替换",
        RenameRuleType.AddParent => "添加父目录名称",
        RenameRuleType.Csv => "CSV 导入",
        RenameRuleType.ResetAllFileName => "重命名所有文件",
        RenameRuleType.AddSeparator => "添加分割符",
        RenameRuleType.AddStr => "添加字符串",
        RenameRuleType.DelStr => "删除字符",
        RenameRuleType.MoveStr => "移动字符",
        RenameRuleType.CapsLook => "大小写转换",
        RenameRuleType.StChange => "简繁转换",
        RenameRuleType.Music => "添加音乐元数据",
        RenameRuleType.Image => "添加图片信息",
        RenameRuleType.ChangeHalfWidth => "半角全角转换",
        RenameRuleType.AddTime => "添加创建时间或修改时间",
        _ => type.ToString()
    };
}
