/*
 * Turns one JSON object from a batch-rename rule response into a BatchRenameCommonRule.Raw. It
 * copies out the needed fields while tolerating missing or oddly typed values. Writing always
 * throws, so the converter only works for decoding.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Files;

internal sealed class BatchRenameCommonRuleRawConverter : JsonConverter<BatchRenameCommonRule.Raw>
{
    public override BatchRenameCommonRule.Raw Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue reads the whole current value and moves the reader past it. The document is
        // disposed on return, so every field is copied out as a string or value first.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;

        var id = TryGetFlexibleInt(root, "id");
        var rid = TryGetFlexibleInt(root, "rid");
        // A missing or non-string rule_name gives null instead of an exception.
        var name = root.TryGetProperty("rule_name", out var n) && n.ValueKind == JsonValueKind.String
            ? n.GetString()
            : null;
        string? rules = null;
        if (root.TryGetProperty("rules", out var rulesElement))
        {
            // Nested rules stay as raw JSON text; e.g. {"a":1} becomes the string {"a":1}. A
            // string is taken as is, and numbers, booleans or null give null.
            rules = rulesElement.ValueKind switch
            {
                JsonValueKind.Object or JsonValueKind.Array => rulesElement.GetRawText(),
                JsonValueKind.String => rulesElement.GetString(),
                _ => null
            };
        }

        return new BatchRenameCommonRule.Raw(id, rid, name, rules);
    }

    private static FlexibleInt? TryGetFlexibleInt(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // Passing null options means the caller's serializer options do not reach FlexibleInt's
        // decoding.
        return JsonSerializer.Deserialize<FlexibleInt>(element, (JsonSerializerOptions?)null);
    }

    public override void Write(Utf8JsonWriter writer, BatchRenameCommonRule.Raw value, JsonSerializerOptions options)
    {
        throw new NotSupportedException("BatchRenameCommonRule.Raw 仅用于响应解码，不支持序列化。");
    }
}
