using Avalonia.Controls;

namespace Talrovik.Desktop.Features.Files;

public partial class FilesView : UserControl
{
    /// <summary>
    /// Toolbar layouts, ordered from widest to narrowest available width.
    /// </summary>
    private enum FilesToolbarTier
    {
        Full,
        Compact,
        Minimal,
    }
}
