/*
 * Builds a play tip from a JSON object, tolerating missing or mistyped fields. FromJson maps the
 * "type" string onto a kind and reads the other fields through the helpers, which turn absent or
 * non-string text into empty strings and accept integers as numbers or numeric strings.
 */
using System.Text.Json;

namespace Zalbelor.Net.Video;

public sealed record PlayTip(
    PlayTipKind Kind,
    string Title,
    string Desc = "",
    string Button = "",
    int TargetLevel = 0,
    string TargetLevelName = "")
{
    /// <summary>
    /// An upgrade kind with empty button text does not count as an upgrade.
    /// </summary>
    public bool IsUpgrade => Kind == PlayTipKind.Upgrade && !string.IsNullOrEmpty(Button);

    public static PlayTip? FromJson(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return new PlayTip(
            Kind: ReadString(element, "type") switch
            {
                "upgrade" => PlayTipKind.Upgrade,
                "quality_unavailable" => PlayTipKind.QualityUnavailable,
                _ => PlayTipKind.Unavailable,
            },
            Title: ReadString(element, "title"),
            Desc: ReadString(element, "desc"),
            Button: ReadString(element, "button"),
            TargetLevel: ReadInt(element, "target_level") ?? 0,
            TargetLevelName: ReadString(element, "target_level_name"));
    }

    internal static string ReadString(JsonElement obj, string key)
    {
        return obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    }

    internal static int? ReadInt(JsonElement obj, string key)
    {
        return obj.TryGetProperty(key, out var v) ? ReadIntValue(v) : null;
    }

    /// <summary>
    /// A fractional or out-of-range number yields null, as does the string "12.5"; the string "42"
    /// gives 42.
    /// </summary>
    internal static int? ReadIntValue(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.Number when v.TryGetInt32(out var n) => n,
        JsonValueKind.String when int.TryParse(v.GetString(), out var n) => n,
        _ => null,
    };
}
