using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Talrovik.Desktop.UI;

/// <summary>
/// Menu/popup flyout whose presenter uses the elevated surface brush and no padding.
/// </summary>
public class X115Flyout : Flyout
{
    /// <summary>
    /// Corner radius for flyout panels, in pixels.
    /// </summary>
    public const double PanelCornerRadius = 8;

    protected override Control CreatePresenter()
    {
        var presenter = (FlyoutPresenter)base.CreatePresenter();
        // Bound to a resource observable instead of read once, so the background follows theme
        // switches while the flyout is open.
        presenter.Bind(
            TemplatedControl.BackgroundProperty,
            presenter.GetResourceObservable("X115.SurfaceElevated"));
        // Zero padding leaves all spacing to the flyout's content.
        presenter.Padding = new Thickness(0);
        return presenter;
    }
}
