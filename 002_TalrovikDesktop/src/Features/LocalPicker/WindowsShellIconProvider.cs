using Avalonia.Media;

namespace Talrovik.Desktop.Features.LocalPicker;

/// <summary>
/// System icons on Windows. This build has no shell-icon extraction: it gives no icon, so the picker
/// draws its own file-type icons (as on the other platforms).
/// </summary>
public sealed class WindowsShellIconProvider : ISystemIconProvider
{
    public IImage IconFor(string path, bool isDirectory) => null!;

    public IImage IconForPath(string path) => null!;
}
