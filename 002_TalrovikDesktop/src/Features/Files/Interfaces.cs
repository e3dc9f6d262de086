using Zalbelor.Net.Files;


using System.ComponentModel;


namespace Talrovik.Desktop.Features.Files;

// FilesViewModel 事件契约：文件操作改写状态后需要让其它视图感知变化，这里集中定义这些事件。
public interface IFileBrowserEvents
{
    // 上传任务完成（参数 = 任务标识）。
    event Action<string>? UploadTaskCompleted;

    // 上传目录已落定（参数 = fileId）。
    event Action<string>? UploadDirectorySettled;

    // 解压任务完成。
    event Action<string>? ExtractTaskCompleted;

    // 文件重命名：sender = 发送方；第二个参数 = 目录 id。
    event Action<object, string>? FileRenamed;

    // 文件移动：参数 = (sender, 目录 id 列表, 被移动项 id 列表)。
    event Action<object, IReadOnlyList<string>, IReadOnlyList<string>>? FilesMoved;

    // 视图模式改变。
    event Action<object, FilesViewModel.FileViewMode>? FilesViewModeChanged;

    // 分享接收完成。
    event Action<string>? ShareReceiveCompleted;

    // 文件删除：参数 = 被删项 id。
    event Action<string>? FileDeleted;

    // 视频播放进度上报。
    event Action<string>? VideoProgressReported;

    // 家庭共享目录改变。
    event Action<string>? FamilyShareDirectoryChanged;

    // 回收站还原：参数 = 还原的文件 id 列表。
    event Action<IReadOnlyList<string>>? RecycleBinReverted;
}

/// <summary>
/// 文件写操作通知（重命名 / 移动 / 视图模式 / 空间用量）。
/// </summary>
public interface IFileWriteNotifications
{
    // 文件重命名：sender = 发送方；directoryId = 所在目录 id。
    void NotifyFileRenamed(object sender, string directoryId);

    // 文件移动：参数 = (sender, 目录 id 列表, 被移动项 id 列表)。
    void NotifyFilesMoved(object sender, IReadOnlyList<string> directoryIds, IReadOnlyList<string> movedIds);

    // 视图模式改变；sender 让收到的一侧跳过自身。
    void NotifyFilesViewModeChanged(object sender, FilesViewModel.FileViewMode mode);

    // 空间用量可能变化。
    void NotifySpaceUsageChanged();
}

/// <summary>
/// 标签对话框需要的宿主契约。
/// </summary>
public interface ILabelDialogHost : INotifyPropertyChanged
{
    // 全部标签。
    IReadOnlyList<FileLabel> AllLabels { get; }

    // 加载标签列表。
    Task LoadLabelsAsync();

    // 给目标文件添加标签。
    Task AddLabelsAsync(IReadOnlyList<string> labelIds, IReadOnlyList<FileItem> targets);

    // 从文件上移除标签。
    Task<bool> RemoveLabelAsync(string labelId, FileItem item);

    // 新建标签并分配给目标文件，返回新标签 id。
    Task<string> CreateLabelAndAssignAsync(string name, string color, IReadOnlyList<FileItem> targets);

    // 显示提示。
    void ShowToast(string text, bool isError);
}

/// <summary>
/// 键值存储能力：按键读写原始 JSON 串。
/// </summary>
public interface IRecentTargetStorage
{
    // 读某键的原始 JSON 串（键不存在时返回 null / 空串）。
    string? Load(string key);

    // 写某键的原始 JSON 串。
    void Save(string key, string json);
}
