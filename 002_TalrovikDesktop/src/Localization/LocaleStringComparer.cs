using System.Globalization;

namespace Talrovik.Desktop.Localization;

/// <summary>Compares display names in the current UI culture, ignoring case and width.</summary>
public sealed class LocaleStringComparer : IComparer<string?>
{
    public static readonly LocaleStringComparer Default = new();

    public int Compare(string? x, string? y) =>
        string.Compare(x, y, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreWidth);
}
