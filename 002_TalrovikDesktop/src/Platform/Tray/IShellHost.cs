/*
 * Window actions the shell host performs: hide to tray, minimize, show, quit.
 */
namespace Talrovik.Desktop.Platform.Tray;

public interface IShellHost
{
    void HideToTray();
    void MinimizeToTaskbar();
    void ShowAndActivate();
    void Quit();
}
