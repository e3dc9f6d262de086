/*
 * Builds the labels for a country list: display names, flag emoji, continent, and the initial
 * letter with its sort key for quick-jump grouping. For names, the four fixed codes come first,
 * then the English-language path, and Country.Name otherwise. Continents are read from a lookup
 * table built once from WatchCountryRegion.All.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Zalbelor.Net.Auth;
using Talrovik.Desktop.Features.Watch;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Login;

public static class CountryDisplay
{
    /// <summary>
    /// Display name for a country. Mainland China, Hong Kong, Macao and Taiwan always use
    /// fixed localized names; in English the English name is preferred.
    /// </summary>
    public static string For(Country country, string appLanguage = "zh-Hans")
    {
        ArgumentNullException.ThrowIfNull(country);
        // The code is upper-cased first, so lower-case codes still hit the fixed cases.
        switch (country.Ios2.ToUpperInvariant())
        {
            case "CN":
                return L.T("中国大陆");
            case "HK":
                return L.T("中国香港");
            case "MO":
                return L.T("中国澳门");
            case "TW":
                return L.T("中国台湾");
        }

        // Only the exact string "en" matches, so "en-US" falls through to Country.Name.
        if (string.Equals(appLanguage, "en", StringComparison.Ordinal))
        {
            if (country.CountryEn.Length > 0) return country.CountryEn;
            // An empty CountryEn falls back to the .NET region name, then to Name if the code is
            // unknown.
            return EnglishRegionName(country.Ios2) ?? country.Name;
        }

        return country.Name;
    }

    /// <summary>Regional indicator emoji flag derived from the ISO code.</summary>
    public static string FlagEmoji(Country country)
    {
        ArgumentNullException.ThrowIfNull(country);
        // Either the TW code or this exact Name value gets the CN flag.
        if (string.Equals(country.Ios2, "TW", StringComparison.OrdinalIgnoreCase)
            || string.Equals(country.Name, "台湾", StringComparison.Ordinal))
            return FlagFromIso2("CN");

        return FlagFromIso2(country.Ios2);
    }

    /// <summary>Continent label looked up from the watch region table.</summary>
    public static string? Continent(Country country)
    {
        ArgumentNullException.ThrowIfNull(country);
        return s_continentByIso2.GetValueOrDefault(country.Ios2.ToUpperInvariant());
    }

    /// <summary>First letter used for right-side quick jump, or <c>"#"</c> for non-letter results.</summary>
    public static string NormalizedInitial(string? word)
    {
        var value = (word ?? "").Trim();
        if (value.Length == 0) return "#";

        var first = char.ToUpperInvariant(value[0]);
        // char.IsLetter accepts non-Latin letters, so a CJK first character is returned as its own
        // group.
        if (!char.IsLetter(first)) return "#";
        return first.ToString();
    }

    /// <summary>
    /// Under ordinal sorting, "Z~" places the "#" group after every single A–Z letter.
    /// </summary>
    public static string SortKey(string letter)
        => string.Equals(letter, "#", StringComparison.Ordinal) ? "Z~" : letter;

    private static string FlagFromIso2(string iso2)
    {
        var up = iso2.ToUpperInvariant();
        // Anything other than two ASCII letters, after upper-casing, gets the globe fallback.
        if (up.Length != 2 || !char.IsAsciiLetterUpper(up[0]) || !char.IsAsciiLetterUpper(up[1]))
            return "🌐";

        // Each regional indicator is a surrogate pair, so two letters take four chars.
        var sb = new StringBuilder(4);
        foreach (var ch in up)
            sb.Append(char.ConvertFromUtf32(0x1F1E6 + (ch - 'A')));
        return sb.ToString();
    }

    private static string? EnglishRegionName(string iso2)
    {
        if (iso2.Length != 2) return null;
        try
        {
            return new RegionInfo(iso2.ToUpperInvariant()).EnglishName;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Codes that differ only by case collapse into one key, and the first region's continent wins.
    /// </summary>
    private static readonly Dictionary<string, string> s_continentByIso2 =
        WatchCountryRegion.All.GroupBy(region => region.Iso2.ToUpperInvariant(), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First().Continent, StringComparer.Ordinal);
}
