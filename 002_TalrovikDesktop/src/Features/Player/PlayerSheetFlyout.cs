using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Layout;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Flyout for the player with a custom background, no padding and an optional maximum width.
/// </summary>
internal sealed class PlayerSheetFlyout : Flyout
{
    private readonly IBrush _background;
    private readonly double? _maxWidth;

    public PlayerSheetFlyout(IBrush background, double? maxWidth = null)
    {
        _background = background;
        _maxWidth = maxWidth;
    }

    protected override Control CreatePresenter()
    {
        // The cast assumes the base creates a FlyoutPresenter; any other control type throws here.
        var presenter = (FlyoutPresenter)base.CreatePresenter();
        presenter.Background = _background;
        presenter.Padding = new Thickness(0);

        // With no max width the presenter keeps its default MaxWidth.
        if (_maxWidth.HasValue)
        {
            presenter.MaxWidth = _maxWidth.Value;
        }

        return presenter;
    }
}
