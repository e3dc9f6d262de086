/*
 * Code-behind for the country entry; the picker button asks a LoginViewModel data context to open
 * the country picker.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Talrovik.Desktop.Features.Login;

public partial class CountryEntryView : UserControl
{
    public CountryEntryView()
    {
        InitializeComponent();
    }

    private void OnOpenPickerClick(object? sender, RoutedEventArgs e)
    {
        (DataContext as LoginViewModel)?.OpenCountryPicker();
    }
}
