/*
 * Builds a fixed-width white card in code, with a title, one checkbox and Cancel/Next buttons.
 * Next passes the checkbox state to OnConfirm, and Cancel calls OnCancel; either click does
 * nothing when its handler is unset.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// First step of "more › share to fellows": asks whether the related items go along
/// (<see cref="OnConfirm"/> gets that choice), then the caller opens the contact picker.
/// </summary>
public sealed class PlayerDetailShareConfirmView : UserControl
{
    public Action? OnCancel { get; set; }
    public Action<bool>? OnConfirm { get; set; }

    public PlayerDetailShareConfirmView()
    {
        var related = new CheckBox { Content = L.T("同时分享相关内容") };
        var cancel = new Button { Content = L.T("取消") };
        cancel.Click += (_, _) => OnCancel?.Invoke();
        var confirm = new Button { Content = L.T("下一步") };
        // The checkbox is read at click time; an unset or indeterminate state counts as false.
        confirm.Click += (_, _) => OnConfirm?.Invoke(related.IsChecked == true);
        Content = new Border
        {
            Width = 360,
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(12),
            Background = Brushes.White,
            Child = new StackPanel
            {
                Spacing = 16,
                Children =
                {
                    new TextBlock { Text = L.T("分享给老乡"), FontSize = 16, FontWeight = FontWeight.Medium },
                    related,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { cancel, confirm },
                    },
                },
            },
        };
    }
}
