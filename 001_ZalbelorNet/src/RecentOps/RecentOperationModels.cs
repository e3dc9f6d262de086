using Zalbelor.Net.Files;

namespace Zalbelor.Net.RecentOps;

/// <summary>一页最近操作：总数、下一页游标、分组与 tab 列表。</summary>
public sealed record RecentOperationsPage(int Count, string? LastData, IReadOnlyList<RecentOperationGroup> Groups, IReadOnlyList<RecentOperationTab> Tabs);

/// <summary>同一天、同一行为的一组操作。</summary>
public sealed record RecentOperationGroup(int Total, DateTime? UpdateTime, string Source, string Date, string BehaviorType,
    string TabTitle, string RelationId, IReadOnlyList<RecentOperationItem> Items);

/// <summary>一次操作涉及的文件；改名时带旧名。Id 是这条记录的 id（删除记录时的 relation_id）。</summary>
public sealed record RecentOperationItem(FileItem FileItem, string? OldName)
{
    /// <summary>
    /// The history record id is preferred. When absent, the file id stands in.
    /// </summary>
    public string Id => FileItem.HistoryId ?? FileItem.Id;
}
