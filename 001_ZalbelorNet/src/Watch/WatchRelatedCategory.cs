namespace Zalbelor.Net.Watch;

/// <summary>相关分类：编号与名称。</summary>
public sealed record WatchRelatedCategory(int Id, string Name);
