using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Settings;

public partial class AboutPanel : Avalonia.Controls.UserControl
{
    /// <summary>
    /// Fills the given panel in place, taking its resources, styles and content from this method;
    /// serviceProvider is passed unchanged to the XamlClosure_19 and CompiledAvaloniaXaml.edw
    /// builders.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, AboutPanel panel)
    {
        var nameScope = new NameScope();

        // Binds to a property of L10n.Instance rather than the DataContext, so localized labels
        // resolve no matter which view model the panel holds; for example, Localized("AboutTitle")
        // reads L10n.Instance.AboutTitle.
        static Binding Localized(string path) => new Binding(path) { Source = L10n.Instance };

        static void Register(NameScope scope, StyledElement element, string name)
        {
            // Name is set before registering so the element's own Name and its key in the scope
            // always match.
            element.Name = name;
            // Avalonia's NameScope refuses a second element under a name already taken, so every
            // name passed here, including those the developer rows pass, must be unique within the
            // panel.
            scope.Register(name, element);
        }

        // Resources
        var switchVisualConverter = (IValueConverter)XamlClosure_19.Build_1(serviceProvider);
        // A fresh dictionary replaces panel.Resources; the merged dictionary comes first, and the
        // converter is then added under its own key beside it.
        var resources = new ResourceDictionary();
        resources.MergedDictionaries.Add((IResourceProvider)CompiledAvaloniaXaml.edw.actc(serviceProvider));
        // The same converter instance is also used directly by the developer row bindings below,
        // so the key and the local variable always refer to one object.
        resources.Add("DeveloperSwitchVisualConverter", switchVisualConverter);
        panel.Resources = resources;

        // Styles
        panel.Styles.Add((IStyle)CompiledAvaloniaXaml.edw.acte(serviceProvider));

        var aboutLinkStyle = new Style(x => x.OfType<Button>().Class("AboutLink"));
        // Brush colors are ARGB, so an alpha byte of zero makes the background fully transparent
        // and leaves only the link text visible.
        aboutLinkStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        aboutLinkStyle.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        aboutLinkStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
        aboutLinkStyle.Add(new Setter(Layoutable.MinWidthProperty, 0d));
        aboutLinkStyle.Add(new Setter(Layoutable.MinHeightProperty, 0d));
        aboutLinkStyle.Add(new Setter(TemplatedControl.FontSizeProperty, 12d));
        // DynamicResourceExtension keeps the setter following the resource if the X115 brush is
        // replaced at runtime, for example by a theme change.
        aboutLinkStyle.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("X115.Brand")));
        panel.Styles.Add(aboutLinkStyle);

        // The :pointerover pseudo-class matches only while the pointer is over the button, so this
        // overrides just the foreground for the hover state.
        var aboutLinkHoverStyle = new Style(x => x.OfType<Button>().Class("AboutLink").Class(":pointerover"));
        aboutLinkHoverStyle.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("X115.BrandHover")));
        panel.Styles.Add(aboutLinkHoverStyle);

        // Strips chrome and minimum size so the logo button is exactly as large as its 72-unit
        // icon.
        var logoTapStyle = new Style(x => x.OfType<Button>().Class("LogoTap"));
        logoTapStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        logoTapStyle.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        logoTapStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
        logoTapStyle.Add(new Setter(Layoutable.MinWidthProperty, 0d));
        logoTapStyle.Add(new Setter(Layoutable.MinHeightProperty, 0d));
        logoTapStyle.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center));
        panel.Styles.Add(logoTapStyle);

        var aboutActionStyle = new Style(x => x.OfType<Button>().Class("AboutAction"));
        aboutActionStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("X115.SurfaceElevated")));
        aboutActionStyle.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("X115.TextMain")));
        aboutActionStyle.Add(new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("X115.InputBorder")));
        aboutActionStyle.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
        aboutActionStyle.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)));
        aboutActionStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 5, 14, 5)));
        aboutActionStyle.Add(new Setter(TemplatedControl.FontSizeProperty, 13d));
        panel.Styles.Add(aboutActionStyle);

        // Avalonia lets a later matching style win over an earlier one, so the order of these Add
        // calls matters: on a hovered Prominent button this sets BtnHoverBg, then prominentStyle
        // sets Brand, then prominentHoverStyle sets BrandHover, which is the value that shows.
        var aboutActionHoverStyle = new Style(x => x.OfType<Button>().Class("AboutAction").Class(":pointerover"));
        aboutActionHoverStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("X115.BtnHoverBg")));
        panel.Styles.Add(aboutActionHoverStyle);

        // A button needs both AboutAction and Prominent classes to match; the border is removed
        // because the brand fill replaces it.
        var prominentStyle = new Style(x => x.OfType<Button>().Class("AboutAction").Class("Prominent"));
        prominentStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("X115.Brand")));
        prominentStyle.Add(new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("X115.OnBrand")));
        prominentStyle.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        panel.Styles.Add(prominentStyle);

        var prominentHoverStyle = new Style(x => x.OfType<Button>().Class("AboutAction").Class("Prominent").Class(":pointerover"));
        prominentHoverStyle.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("X115.BrandHover")));
        panel.Styles.Add(prominentHoverStyle);

        // Added last, so its padding and font size override the AboutAction values for buttons
        // carrying both classes; the right margin of 10 spaces the reveal button from the toggle
        // beside it.
        var compactStyle = new Style(x => x.OfType<Button>().Class("AboutAction").Class("Compact"));
        compactStyle.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 2, 10, 2)));
        compactStyle.Add(new Setter(TemplatedControl.FontSizeProperty, 12d));
        compactStyle.Add(new Setter(Layoutable.MinWidthProperty, 0d));
        compactStyle.Add(new Setter(Layoutable.MinHeightProperty, 0d));
        compactStyle.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        compactStyle.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 10, 0)));
        panel.Styles.Add(compactStyle);

        // Content
        var root = new Grid { MaxWidth = 680 };
        // The root Grid holds both the main stack and the error overlay in the same cell, letting
        // the overlay cover the card when shown.
        panel.Content = root;

        var mainStack = new StackPanel { Spacing = 0 };
        root.Children.Add(mainStack);

        var panelTitle = new TextBlock();
        panelTitle.Classes.Add("PanelTitle");
        // The ! operator turns the property into a binding target, so the title updates when
        // L10n.Instance raises a change.
        panelTitle[!TextBlock.TextProperty] = Localized("AboutTitle");
        mainStack.Children.Add(panelTitle);

        var card = new Border();
        card.Classes.Add("SettingsCard");
        mainStack.Children.Add(card);

        var cardStack = new StackPanel { Spacing = 12, Margin = new Thickness(16, 28, 16, 28) };
        card.Child = cardStack;

        var logoButton = new Button();
        Register(nameScope, logoButton, "LogoButton");
        logoButton.Classes.Add("LogoTap");
        // This binding has no Source, so it resolves LogoTapCommand on the DataContext the panel
        // inherits.
        logoButton[!Button.CommandProperty] = new Binding("LogoTapCommand");
        var productLogo = new ColorIcon();
        Register(nameScope, productLogo, "ProductLogo");
        productLogo.AssetPath = "Win/update/product_logo";
        productLogo.Size = 72;
        logoButton.Content = productLogo;
        cardStack.Children.Add(logoButton);

        var appNameText = new TextBlock();
        Register(nameScope, appNameText, "AppNameText");
        appNameText.FontSize = 15;
        appNameText.FontWeight = FontWeight.SemiBold;
        appNameText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("X115.TextMain");
        appNameText.HorizontalAlignment = HorizontalAlignment.Center;
        cardStack.Children.Add(appNameText);

        var versionTextBlock = new TextBlock();
        Register(nameScope, versionTextBlock, "VersionTextBlock");
        versionTextBlock[!TextBlock.TextProperty] = new Binding("VersionText");
        versionTextBlock.FontSize = 12;
        versionTextBlock[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("X115.TextMuted");
        versionTextBlock.HorizontalAlignment = HorizontalAlignment.Center;
        cardStack.Children.Add(versionTextBlock);

        var actionRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 0)
        };
        cardStack.Children.Add(actionRow);

        var checkUpdateButton = new Button();
        Register(nameScope, checkUpdateButton, "CheckUpdateButton");
        checkUpdateButton.Classes.Add("AboutAction");
        checkUpdateButton.Classes.Add("Prominent");
        checkUpdateButton[!ContentControl.ContentProperty] = Localized("CheckForUpdates");
        // This action uses a Click handler on the panel, while the version-about button next to it
        // uses a command binding.
        checkUpdateButton.Click += panel.OnCheckUpdateClick;
        actionRow.Children.Add(checkUpdateButton);

        var versionAboutButton = new Button();
        Register(nameScope, versionAboutButton, "VersionAboutButton");
        versionAboutButton.Classes.Add("AboutAction");
        versionAboutButton[!ContentControl.ContentProperty] = Localized("VersionAbout");
        // Enablement is bound separately from the command, so the button is disabled whenever
        // IsVersionAboutEnabled is false, whatever the command reports.
        versionAboutButton[!InputElement.IsEnabledProperty] = new Binding("IsVersionAboutEnabled");
        versionAboutButton[!Button.CommandProperty] = new Binding("ShowVersionAboutCommand");
        actionRow.Children.Add(versionAboutButton);

        var acknowledgementsButton = new Button();
        Register(nameScope, acknowledgementsButton, "AcknowledgementsButton");
        acknowledgementsButton.Classes.Add("AboutAction");
        acknowledgementsButton[!ContentControl.ContentProperty] = Localized("Acknowledgements");
        acknowledgementsButton.Click += panel.OnAcknowledgementsClick;
        actionRow.Children.Add(acknowledgementsButton);

        var aboutLinksList = new ItemsControl();
        Register(nameScope, aboutLinksList, "AboutLinksList");
        aboutLinksList.HorizontalAlignment = HorizontalAlignment.Center;
        // FuncTemplate runs its factory each time a panel is needed, so each use gets a new panel
        // from Build_2 rather than a shared instance.
        aboutLinksList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)XamlClosure_19.Build_2(serviceProvider));
        // FuncDataTemplate<AboutLink> matches only items of type AboutLink; each matching item
        // gets its own control from Build_3, and both parameters are ignored.
        aboutLinksList.ItemTemplate = new FuncDataTemplate<AboutLink>((_, _) => (Control)XamlClosure_19.Build_3(serviceProvider));
        cardStack.Children.Add(aboutLinksList);

        var copyrightTextBlock = new TextBlock();
        Register(nameScope, copyrightTextBlock, "CopyrightTextBlock");
        copyrightTextBlock.FontSize = 11;
        copyrightTextBlock[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("X115.TextMuted");
        copyrightTextBlock.HorizontalAlignment = HorizontalAlignment.Center;
        cardStack.Children.Add(copyrightTextBlock);

        var developerPanel = new StackPanel();
        Register(nameScope, developerPanel, "DeveloperPanel");
        developerPanel.Spacing = 10;
        // The whole developer area, separator included, shows or hides with
        // IsDeveloperPanelVisible.
        developerPanel[!Visual.IsVisibleProperty] = new Binding("IsDeveloperPanelVisible");
        cardStack.Children.Add(developerPanel);

        var separator = new Rectangle { Margin = new Thickness(0, 4, 0, 4) };
        separator.Classes.Add("RowSep");
        developerPanel.Children.Add(separator);

        Grid BuildDeveloperRow(string iconName, string switchPath, string converterParameter,
            string titlePath, string descriptionPath, string? revealButtonName, string? revealCommandPath)
        {
            // A reveal button is added only when a name is given; revealCommandPath is then
            // expected to be non-null too, since both are dereferenced with ! below.
            bool hasReveal = revealButtonName != null;
            // With a reveal button the row has four columns: icon, stretching texts, reveal
            // button, toggle; without one it has three and the toggle moves into column 2.
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions(hasReveal ? "Auto,*,Auto,Auto" : "Auto,*,Auto") };

            var icon = new ClientIcon();
            Register(nameScope, icon, iconName);
            Grid.SetColumn(icon, 0);
            icon.Size = 16;
            icon.Width = 20;
            icon.VerticalAlignment = VerticalAlignment.Center;
            // The icon binds to the same switch property as the toggle, and the converter gets the
            // row's parameter, such as "Gray", so the icon can change with the switch state and
            // differ per row.
            icon[!ClientIcon.AssetProperty] = new Binding(switchPath)
            {
                Converter = switchVisualConverter,
                ConverterParameter = converterParameter
            };
            row.Children.Add(icon);

            var texts = new StackPanel { Spacing = 2, Margin = new Thickness(10, 0, 10, 0) };
            Grid.SetColumn(texts, 1);
            row.Children.Add(texts);

            var titleText = new TextBlock();
            titleText[!TextBlock.TextProperty] = Localized(titlePath);
            titleText.FontSize = 13;
            titleText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("X115.TextMain");
            texts.Children.Add(titleText);

            var descriptionText = new TextBlock();
            // The title is localized, but the description is a plain DataContext path such as
            // GrayDescription.
            descriptionText[!TextBlock.TextProperty] = new Binding(descriptionPath);
            descriptionText.FontSize = 11;
            descriptionText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("X115.TextSub");
            texts.Children.Add(descriptionText);

            if (hasReveal)
            {
                var revealButton = new Button();
                // The ! is needed because the compiler cannot see that hasReveal implies a
                // non-null name.
                Register(nameScope, revealButton, revealButtonName!);
                Grid.SetColumn(revealButton, 2);
                revealButton.Classes.Add("AboutAction");
                revealButton.Classes.Add("Compact");
                revealButton[!ContentControl.ContentProperty] = Localized("RevealInFolder");
                revealButton[!ToolTip.TipProperty] = Localized("RevealInFolderTip");
                revealButton[!Button.CommandProperty] = new Binding(revealCommandPath!);
                row.Children.Add(revealButton);
            }

            var toggle = new ToggleSwitch();
            // For TransferLog hasReveal is true, so the toggle goes to column 3 after the reveal
            // button in column 2; for Gray it goes straight to column 2.
            Grid.SetColumn(toggle, hasReveal ? 3 : 2);
            // TwoWay is required so flipping the switch writes back to the DataContext property;
            // the icon binding on the same path then picks up the new value.
            toggle[!ToggleButton.IsCheckedProperty] = new Binding(switchPath) { Mode = BindingMode.TwoWay };
            row.Children.Add(toggle);

            return row;
        }

        // The first three rows pass null for both reveal arguments and get no reveal button.
        developerPanel.Children.Add(BuildDeveloperRow("DevIconGray", "IsGrayEnabled", "Gray",
            "DeveloperGrayTitle", "GrayDescription", null, null));
        developerPanel.Children.Add(BuildDeveloperRow("DevIconEc115", "IsEc115Enabled", "Ec115",
            "DeveloperEc115Title", "Ec115Description", null, null));
        developerPanel.Children.Add(BuildDeveloperRow("DevIconIntranet", "IsIntranetEnabled", "Intranet",
            "DeveloperIntranetTitle", "IntranetDescription", null, null));
        // The three log rows each pass a distinct reveal button name, keeping the names unique in
        // the shared scope.
        developerPanel.Children.Add(BuildDeveloperRow("DevIconTransferLog", "IsTransferLogEnabled", "TransferLog",
            "DeveloperTransferLogTitle", "TransferLogDescription", "RevealLogsButton", "RevealTransferLogCommand"));
        developerPanel.Children.Add(BuildDeveloperRow("DevIconPlayerLog", "IsPlayerLogEnabled", "PlayerLog",
            "DeveloperPlayerLogTitle", "PlayerLogDescription", "RevealPlayerLogButton", "RevealPlayerLogCommand"));
        developerPanel.Children.Add(BuildDeveloperRow("DevIconAudioLog", "IsAudioLogEnabled", "AudioLog",
            "DeveloperAudioLogTitle", "AudioLogDescription", "RevealAudioLogButton", "RevealAudioLogCommand"));

        // Error dialog
        var errorOverlay = new Border();
        // The overlay is registered by name even though visibility is driven only by the
        // IsVersionAboutErrorVisible binding.
        Register(nameScope, errorOverlay, "VersionAboutErrorOverlay");
        errorOverlay.Classes.Add("DialogScrim");
        errorOverlay[!Visual.IsVisibleProperty] = new Binding("IsVersionAboutErrorVisible");
        errorOverlay.Styles.Add((IStyle)CompiledAvaloniaXaml.edw.acte(serviceProvider));
        // Being added to the Grid after mainStack, the overlay draws above the card when visible.
        root.Children.Add(errorOverlay);

        // The fixed width of 380 keeps the dialog card narrower than the 680 maximum of the root.
        var dialogCard = new Border { Width = 380 };
        dialogCard.Classes.Add("DialogCard");
        errorOverlay.Child = dialogCard;

        var dialogStack = new StackPanel { Spacing = 14 };
        dialogCard.Child = dialogStack;

        var dialogTitle = new TextBlock();
        dialogTitle.Classes.Add("DialogTitle");
        dialogTitle[!TextBlock.TextProperty] = Localized("VersionAbout");
        dialogStack.Children.Add(dialogTitle);

        var errorText = new TextBlock();
        Register(nameScope, errorText, "VersionAboutErrorText");
        errorText.Classes.Add("DialogBody");
        // The message comes from the DataContext, while the dialog title reuses the localized
        // VersionAbout label.
        errorText[!TextBlock.TextProperty] = new Binding("VersionAboutErrorMessage");
        dialogStack.Children.Add(errorText);

        var dismissButton = new Button();
        dismissButton.Classes.Add("DialogPrimary");
        dismissButton[!ContentControl.ContentProperty] = Localized("Ok");
        dismissButton.HorizontalAlignment = HorizontalAlignment.Right;
        // The dismiss button sends Click to the panel; the overlay hides only through its
        // IsVersionAboutErrorVisible binding.
        dismissButton.Click += panel.OnDismissVersionAboutErrorClick;
        dialogStack.Children.Add(dismissButton);

        // Attaching the scope to the panel lets named lookups from the panel find the registered
        // elements.
        NameScope.SetNameScope(panel, nameScope);
        // Complete is called last because Avalonia's NameScope rejects further registrations after
        // it, so every Register call above must run before this line.
        nameScope.Complete();
    }
}
