namespace Talrovik.Desktop.Localization;

/// <summary>Recognizes what a server error message is about from its wording.</summary>
public static class ServerMessageKeywords
{
    private static readonly string[] SpaceWords = ["空间", "空間", "容量", "space", "storage"];
    private static readonly string[] TrafficWords = ["流量", "traffic"];
    private static readonly string[] ExhaustedWords = ["用完", "用盡", "耗尽", "已用尽", "used up", "exhausted"];

    /// <summary>True when the message speaks of (insufficient) storage space.</summary>
    public static bool MentionsSpace(string? message) =>
        !string.IsNullOrEmpty(message) && SpaceWords.Any(w => message.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the message speaks of (guest download) traffic.</summary>
    public static bool MentionsTraffic(string? message) => Mentions(message, TrafficWords);

    /// <summary>True when the message says the quota is used up (rather than merely short).</summary>
    public static bool MentionsExhausted(string? message) => Mentions(message, ExhaustedWords);

    private static bool Mentions(string? message, string[] words) =>
        !string.IsNullOrEmpty(message) && words.Any(w => message.Contains(w, StringComparison.OrdinalIgnoreCase));
}
