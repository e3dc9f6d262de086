/*
 * Immutable record pairing a numeric album id with a name that may be null.
 */
namespace Zalbelor.Net.Listen;

/// <summary>
/// 聆听相关专辑
/// </summary>
public sealed record ListenRelatedCategory
{
    public int Id {get; init;}

    public string? Name {get; init;}

    public ListenRelatedCategory(int Id, string? Name)
    {
        this.Id = Id;
        this.Name = Name;
    }
}
