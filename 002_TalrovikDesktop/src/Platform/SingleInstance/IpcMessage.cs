/*
 * Carries a launch intent as JSON: a kind name plus string arguments. FromJson returns null for
 * blank or malformed text instead of throwing.
 */
using System.Text.Json;

namespace Talrovik.Desktop.Platform.SingleInstance;

/// <summary>一条启动意图：类型加参数（链接、路径）。</summary>
public sealed record IpcMessage(IpcMessageKind Kind, IReadOnlyList<string> Args)
{
    public static IpcMessage Activate { get; } = new(IpcMessageKind.Activate, Array.Empty<string>());

    /// <summary>
    /// The kind is written as its enum name, not its number.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(new Wire(Kind.ToString(), Args.ToArray()));

    /// <summary>Null for text that is no message.</summary>
    public static IpcMessage? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var wire = JsonSerializer.Deserialize<Wire>(json);
            if (wire is null) return null;
            // An unrecognized kind name becomes Unknown instead of rejecting the message.
            var kind = Enum.TryParse<IpcMessageKind>(wire.Kind, out var k) ? k : IpcMessageKind.Unknown;
            return new IpcMessage(kind, wire.Args ?? Array.Empty<string>());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The JSON shape; a missing Args field becomes an empty list.
    /// </summary>
    private sealed record Wire(string Kind, string[]? Args);
}
