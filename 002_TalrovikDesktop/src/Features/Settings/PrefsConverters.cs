using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Settings;

/// <summary>
/// Maps a bool onto an On/Off radio pair: the radio whose parameter is "On"
/// is checked when the value is true, any other radio when it is false.
/// Checking a radio writes its state back; unchecking writes nothing.
/// </summary>
public sealed class SpeedLimitRadioConverter : IValueConverter
{
    /// <summary>
    /// Any parameter other than "On" counts as the Off side of the pair.
    /// </summary>
    private const string OnParameter = "On";

    public object Convert(object? value, Type targetType, object? parameter,
        CultureInfo culture)
    {
        // A non-bool value or non-string parameter leaves the radio unchecked.
        return value is bool on
            && parameter is string parameterText
            && on == string.Equals(parameterText, OnParameter,
                StringComparison.Ordinal);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter,
        CultureInfo culture)
    {
        // Unchecking returns DoNothing because checking one radio of a group unchecks the other;
        // writing that second radio's state would flip the bool straight back.
        return value is bool checkedRadio && checkedRadio
            && parameter is string parameterText
            ? string.Equals(parameterText, OnParameter, StringComparison.Ordinal)
            : BindingOperations.DoNothing;
    }
}

/// <summary>The unit suffix shown after a typed speed cap ("KB/s" etc.).</summary>
public sealed class SpeedCapUnitLabelConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter,
        CultureInfo culture)
    {
        // Uses the enum member name, so KB shows "KB/s"; null or any other type shows nothing.
        return value is SpeedCapUnit unit ? $"{unit}/s" : string.Empty;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter,
        CultureInfo culture)
    {
        return BindingOperations.DoNothing;
    }
}

/// <summary>
/// Localized floating-ball display mode for the read-only status line.
/// </summary>
public sealed class FloatingBallModeLabelConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter,
        CultureInfo culture)
    {
        // Values that are not a mode pass through unchanged, including null.
        if (value is not FloatingBallDisplayMode mode)
            return value;
        return L10n.Instance[FloatingBallDisplayModes.LocalizationKey(mode)];
    }

    public object ConvertBack(object? value, Type targetType, object? parameter,
        CultureInfo culture)
    {
        return BindingOperations.DoNothing;
    }
}
