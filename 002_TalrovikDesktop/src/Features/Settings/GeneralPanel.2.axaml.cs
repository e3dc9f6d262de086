/*
 * Builds, in code, one row of a profile list: an avatar, a name with a current-profile tag and VIP
 * badge, a subtitle, and switch and remove buttons. BuildProfileItem assembles the tree, and its
 * fields bind to properties of the row's DataContext (AvatarUrl, Nickname, IsCurrent, VipName,
 * Subtitle, UserId). Both buttons take their commands from the DataContext of the nearest
 * ItemsControl ancestor, so the row must sit inside one. Colours come from resource keys through
 * BindResource, and label text comes from TExtension through SetLocalizedText.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Settings;

public partial class GeneralPanel : UserControl
{
    public GeneralPanel() => InitializeComponent();

    /// <summary>
    /// Every property binding below resolves against the DataContext of the returned control. The
    /// serviceProvider is passed only to TExtension.ProvideValue for the three labels.
    /// </summary>
    private static Control BuildProfileItem(IServiceProvider serviceProvider)
    {
        // A bottom-only border of width 1 draws a divider under each row.
        var root = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        BindResource(root, Border.BorderBrushProperty, "X115.Divider");

        // The columns are avatar (Auto), text (*), and actions (Auto), so the text column takes
        // whatever width the other two leave.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(16, 11, 16, 11)
        };
        root.Child = grid;

        var avatar = new AvatarView
        {
            Size = 36,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(avatar, 0);
        avatar.Bind(AvatarView.AvatarUrlProperty, new Binding("AvatarUrl"));
        grid.Children.Add(avatar);

        var info = new StackPanel
        {
            Spacing = 3,
            Margin = new Thickness(12, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        var titleRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };
        info.Children.Add(titleRow);

        var name = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        name.Bind(TextBlock.TextProperty, new Binding("Nickname"));
        BindResource(name, TextBlock.ForegroundProperty, "X115.TextMain");
        titleRow.Children.Add(name);

        var currentTag = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 0, 5, 0),
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The tag and the actions panel bind to opposite values of IsCurrent, so a row shows
        // either the current-profile tag or the buttons, never both.
        currentTag.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
        BindResource(currentTag, Border.BackgroundProperty, "X115.ActiveBg");
        titleRow.Children.Add(currentTag);

        var currentText = new TextBlock
        {
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        // ProvideValue may return either a binding or a plain value, and SetLocalizedText accepts
        // either.
        SetLocalizedText(currentText, new TExtension("当前").ProvideValue(serviceProvider));
        BindResource(currentText, TextBlock.ForegroundProperty, "X115.Brand");
        currentTag.Child = currentText;

        var vipBadge = new VipBadgeView
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        vipBadge.Bind(VipBadgeView.VipNameProperty, new Binding("VipName"));
        titleRow.Children.Add(vipBadge);

        var subtitle = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        BindResource(subtitle, TextBlock.ForegroundProperty, "X115.TextMuted");
        info.Children.Add(subtitle);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 2);
        // In an Avalonia binding path, the leading "!" negates the boolean, hiding the actions on
        // the current profile.
        actions.Bind(Visual.IsVisibleProperty, new Binding("!IsCurrent"));
        grid.Children.Add(actions);

        var switchButton = CreatePlainButton();
        // The row's DataContext is the item itself, so the command is looked up on the list's
        // DataContext instead, and it is given the item's UserId as its parameter.
        switchButton.Bind(Button.CommandProperty, CreateViewModelBinding("UseProfileCommand"));
        switchButton.Bind(Button.CommandParameterProperty, new Binding("UserId"));
        actions.Children.Add(switchButton);

        var switchBorder = new Border
        {
            Height = 24,
            Padding = new Thickness(12, 0, 12, 0),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent
        };
        BindResource(switchBorder, Border.BorderBrushProperty, "X115.Brand");
        switchButton.Content = switchBorder;

        var switchText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        SetLocalizedText(switchText, new TExtension("切换").ProvideValue(serviceProvider));
        BindResource(switchText, TextBlock.ForegroundProperty, "X115.Brand");
        switchBorder.Child = switchText;

        var removeButton = CreatePlainButton();
        removeButton.Bind(Button.CommandProperty, CreateViewModelBinding("RemoveProfileCommand"));
        // An empty binding passes the whole item as the parameter, whereas switching passes only
        // its UserId.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(removeButton);

        var removeBorder = new Border
        {
            Height = 24,
            Padding = new Thickness(4, 0, 4, 0),
            Background = Brushes.Transparent
        };
        removeButton.Content = removeBorder;

        var removeText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        SetLocalizedText(removeText, new TExtension("移除").ProvideValue(serviceProvider));
        BindResource(removeText, TextBlock.ForegroundProperty, "X115.Danger");
        removeBorder.Child = removeText;

        return root;
    }

    /// <summary>
    /// The button has zero padding, border and background so that only its Border content is drawn.
    /// The "plain" class lets styles target these buttons.
    /// </summary>
    private static Button CreatePlainButton()
    {
        var button = new Button
        {
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent
        };
        button.Classes.Add("plain");
        return button;
    }

    /// <summary>
    /// For example, "UseProfileCommand" becomes the path DataContext.UseProfileCommand, read from
    /// the first ItemsControl found by walking up the tree. If there is no such ancestor, the
    /// binding has no source and the button gets no command.
    /// </summary>
    private static Binding CreateViewModelBinding(string commandName) =>
        new Binding($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };

    /// <summary>
    /// The resource is bound as an observable instead of being read once, so the value follows
    /// changes to the resource, such as a theme switch, and resolves once the control can reach the
    /// resources.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));

    /// <summary>
    /// A binding is attached so the text can update later, while any other value is set once as a
    /// string. A null value leaves the text null.
    /// </summary>
    private static void SetLocalizedText(TextBlock textBlock, object? value)
    {
        if (value is BindingBase binding)
            textBlock.Bind(TextBlock.TextProperty, binding);
        else
            textBlock.Text = value?.ToString();
    }
}
