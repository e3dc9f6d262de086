/*
 * A settings panel that, while in the visual tree, hands its NotificationGuideOverlay to
 * AppOverlay at dialog z-index and removes it on detach.
 */
using Avalonia.Controls;

namespace Talrovik.Desktop.Features.Settings;

public partial class NotifyPanel : UserControl
{
    public NotifyPanel()
    {
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // The panel's context is read before promotion.
        object? dataContext = DataContext;
        // Only when Promote returns true does the overlay receive that context.
        if (Desktop.UI.AppOverlay.Promote(this, NotificationGuideOverlay, Desktop.UI.AppOverlay.DialogZIndex))
            NotificationGuideOverlay.DataContext = dataContext;
    }

    protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Demote is called before base detach runs.
        Desktop.UI.AppOverlay.Demote(NotificationGuideOverlay);
        base.OnDetachedFromVisualTree(e);
    }
}
