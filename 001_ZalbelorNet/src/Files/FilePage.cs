namespace Zalbelor.Net.Files;

/// <summary>
/// 分页结果：当前页条目、目录总条数、请求偏移量、面包屑路径，以及生成时的服务端回执参数
/// </summary>
public sealed record FilePage {
    /// <summary>
    /// The constructor is internal, so pages are built only inside this library. Items must be set at
    /// creation; the other members may be filled in afterwards.
    /// </summary>
    internal FilePage() {
    }

    /// <summary>当前页条目</summary>
    public required IReadOnlyList<FileItem> Items { get; init; }
    /// <summary>目录总条数</summary>
    public int TotalCount { get; internal set; }
    /// <summary>当前页起始偏移量</summary>
    public int Offset { get; internal set; }
    /// <summary>面包屑路径（从根到当前目录）</summary>
    public IReadOnlyList<PathNode> Path { get; internal set; }

    /// <summary>本页是否来自本地目录缓存（而非网络）</summary>
    public bool UsedCache { get; init; }

    /// <summary>生成本结果的目录 ID；可能为 null</summary>
    public string? DirectoryId { get; internal set; }
    /// <summary>服务端确认的每页条数 <c>limit</c></summary>
    public int? ServerPageSize { get; internal set; }
    /// <summary>服务端时间 <c>utime</c>（UNIX 秒）</summary>
    public long ServerUtime { get; internal set; }
    /// <summary>本页查询时生效的排序字段（如 <c>user_utime</c>）</summary>
    public string? ServerOrder { get; internal set; }
    /// <summary>本页查询时生效的排序方向（true=升序）</summary>
    public bool? ServerAscending { get; internal set; }
    /// <summary>本页查询时生效的"文件夹置顶"开关</summary>
    public bool? ServerFolderFirst { get; internal set; }
}
