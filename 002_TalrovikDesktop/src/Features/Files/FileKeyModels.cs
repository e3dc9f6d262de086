namespace Talrovik.Desktop.Features.Files;

/// <summary>What the file page shows when a key arrives; built by FilesView.KeyContextFor.</summary>
public readonly record struct FileKeyContext(
    bool HelpVisible,
    bool SearchFocused,
    bool ModalVisible,
    bool IsGrid,
    bool TextInputFocused);

/// <summary>
/// The action a key resolves to; None means the key was not consumed and keeps routing.
/// Extend carries Shift for range selection and reverses pane cycling.
/// </summary>
public readonly record struct FileKeyResolution(FileShortcutAction Action, bool Extend)
{
    public bool Handled => Action != FileShortcutAction.None;
}

/// <summary>The running background extract: archive name and percent done.</summary>
public sealed record BackgroundExtractState(string FileName, int Progress);
