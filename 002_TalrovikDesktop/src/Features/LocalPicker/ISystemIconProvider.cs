using Avalonia.Media;

namespace Talrovik.Desktop.Features.LocalPicker;

/// <summary>
/// Provides system icons for local files and folders.
/// </summary>
public interface ISystemIconProvider
{
    /// <param name="path">The entry path.</param>
    /// <param name="isDirectory">Directory entries receive the system folder icon.</param>
    IImage IconFor(string path, bool isDirectory);

    /// <summary>The icon for the given path.</summary>
    IImage IconForPath(string path);
}
