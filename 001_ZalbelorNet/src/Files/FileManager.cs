namespace Zalbelor.Net.Files;

/// <summary>全部搜索范围（纯客户端偏好，与 FileFilterType 独立）。</summary>
public enum FileSearchScope
{
    /// <summary>
    /// This preference is client-only and never maps onto FileTypeFilter.
    /// </summary>
    AllFiles,           // 全部文件
    CurrentDirectory    // 当前目录
}

/// <summary>空白文件类型（create_empty_file → blank_doc.type）。</summary>
public enum BlankDocType
{
    /// <summary>
    /// The values start at 1 and are written to blank_doc.type, so 0 is not a valid document type.
    /// </summary>
    Word = 1,
    Excel = 2,
    Ppt = 3
}
