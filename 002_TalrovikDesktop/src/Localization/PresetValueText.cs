using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Talrovik.Desktop.Localization;

public static class PresetValueText
{
    /// <summary>
    /// Returns the localized label for a value, or the value itself when blank. The committed value stays
    /// the stored one; only its rendering is localized. <see cref="ToValue" /> maps a displayed label back.
    /// </summary>
    public static string Display(string value) => value.Length > 0 ? L.T(value) : value;

    /// <summary>
    /// Resolves an editable combo's text to the committed value: committed English presets and the current
    /// custom text round-trip verbatim; displayed Chinese maps back to its preset; blank means unspecified.
    /// </summary>
    public static string ToValue(IEnumerable<string> presets, string current, string text)
    {
        // Checking the current value first keeps a custom entry that happens to equal a preset's
        // label from being replaced by that preset.
        if (current.Length > 0 && string.Equals(Display(current), text, StringComparison.Ordinal)) return current;
        foreach (var preset in presets)
        {
            // The first preset whose translation equals the text wins when two presets share a
            // label.
            if (string.Equals(L.T(preset), text, StringComparison.Ordinal)) return preset;
        }

        // Text matching no label is taken as a custom value, and empty text stays empty.
        return text;
    }

    /// <summary>
    /// Chooses the letter header for a value. Latin display names open the Latin groups by their own letter;
    /// everything else answers <paramref name="chineseInitial" />, the caller's initial for the committed value.
    /// </summary>
    public static string GroupInitial(string value, Func<string, string> chineseInitial)
    {
        ArgumentNullException.ThrowIfNull(chineseInitial);
        // Display is only used to pick the letter; the Chinese-initial callback always receives
        // the committed value.
        return LatinInitial(Display(value)) ?? chineseInitial(value);
    }

    /// <summary>True when the value's display form names its own Latin letter group.</summary>
    public static bool IsLatinDisplay(string value) => LatinInitial(Display(value)) != null;

    /// <summary>
    /// Orders by the display name for Latin values and by the value itself otherwise, ignoring case.
    /// The sort is stable.
    /// </summary>
    public static IOrderedEnumerable<T> OrderForDisplay<T>(IEnumerable<T> items, Func<T, string> value) =>
        items.OrderBy(
            i => IsLatinDisplay(value(i)) ? Display(value(i)) : value(i),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>True when either the committed value or its display name contains the query (any case).</summary>
    public static bool Matches(string value, string query) =>
        value.Contains(query, StringComparison.CurrentCultureIgnoreCase)
        || Display(value).Contains(query, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Returns the uppercase first character when the display name starts with a Latin letter, otherwise
    /// null. Diacritics are stripped first so "zürich" opens under Z; the value itself is never folded.</summary>
    private static string? LatinInitial(string display)
    {
        if (display.Length == 0) return null;
        // FormD splits an accented letter into its base letter and combining marks, so index 0 is
        // the base letter for the ASCII check.
        var baseChar = display.Normalize(NormalizationForm.FormD)[0];
        return char.IsAsciiLetter(baseChar) ? char.ToUpperInvariant(baseChar).ToString() : null;
    }
}
