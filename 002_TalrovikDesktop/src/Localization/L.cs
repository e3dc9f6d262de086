using System.Globalization;

namespace Talrovik.Desktop.Localization;

/// <summary>
/// Returns the string the user sees.
/// </summary>
public static class L
{
    /// <summary>Returns the translation for the current language.</summary>
    public static string T(string zhHans) => L10n.Instance[zhHans];

    /// <summary>Returns the translation for the current language, with placeholders filled in.</summary>
    public static string F(string zhHansFormat, params object[] args)
    {
        var pattern = T(zhHansFormat);
        try
        {
            return string.Format(CultureInfo.CurrentCulture, pattern, args);
        }
        catch (FormatException)
        {
            try
            {
                // A translation whose placeholders do not fit the arguments falls back to the
                // source pattern, so a bad translation still shows filled text.
                return string.Format(CultureInfo.CurrentCulture, zhHansFormat, args);
            }
            catch (FormatException)
            {
                // When even the source pattern fails, the raw pattern is shown instead of throwing
                // into the interface.
                return zhHansFormat;
            }
        }
    }
}
