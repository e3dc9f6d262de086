/*
 * Avalonia user control whose only behavior is loading its markup-defined layout when it is
 * constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using Talrovik.Desktop.Features.Transfer;
using Talrovik.Desktop.Localization;
using PlatformSpeedCapUnit = Talrovik.Desktop.Features.Settings.SpeedCapUnit;

namespace Talrovik.Desktop.Features.Settings;

public partial class TransferPanel : UserControl
{
    public TransferPanel()
    {
        // Builds the controls declared in the paired markup file; without this call the panel
        // shows nothing.
        InitializeComponent();
    }
}
