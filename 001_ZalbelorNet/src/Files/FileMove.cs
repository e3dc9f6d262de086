/*
 * Two move-conflict enums: the resolution choice, with fixed codes 0 to 2, and which item types
 * collide.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Files;

/// <summary>移动冲突处理方式。</summary>
public enum MoveConflictAction
{
    Replace = 0,
    KeepBoth = 1,
    Merge = 2
}

/// <summary>移动冲突类别。</summary>
public enum MoveConflictKind
{
    FileFile,      // 文件对文件
    FolderFolder,  // 文件夹对文件夹
    FileFolder,    // 文件对文件夹
    FolderFile     // 文件夹对文件
}
