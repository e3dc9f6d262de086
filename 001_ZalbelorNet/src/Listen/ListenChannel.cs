/*
 * A channel constant of 1, a section enum with fixed codes 0 to 3, and sort orders with implicit
 * values.
 */
namespace Zalbelor.Net.Listen;

public static class ListenChannel
{
    public const int Listen = 1; // 听
}

public enum ListenSection
{
    Recent = 0,      // 最近听
    Collection = 1,  // 收藏
    Added = 2,       // 添加
    Unlistened = 3   // 未听
}

public enum ListenFileSort
{
    UploadTime,
    FileName,
    FileSize,
    /// <summary>最近关联日期。</summary>
    RelatedTime,
    Custom
}

