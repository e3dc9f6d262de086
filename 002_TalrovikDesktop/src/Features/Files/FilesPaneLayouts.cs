namespace Talrovik.Desktop.Features.Files;

/// <summary>How many panes each <see cref="FilesPaneLayout"/> shows.</summary>
public static class FilesPaneLayouts
{
    public static int PaneCount(FilesPaneLayout layout) => layout switch
    {
        FilesPaneLayout.OnePane => 1,
        FilesPaneLayout.Columns2 or FilesPaneLayout.Rows2 => 2,
        FilesPaneLayout.Quad or FilesPaneLayout.Columns4 or FilesPaneLayout.Rows4 => 4,
        _ => 3,
    };
}
