/*
 * Pairs a role category with a name; Id joins the two with a vertical bar.
 */
namespace Zalbelor.Net.Watch;

/// <summary>人物选择器的一项：角色（相关分类）与名字；<see cref="Id"/> 为 <c>{CategoryId}|{Name}</c>。</summary>
public sealed record WatchPersonEntry(int CategoryId, string Name)
{
    public string Id => $"{CategoryId}|{Name}";
}
