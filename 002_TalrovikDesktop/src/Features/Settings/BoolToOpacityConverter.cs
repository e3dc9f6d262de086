/*
 * Binding converter that yields opacity 1.0 only for a boxed true; false, null and any other value
 * give 0.5.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Talrovik.Desktop.Features.Settings;

/// <summary>Maps a bool to full/dim opacity.</summary>
public sealed class BoolToOpacityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? 1.0 : 0.5;

    /// <summary>
    /// Only usable in one-way bindings, because writing back always throws.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
