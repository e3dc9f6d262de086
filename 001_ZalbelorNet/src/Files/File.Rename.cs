/*
 * Converts rename rules between three forms: the typed record, an indexed form-field map and a
 * JSON array that can be parsed back. FuncListForm fills each rule's config from per-type defaults
 * before flattening it. RulesJSONString writes only the keys a rule actually holds. ParseRulesJSON
 * reads that JSON back, turning camelCase keys into snake_case so that rules written by
 * RulesJSONString come back with their original keys. Smaller helpers convert key casing and
 * coerce JSON values, a record holds storage figures, and a mapping turns membership marks into
 * VIP levels.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Zalbelor.Net;
using Microsoft.Extensions.Logging;

namespace Zalbelor.Net.Files;

// MARK: - Rename

public sealed record RenameRule : IEquatable<RenameRule>
{
    /// <summary>
    /// Identity only: Equals and GetHashCode ignore it, so two rules with the same type and config
    /// are equal even when their Ids differ.
    /// </summary>
    public Guid Id { get; init; }
    public RenameRuleType Type { get; init; }
    public IReadOnlyDictionary<string, RuleConfigValue> Config { get; init; }

    public RenameRule(
        RenameRuleType type,
        IReadOnlyDictionary<string, RuleConfigValue>? config = null,
        Guid? id = null)
    {
        // Each rule built without an explicit id, including every rule made by ParseRulesJSON,
        // gets a fresh random Guid.
        Id = id ?? Guid.NewGuid();
        Type = type;
        // A null config becomes an empty dictionary, so the other members can read Config without
        // null checks.
        Config = config ?? new Dictionary<string, RuleConfigValue>();
    }

    /// <summary>
    /// Compares type and config entry by entry; the count check plus the one-way lookup is enough,
    /// because equal counts with every key of this rule found in the other mean both key sets
    /// match.
    /// </summary>
    public bool Equals(RenameRule? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        if (Type != other.Type) return false;
        if (Config.Count != other.Config.Count) return false;
        foreach (var (k, v) in Config)
            if (!other.Config.TryGetValue(k, out var ov) || !v.Equals(ov))
                return false;
        return true;
    }

    /// <summary>
    /// XOR-ing each key/value hash makes the result independent of dictionary order, matching
    /// Equals, which does not depend on order either.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = 0;
        foreach (var (k, v) in Config) hash ^= HashCode.Combine(k, v);
        return HashCode.Combine(Type, hash);
    }

    /// <summary>
    /// A missing key reads as an empty string, so the Length checks below treat an absent value and
    /// an empty one alike.
    /// </summary>
    private string Str(string key) =>
        Config.TryGetValue(key, out var val) ? val.StringValue : "";

    /// <summary>
    /// Decides whether a rule carries enough settings to act on; for example an AddStr rule with no
    /// "str", or with an empty one, is not effective. FuncListForm then sends an empty config for
    /// that rule.
    /// </summary>
    public bool IsEffective =>
        Type switch
        {
            RenameRuleType.FindAndReplace => Str("find_str").Length > 0,
            RenameRuleType.AddStr => Str("str").Length > 0,
            RenameRuleType.CapsLook => Config.ContainsKey("func"),
            RenameRuleType.StChange => Config.ContainsKey("convert"),
            RenameRuleType.ChangeHalfWidth => Config.ContainsKey("func"),
            RenameRuleType.DelStr => Str("del_func").Length > 0 || Str("del_str").Length > 0 || Config.ContainsKey("start_position"),
            RenameRuleType.Music or RenameRuleType.Image or RenameRuleType.AddTime => Str("rename_str").Length > 0,
            RenameRuleType.Csv => Str("file_pick_code").Length > 0,
            RenameRuleType.AddParent or RenameRuleType.ResetAllFileName
                or RenameRuleType.AddSeparator or RenameRuleType.MoveStr => true,
            _ => false
        };

    /// <summary>
    /// Builds a new dictionary of default settings on every access; FuncListForm copies it and lets
    /// the rule's own config override each key. Types not listed get no defaults.
    /// </summary>
    internal IReadOnlyDictionary<string, RuleConfigValue> TypeDefaultConfig =>
        Type switch
        {
            RenameRuleType.FindAndReplace =>
                new Dictionary<string, RuleConfigValue>
                {
                    ["find_func"] = (RuleConfigValue)new RuleConfigValue.IntVariant(0),
                    ["find_str"] = (RuleConfigValue)new RuleConfigValue.StringVariant(""),
                    ["replace_str"] = (RuleConfigValue)new RuleConfigValue.StringVariant(""),
                    ["ignore"] = (RuleConfigValue)new RuleConfigValue.BoolVariant(true),
                    ["find_first"] = (RuleConfigValue)new RuleConfigValue.BoolVariant(false),
                },
            RenameRuleType.ResetAllFileName =>
                new Dictionary<string, RuleConfigValue>
                {
                    ["file_name"] = (RuleConfigValue)new RuleConfigValue.StringVariant(""),
                    ["reset_func"] = (RuleConfigValue)new RuleConfigValue.IntVariant(0),
                    ["serial_position"] = (RuleConfigValue)new RuleConfigValue.IntVariant(0),
                    ["start_serial"] = (RuleConfigValue)new RuleConfigValue.IntVariant(1),
                    ["serial_len"] = (RuleConfigValue)new RuleConfigValue.IntVariant(1),
                    ["separator"] = (RuleConfigValue)new RuleConfigValue.IntVariant(5),
                },
            RenameRuleType.AddSeparator =>
                new Dictionary<string, RuleConfigValue>
                {
                    ["separator"] = (RuleConfigValue)new RuleConfigValue.IntVariant(1),
                    ["pos"] = (RuleConfigValue)new RuleConfigValue.IntVariant(1),
                },
            RenameRuleType.AddStr =>
                new Dictionary<string, RuleConfigValue>
                {
                    ["str"] = (RuleConfigValue)new RuleConfigValue.StringVariant(""),
                    ["pos"] = (RuleConfigValue)new RuleConfigValue.IntVariant(1),
                },
            RenameRuleType.DelStr =>
                new Dictionary<string, RuleConfigValue>
                {
                    ["del_func"] = (RuleConfigValue)new RuleConfigValue.StringVariant(""),
                    ["del_str"] = (RuleConfigValue)new RuleConfigValue.StringVariant(""),
                    ["del_first"] = (RuleConfigValue)new RuleConfigValue.BoolVariant(false),
                    ["start_direction"] = (RuleConfigValue)new RuleConfigValue.StringVariant("leftToRight"),
                    ["end_direction"] = (RuleConfigValue)new RuleConfigValue.StringVariant("leftToRight"),
                },
            RenameRuleType.MoveStr =>
                new Dictionary<string, RuleConfigValue>
                {
                    ["from"] = (RuleConfigValue)new RuleConfigValue.IntVariant(1),
                    ["to"] = (RuleConfigValue)new RuleConfigValue.IntVariant(1),
                },
            RenameRuleType.AddParent =>
                new Dictionary<string, RuleConfigValue>
                {
                    ["level"] = (RuleConfigValue)new RuleConfigValue.IntVariant(1),
                    ["position"] = (RuleConfigValue)new RuleConfigValue.IntVariant(1),
                    ["separator"] = (RuleConfigValue)new RuleConfigValue.IntVariant(0),
                },
            RenameRuleType.Music or RenameRuleType.Image =>
                new Dictionary<string, RuleConfigValue>
                {
                    ["rename_str"] = (RuleConfigValue)new RuleConfigValue.StringVariant(""),
                },
            RenameRuleType.AddTime =>
                new Dictionary<string, RuleConfigValue>
                {
                    ["type"] = (RuleConfigValue)new RuleConfigValue.IntVariant(1),
                    ["rename_str"] = (RuleConfigValue)new RuleConfigValue.StringVariant(""),
                },
            _ => new Dictionary<string, RuleConfigValue>(),
        };

    /// <summary>
    /// Types whose config keys go into the form exactly as stored; all others are converted to
    /// camelCase.
    /// </summary>
    static readonly HashSet<RenameRuleType> KeepsSnakeKeys =
        new() { RenameRuleType.Music, RenameRuleType.Image, RenameRuleType.AddTime, RenameRuleType.Csv };

    /// <summary>
    /// Unlike the form set, this one leaves out Csv, so Csv config keys are camelCased in JSON but
    /// keep snake_case in the form.
    /// </summary>
    static readonly HashSet<RenameRuleType> JsonKeepsSnakeKeys =
        new() { RenameRuleType.Music, RenameRuleType.Image, RenameRuleType.AddTime };

    /// <summary>
    /// Flattens rules into keys such as "func_list[0][name]" and "func_list[0][config][findStr]".
    /// For example an AddStr rule with str "ab" yields name, config[str] = "ab" and config[pos]
    /// taken from the default of 1.
    /// </summary>
    public static IReadOnlyDictionary<string, string> FuncListForm(IReadOnlyList<RenameRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        var form = new Dictionary<string, string>();
        // An empty list is replaced by one CapsLook rule with no config. That rule is not
        // effective, so the output is its name plus an empty config entry.
        var effective = rules.Count == 0
            ? (IReadOnlyList<RenameRule>)[new RenameRule(RenameRuleType.CapsLook)]
            : rules;

        for (int i = 0; i < effective.Count; i++)
        {
            var rule = effective[i];
            // Music is the only type whose name here differs from ToApiValue; it is sent as
            // "audio".
            form[$"func_list[{i}][name]"] = rule.Type == RenameRuleType.Music ? "audio" : rule.Type.ToApiValue();
            // The empty "config" entry stands in for all per-key entries of a rule that is not
            // effective.
            if (!rule.IsEffective) { form[$"func_list[{i}][config]"] = ""; continue; }

            var merged = new Dictionary<string, RuleConfigValue>(rule.TypeDefaultConfig);
            foreach (var (k, v) in rule.Config) merged[k] = v;

            // If either position is given, both are written, and a missing one defaults to 1. For
            // example start_position 3 alone gives start 3 and end 1.
            if (rule.Type == RenameRuleType.DelStr &&
                (rule.Config.ContainsKey("start_position") || rule.Config.ContainsKey("end_position")))
            {
                merged["start_position"] = rule.Config.TryGetValue("start_position", out var sp2) ? sp2 : new RuleConfigValue.IntVariant(1);
                merged["end_position"] = rule.Config.TryGetValue("end_position", out var ep2) ? ep2 : new RuleConfigValue.IntVariant(1);
            }

            foreach (var (key, value) in merged)
            {
                // DelStr's del_first is sent as "1" or "0", and commas are removed from any
                // rename_str. For example "a,b" becomes "ab". Every other value uses its
                // FormValue.
                var val = rule.Type == RenameRuleType.DelStr && key == "del_first" ? (value.BoolValue ? "1" : "0") :
                          key == "rename_str" ? value.StringValue.Replace(",", "") : value.FormValue;
                var outKey = KeepsSnakeKeys.Contains(rule.Type) ? key : CamelKey(key);
                form[$"func_list[{i}][config][{outKey}]"] = val;
            }
        }
        return form;
    }

    /// <summary>
    /// Unlike the form, this writes only the keys the rule holds, with no type defaults, and uses
    /// ToApiValue for every name, Music included.
    /// </summary>
    public static string RulesJSONString(IReadOnlyList<RenameRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        var result = new List<SortedDictionary<string, object?>>();
        foreach (var rule in rules)
        {
            // Sorting with ordinal comparison gives the same key order on each call, so equal
            // rules serialize to identical text.
            var config = new SortedDictionary<string, object?>(StringComparer.Ordinal);
            foreach (var (key, value) in rule.Config)
            {
                var outKey = JsonKeepsSnakeKeys.Contains(rule.Type) ? key : CamelKey(key);
                // String, int and bool variants become JSON strings, numbers and booleans. Any
                // other variant is written as null.
                object? serialized = value switch
                {
                    RuleConfigValue.StringVariant { Value: var s } => s,
                    RuleConfigValue.IntVariant { Value: var i } => i,
                    RuleConfigValue.BoolVariant { Value: var b } => b,
                    _ => null
                };
                config[outKey] = serialized;
            }
            result.Add(new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["name"] = rule.Type.ToApiValue(),
                ["config"] = config,
            });
        }
        return JsonSerializer.Serialize(result);
    }

    /// <summary>
    /// Any parse failure, a root that is not an array, or any element that is not an object makes
    /// the whole result empty. Items with a missing, non-string or unknown name are skipped one by
    /// one.
    /// </summary>
    public static IReadOnlyList<RenameRule> ParseRulesJSON(string raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        JsonDocument doc;
        try { doc = JsonDocument.Parse(raw); }
        catch (JsonException) { return []; }

        using (doc)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return [];
            var items = new List<JsonElement>();
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) return [];
                items.Add(e);
            }

            // Keys in snake_case that are read with boolean coercion; every other key goes through
            // ParseGenericValue.
            var boolKeys = new HashSet<string>(StringComparer.Ordinal) { "ignore", "find_first", "del_first" };
            var parsed = new List<RenameRule>();
            foreach (var item in items)
            {
                if (!item.TryGetProperty("name", out var nameEl) || nameEl.ValueKind != JsonValueKind.String) continue;
                var name = nameEl.GetString()!;
                if (!RenameRuleTypeExtensions.TryFromApiValue(name, out var type)) continue;

                var config = new Dictionary<string, RuleConfigValue>();
                if (item.TryGetProperty("config", out var configEl) && configEl.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in configEl.EnumerateObject())
                    {
                        // Each uppercase letter becomes "_" plus its lowercase form, so
                        // "findFirst" from RulesJSONString comes back as "find_first". Keys
                        // already in snake_case pass through unchanged.
                        var key = SnakeKey(prop.Name);
                        RuleConfigValue? v = boolKeys.Contains(key)
                            ? ParseBoolValue(prop.Value)
                            : ParseGenericValue(prop.Value);
                        // Values the parsers cannot map, such as null, arrays or objects, are left
                        // out of the config rather than stored.
                        if (v is not null) config[key] = v;
                    }
                }
                // A missing or non-object "config" still gives a rule, with an empty config.
                parsed.Add(new RenameRule(type, config));
            }
            return parsed;
        }
    }

    /// <summary>
    /// Numbers are true when non-zero, and strings only when exactly "true" or "1". For example
    /// "yes" gives false. Other kinds return null and are dropped by the caller.
    /// </summary>
    private static RuleConfigValue.BoolVariant ParseBoolValue(JsonElement element) =>
        element.ValueKind switch
        {
            JsonValueKind.True => new RuleConfigValue.BoolVariant(true),
            JsonValueKind.False => new RuleConfigValue.BoolVariant(false),
            JsonValueKind.Number => new RuleConfigValue.BoolVariant(ParseNumberAsLong(element) != 0),
            JsonValueKind.String =>
                new RuleConfigValue.BoolVariant(element.GetString() is "true" or "1"),
            _ => null!
        };

    /// <summary>
    /// Numbers become ints, strings stay strings, and booleans stay booleans. Null, arrays and
    /// objects return null.
    /// </summary>
    private static RuleConfigValue ParseGenericValue(JsonElement element) =>
        element.ValueKind switch
        {
            JsonValueKind.Number => new RuleConfigValue.IntVariant((int)ParseNumberAsLong(element)),
            JsonValueKind.String => new RuleConfigValue.StringVariant(element.GetString() ?? ""),
            JsonValueKind.True => new RuleConfigValue.BoolVariant(true),
            JsonValueKind.False => new RuleConfigValue.BoolVariant(false),
            _ => null!
        };

    /// <summary>
    /// Whole numbers are read directly. A fraction falls back to a double and is truncated toward
    /// zero, so 2.7 gives 2 and -2.7 gives -2.
    /// </summary>
    private static long ParseNumberAsLong(JsonElement element)
    {
        if (element.TryGetInt64(out var l)) return l;
        return (long)element.GetDouble();
    }

    /// <summary>
    /// Uppercases the first letter of each part after the first, so "find_str" becomes "findStr".
    /// Empty parts from repeated underscores are dropped, so "a__b" becomes "aB".
    /// </summary>
    internal static string CamelKey(string snake)
    {
        var parts = snake.Split('_', StringSplitOptions.RemoveEmptyEntries);
        // A key without an underscore, such as "ignore", is returned as it is.
        if (parts.Length <= 1) return snake;
        var sb = new StringBuilder(parts[0]);
        for (int i = 1; i < parts.Length; i++)
        {
            var p = parts[i];
            sb.Append(char.ToUpperInvariant(p[0]));
            sb.Append(p.AsSpan(1));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Inserts "_" before every uppercase letter, so a key that starts with one also starts with
    /// "_" in the result.
    /// </summary>
    internal static string SnakeKey(string camel)
    {
        var sb = new StringBuilder(camel.Length + 4);
        foreach (var ch in camel)
        {
            if (char.IsUpper(ch))
            {
                sb.Append('_');
                sb.Append(char.ToLowerInvariant(ch));
            }
            else
            {
                sb.Append(ch);
            }
        }
        return sb.ToString();
    }
}

// MARK: - SpaceInfo

public sealed record SpaceInfo(
    long TotalBytes,
    long UsedBytes,
    long RemainBytes,
    string TotalFormatted,
    string UsedFormatted
);

// MARK: - VIP

public static class VIPLevelExtensions
{
    /// <summary>
    /// Only the listed marks map to a named level; any other value, including 0 and negative
    /// numbers, gives Stone.
    /// </summary>
    public static VIPLevel FromMark(int mark) => mark switch
    {
        12 => VIPLevel.Trial,
        11 => VIPLevel.Experience,
        1 => VIPLevel.Monthly,
        1023 => VIPLevel.Annual,
        10231 => VIPLevel.Advanced,
        10235 => VIPLevel.Premium,
        10239 => VIPLevel.Supreme,
        1048575 => VIPLevel.LongTerm,
        _ => VIPLevel.Stone
    };
}
