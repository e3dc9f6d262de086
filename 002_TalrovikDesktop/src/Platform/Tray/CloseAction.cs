/*
 * Two choices when the window closes: hide to tray, or quit.
 */
namespace Talrovik.Desktop.Platform.Tray;

public enum CloseAction
{
    Tray,
    Quit
}
