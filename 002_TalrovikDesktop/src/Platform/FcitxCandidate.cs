namespace Talrovik.Desktop.Platform;

/// <summary>
/// One entry of Fcitx's candidate list: its selection label and its text.
/// </summary>
/// <param name="Label">The selection label shown before the text; may be empty.</param>
/// <param name="Text">The candidate text.</param>
internal sealed record FcitxCandidate(string Label, string Text);
