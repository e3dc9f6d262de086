/*
 * Persists the e-book reader's display preferences in a SettingsStore under "ebook."-prefixed
 * keys. Load starts from the built-in defaults and overwrites a field only when the store holds a
 * usable value, using EbookSettingsRawValues to turn stored strings into enum values. Save writes
 * every field back under the same keys, so the key strings in both methods must stay identical for
 * a saved value to be read again.
 */
using System.Globalization;
using Zalbelor.Net.Ebook.Reader;

namespace Talrovik.Desktop.Features.Ebook;

public sealed record EbookSettings
{
    public const double MinFontSize = 14;
    public const double MaxFontSize = 30;

    public double FontSize { get; set; } = 18;
    /// <summary>
    /// With no initializer this starts at the enum's default (zero) value, as do Theme and
    /// ChineseVariant.
    /// </summary>
    public EbookFontFamily FontFamily { get; set; }
    public EbookLineSpacing LineSpacing { get; set; } = EbookLineSpacing.Normal;
    public EbookMargin Margin { get; set; } = EbookMargin.Medium;
    public EbookTheme Theme { get; set; }
    public EbookPageMode PageMode { get; set; } = EbookPageMode.Slide;
    public EbookColumns Columns { get; set; } = EbookColumns.Two;
    public ChineseVariant ChineseVariant { get; set; }
    public double Brightness { get; set; } = 100;

    /// <summary>
    /// GetDouble is given NaN as its default so that a missing number can be told apart from any
    /// real stored value. For the enum settings, the raw-value parsers return null on text they
    /// don't recognize, which leaves the default in place.
    /// </summary>
    public static EbookSettings Load(SettingsStore store)
    {
        ArgumentNullException.ThrowIfNull(store);

        var settings = new EbookSettings();
        var fontSize = store.GetDouble("ebook.fontSize", double.NaN);
        if (!double.IsNaN(fontSize))
        {
            // Clamps into [MinFontSize, MaxFontSize], so a stored 40 becomes 30 and a stored 10
            // becomes 14.
            settings.FontSize = Math.Min(MaxFontSize, Math.Max(MinFontSize, fontSize));
        }

        if (EbookSettingsRawValues.FontFamilyFromRawValue(store.GetString("ebook.fontFamily", "")) is { } fontFamily)
        {
            settings.FontFamily = fontFamily;
        }

        if (EbookSettingsRawValues.LineSpacingFromRawValue(store.GetString("ebook.lineSpacing", "")) is { } lineSpacing)
        {
            settings.LineSpacing = lineSpacing;
        }

        if (EbookSettingsRawValues.MarginFromRawValue(store.GetString("ebook.margin", "")) is { } margin)
        {
            settings.Margin = margin;
        }

        if (EbookSettingsRawValues.ThemeFromRawValue(store.GetString("ebook.theme", "")) is { } theme)
        {
            settings.Theme = theme;
        }

        if (EbookSettingsRawValues.PageModeFromRawValue(store.GetString("ebook.pageMode", "")) is { } pageMode)
        {
            settings.PageMode = pageMode;
        }

        if (EbookSettingsRawValues.ColumnsFromRawValue(store.GetString("ebook.columns", "")) is { } columns)
        {
            settings.Columns = columns;
        }

        if (EbookSettingsRawValues.ChineseVariantFromRawValue(store.GetString("ebook.chineseVariant", "")) is { } variant)
        {
            settings.ChineseVariant = variant;
        }

        var brightness = store.GetDouble("ebook.brightness", double.NaN);
        if (!double.IsNaN(brightness))
        {
            // Brightness is kept within 50–100, so a stored 20 loads as 50.
            settings.Brightness = Math.Min(100, Math.Max(50, brightness));
        }

        return settings;
    }

    /// <summary>
    /// Writes values exactly as held, without clamping; an out-of-range value is clamped only by
    /// the next Load.
    /// </summary>
    public void Save(SettingsStore store)
    {
        ArgumentNullException.ThrowIfNull(store);

        store.SetDouble("ebook.fontSize", FontSize);
        store.SetString("ebook.fontFamily", EbookSettingsRawValues.ToRawValue(FontFamily));
        store.SetString("ebook.lineSpacing", EbookSettingsRawValues.ToRawValue(LineSpacing));
        store.SetString("ebook.margin", EbookSettingsRawValues.ToRawValue(Margin));
        store.SetString("ebook.theme", EbookSettingsRawValues.ToRawValue(Theme));
        store.SetString("ebook.pageMode", EbookSettingsRawValues.ToRawValue(PageMode));
        store.SetString("ebook.columns", EbookSettingsRawValues.ToRawValue(Columns));
        store.SetString("ebook.chineseVariant", EbookSettingsRawValues.ToRawValue(ChineseVariant));
        store.SetDouble("ebook.brightness", Brightness);
    }

    /// <summary>
    /// The int cast truncates, so 17.9 shows as "17px"; the invariant culture keeps the digits the
    /// same in every locale.
    /// </summary>
    public string FontSizeText => ((int)FontSize).ToString(CultureInfo.InvariantCulture) + "px";
}
