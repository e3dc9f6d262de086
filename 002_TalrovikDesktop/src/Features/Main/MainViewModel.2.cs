/*
 * Adds two observable properties to the main view model: a current detail object and a has-detail
 * flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Main;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private object? currentDetail;

    [ObservableProperty]
    private bool hasDetail;
}
