using CommunityToolkit.Mvvm.Messaging.Messages;

namespace Talrovik.Desktop;

/// <summary>
/// 账号空间（个人/企业）发生真实切换后广播的跨 feature 消息。设置页在真正 SetSpace
/// 成功且值确有变化后发出；当前已显示的账户/文件页订阅它，立即清除旧空间的缓存快照
/// 与视图状态，而不依赖用户手动进入对应页面。
/// </summary>
public sealed record SpaceDidChangeMessage;
