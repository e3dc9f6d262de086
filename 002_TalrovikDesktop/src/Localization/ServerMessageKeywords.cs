namespace Talrovik.Desktop.Localization;

/// <summary>Recognizes what a server error message is about from its wording.</summary>
public static class ServerMessageKeywords
{
    private static readonly string[] SpaceWords = ["空间", "空間", "容量", "space", "storage"];

    /// <summary>True when the message speaks of (insufficient) storage space.</summary>
    public static bool MentionsSpace(string? message) =>
        !string.IsNullOrEmpty(message) && SpaceWords.Any(w => message.Contains(w, StringComparison.OrdinalIgnoreCase));
}
