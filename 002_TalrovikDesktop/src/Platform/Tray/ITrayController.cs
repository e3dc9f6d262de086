/*
 * Manages the tray icon's lifetime and menu texts. It raises one event to show the main window and
 * another to quit.
 */
namespace Talrovik.Desktop.Platform.Tray;

public interface ITrayController : IDisposable
{
    bool IsShown { get; }
    /// <summary>
    /// 建立或补建托盘图标,幂等可重入:已建立时返回 <c>true</c>,未建立时建立并返回建立结果。
    /// </summary>
    bool TryShow();
    void Hide();
    /// <summary>语言切换时由壳层调用本方法重新读取当前语言并刷新菜单文案。</summary>
    void RefreshTexts();
    event EventHandler ShowMainWindowRequested;
    event EventHandler QuitRequested;
}
