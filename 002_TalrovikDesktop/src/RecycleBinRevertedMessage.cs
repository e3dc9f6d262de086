using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Talrovik.Desktop;

/// <summary>
/// 115 回收站「还原」成功后广播的跨 feature 消息。<br/>
/// 回收站页和文件页是独立的 ViewModel，本消息让文件页收到通知并把对应目录从本地缓存
/// 标记为过期、刷新当前视图，使还原出来的文件立刻出现，无需手动重进目录。
/// </summary>
/// <param name="DirIds">还原所涉及的目录 ID。</param>
public sealed record RecycleBinRevertedMessage(IReadOnlyList<string> DirIds);
