using Avalonia.Controls;
using Talrovik.Desktop.Localization;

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

    /// <summary>Title of a recent upload/receive list (crumb, return bar, clear button).</summary>
    private static string HistoryTitle(FilesViewModel.HistoryKind kind) =>
        kind == FilesViewModel.HistoryKind.Receive ? L.T("最近接收") : L.T("最近上传");

    /// <summary>Closes a sheet shown over another one (the folder picker over the archive preview),
    /// putting <paramref name="previous"/> back, or closes the sheet host when there was none.</summary>
    private void CloseHostedSheet(Control sheet, Control? previous)
    {
        if (previous is null) { CloseSheet(); return; }
        SheetHost.Children.Clear();
        SheetHost.Children.Add(previous);
        SheetHost.IsVisible = true;
    }
}
