/*
 * Immutable value describing where a locator sits. It is built only through factories that fix
 * which fields are meaningful for each kind. `Spine` and `Stream` carry a non-null identifier with
 * `PageIndex` 0, while `Page` and `ImagePage` carry an index with a null identifier.
 */
using System;

namespace Zalbelor.Net.Ebook.Reader;

/// <summary>
/// 定位所在的阅读器范围。
/// </summary>
public readonly record struct LocatorScope
{
    /// <summary>
    /// As a record struct, equality compares `Kind`, `Identifier` and `PageIndex` together.
    /// </summary>
    private LocatorScope(LocatorScopeKind kind, string? identifier, int pageIndex)
    {
        Kind = kind;
        Identifier = identifier;
        PageIndex = pageIndex;
    }

    public LocatorScopeKind Kind { get; }

    public string? Identifier { get; }

    public int PageIndex { get; }

    public static LocatorScope Spine(string idref)
    {
        ArgumentNullException.ThrowIfNull(idref);
        return new LocatorScope(LocatorScopeKind.Spine, idref, 0);
    }

    public static LocatorScope Stream(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return new LocatorScope(LocatorScopeKind.Stream, name, 0);
    }

    /// <summary>
    /// The index is stored as given, with no range check here.
    /// </summary>
    public static LocatorScope Page(int index) => new LocatorScope(LocatorScopeKind.Page, null, index);

    public static LocatorScope ImagePage(int index) => new LocatorScope(LocatorScopeKind.ImagePage, null, index);

    /// <summary>
    /// Single shared instance with no identifier and index 0.
    /// </summary>
    public static LocatorScope Whole { get; } = new LocatorScope(LocatorScopeKind.Whole, null, 0);
}
