using Zalbelor.Net;

namespace Talrovik.Desktop.Features.Main;

/// <summary>
/// 左侧栏账号区所需的事件接口。
/// 测试可替换为轻量 fake 以验证事件流转，无需依赖完整 DI 容器。
/// </summary>
public interface ISidebarAccountEvents
{
    /// <summary>上传任务完成事件。</summary>
    event Action UploadTaskCompleted;

    /// <summary>解压任务完成事件。</summary>
    event Action ExtractTaskCompleted;

    /// <summary>接收转存完成事件。</summary>
    event Action ShareReceiveCompleted;

    /// <summary>通用空间变化事件。</summary>
    event Action SpaceUsageDidChange;

    /// <summary>个人资料变化事件。</summary>
    event Action UserProfileDidChange;
}
