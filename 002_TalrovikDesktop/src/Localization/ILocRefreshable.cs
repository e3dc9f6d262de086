namespace Talrovik.Desktop.Localization;

/// <summary>
/// 语言切换后需要刷新缓存文案的对象。
/// </summary>
public interface ILocRefreshable
{
    /// <summary>
    /// 重建一次缓存内容。
    /// </summary>
    bool Refresh();
}
