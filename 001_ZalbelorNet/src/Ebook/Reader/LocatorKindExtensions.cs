/*
 * Maps `LocatorKind` to the tokens "point", "page" and "range" and back.
 */
using System;

namespace Zalbelor.Net.Ebook.Reader;

public static class LocatorKindExtensions
{
    public static string RawValue(this LocatorKind kind)
    {
        // Any other enum value throws `ArgumentOutOfRangeException`.
        return kind switch
        {
            LocatorKind.Point => "point",
            LocatorKind.Page => "page",
            LocatorKind.Range => "range",
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };
    }

    public static LocatorKind? FromRawValue(string? raw)
    {
        // Exact, case-sensitive match; null or any unknown token gives null.
        return raw switch
        {
            "point" => LocatorKind.Point,
            "page" => LocatorKind.Page,
            "range" => LocatorKind.Range,
            _ => null,
        };
    }
}
