using System.Text.Json;

namespace Zalbelor.Net.Files;

/// <summary>
/// 路径导航中的单个节点。
/// </summary>
/// <param name="Id">节点 ID。</param>
/// <param name="Name">节点名称。</param>
public sealed record FilePathNode(string Id, string Name);

/// <summary>
/// 文件属性结果。视频、音频会优先匹配播放时长等额外字段。
/// </summary>
public sealed record FileProperties(
    string Name,
    bool IsFolder,
    string SizeText,
    int FileCount,
    int FolderCount,
    int PlayLong,
    bool ShowPlayLong,
    string Sha1,
    string PickCode,
    int Score,
    bool IsStarred,
    string Desc,
    DateTime? CreateTime,
    DateTime? UploadTime,
    DateTime? ModifyTime,
    DateTime? OpenTime,
    DateTime? ReceiveTime,
    IReadOnlyList<FileLabel> Labels,
    string PathText,
    IReadOnlyList<FilePathNode> PathNodes);

/// <summary>
/// 封面设置单项操作的结果。
/// </summary>
public sealed record CoverDisplayResult(int Affected, int Video, int Audio);

/// <summary>
/// 目录树叶子导出项。
/// </summary>
/// <param name="FileId">文件 ID。</param>
/// <param name="FileName">文件名。</param>
/// <param name="PickCode">文件提取码。</param>
public sealed record DirTreeExport(string FileId, string FileName, string PickCode);
