/*
 * Converts `LocatorFormat` values to and from short lowercase tokens. `RawValue` and
 * `FromRawValue` are exact inverses over the eight formats. `FromExtension` is a looser parser for
 * file extensions that also accepts aliases.
 */
using System;

namespace Zalbelor.Net.Ebook.Reader;

public static class LocatorFormatExtensions
{
    /// <summary>
    /// Throws `ArgumentOutOfRangeException` for any value outside the eight named members, such as
    /// a cast integer.
    /// </summary>
    public static string RawValue(this LocatorFormat format)
    {
        return format switch
        {
            LocatorFormat.Epub => "epub",
            LocatorFormat.Txt => "txt",
            LocatorFormat.Mobi => "mobi",
            LocatorFormat.Azw => "azw",
            LocatorFormat.Azw3 => "azw3",
            LocatorFormat.Fb2 => "fb2",
            LocatorFormat.Pdf => "pdf",
            LocatorFormat.Cbz => "cbz",
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, null),
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive. For example, "EPUB", null and "prc" all give null, not
    /// an exception.
    /// </summary>
    public static LocatorFormat? FromRawValue(string? raw)
    {
        return raw switch
        {
            "epub" => LocatorFormat.Epub,
            "txt" => LocatorFormat.Txt,
            "mobi" => LocatorFormat.Mobi,
            "azw" => LocatorFormat.Azw,
            "azw3" => LocatorFormat.Azw3,
            "fb2" => LocatorFormat.Fb2,
            "pdf" => LocatorFormat.Pdf,
            "cbz" => LocatorFormat.Cbz,
            _ => null,
        };
    }

    /// <summary>
    /// Lowercases before matching and maps several extensions onto one format. Because of this,
    /// `FromExtension("prc")` gives `Mobi`, whose `RawValue` is "mobi", so the result does not
    /// round-trip back to the input. The input is matched without a dot, so ".epub" gives null.
    /// </summary>
    public static LocatorFormat? FromExtension(string? rawExt)
    {
        string? lower = rawExt?.ToLowerInvariant();
        return lower switch
        {
            "epub" => LocatorFormat.Epub,
            "txt" => LocatorFormat.Txt,
            "mobi" or "prc" or "pdb" => LocatorFormat.Mobi,
            "azw" => LocatorFormat.Azw,
            "azw3" => LocatorFormat.Azw3,
            "fb2" or "fbz" => LocatorFormat.Fb2,
            "pdf" => LocatorFormat.Pdf,
            "cbz" => LocatorFormat.Cbz,
            _ => null,
        };
    }
}
