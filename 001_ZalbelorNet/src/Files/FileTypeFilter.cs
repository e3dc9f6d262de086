/*
 * File type filter enum with fixed codes 0 through 7, with All as 0.
 */
namespace Zalbelor.Net.Files;

// ---- 文件类型筛选（FileFilterType）----

public enum FileTypeFilter
{
    All = 0,
    Document = 1,
    Image = 2,
    Audio = 3,
    Video = 4,
    Archive = 5,
    Application = 6,
    Book = 7
}
