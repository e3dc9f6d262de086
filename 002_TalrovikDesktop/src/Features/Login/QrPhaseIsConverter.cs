/*
 * Lets XAML show one panel per QR login phase: the converter returns true only when the bound
 * phase matches the string parameter, and false for anything that is not a phase, a non-string
 * parameter or an unknown phase.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
 
namespace Talrovik.Desktop.Features.Login;
 
/// <summary>二维码阶段 -> 「该阶段正是当前可见面板」。</summary>
public sealed class QrPhaseIsConverter : IValueConverter
{
    /// <summary>
    /// The match is exact and case-sensitive, so a parameter of "ready" never matches Ready.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is LoginViewModel.QrPhase phase && parameter is string name && phase switch
        {
            LoginViewModel.QrPhase.Loading => name == "Loading",
            LoginViewModel.QrPhase.Ready => name == "Ready",
            LoginViewModel.QrPhase.Scanned => name == "Scanned",
            LoginViewModel.QrPhase.Expired => name == "Expired",
            LoginViewModel.QrPhase.Failed => name == "Failed",
            _ => false
        };
 
    /// <summary>
    /// The binding can only be one-way, because writing back throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
