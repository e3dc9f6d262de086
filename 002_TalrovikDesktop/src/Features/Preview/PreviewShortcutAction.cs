namespace Talrovik.Desktop.Features.Preview;

public enum PreviewShortcutAction
{
    /// <summary>
    /// By contrast with Swallow, this claims nothing, so the key is left for other handlers.
    /// </summary>
    None,
    GoPrev,
    GoNext,
    Close,
    /// <summary>Leave full screen (Escape while full screen).</summary>
    CloseFullScreen,
    /// <summary>Claim the key but do nothing.</summary>
    Swallow,
}
