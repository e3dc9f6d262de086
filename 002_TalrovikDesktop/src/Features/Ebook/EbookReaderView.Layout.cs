/*
 * Builds the reader's whole visual tree in code. BuildLayout stacks layers inside one root Panel,
 * where each later child draws above the earlier ones, so the order of the Add calls sets the
 * z-order: page content, dimming, page arrows, toolbar and bottom bar, hidden hosts, then the
 * loading, toast and error overlays. Every element other code must find is passed through Named,
 * which sets its Name and registers it in one shared NameScope. That scope is attached to the view
 * and completed only after all layers exist. Colours come from resource keys via BindResource, and
 * visible strings go through SetLocalized.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Ebook;

public partial class EbookReaderView : UserControl, Talrovik.Desktop.UI.IWindowChromeHost, IEbookPageCurlHost
{
    private void BuildLayout()
    {
        // Single scope shared by every builder below; each one registers into it, so all names
        // across the tree must be unique.
        var names = new NameScope();
        // The view registers itself as "Root" in the same scope as its children.
        Named(names, this, "Root");

        // A new dictionary replaces the view's Resources, and the ebook resources are merged into
        // it as a child dictionary.
        var resources = new ResourceDictionary();
        resources.MergedDictionaries.Add(CreateEbookResources());
        Resources = resources;
        Styles.Add(CreateEbookStyles());
        // The hover style is added after the base tool style, so while the pointer is over a tool
        // button its background setter takes precedence over the transparent one.
        Styles.Add(CreateToolButtonStyle());
        Styles.Add(CreateToolButtonHoverStyle());

        // The root panel is focusable so it can hold keyboard focus itself.
        var rootPanel = Named(names, new Panel { Focusable = true }, "RootPanel");
        Content = rootPanel;

        rootPanel.Children.Add(Named(names, new Panel { Background = Brushes.White }, "BackgroundPanel"));
        // The top margin of 52 equals the toolbar Height set in CreateToolbar, so the content area
        // begins just below the toolbar.
        rootPanel.Children.Add(Named(names, new Panel
        {
            Margin = new Thickness(0, 52, 0, 44),
            Background = Brushes.Transparent
        }, "ContentHost"));
        // A black layer at opacity 0 that covers the content; raising its Opacity darkens the
        // page. Hit testing is off so clicks and pointer input still reach the content beneath.
        rootPanel.Children.Add(Named(names, new Panel
        {
            Background = Brushes.Black,
            Opacity = 0,
            IsHitTestVisible = false
        }, "BrightnessOverlay"));

        // Both arrows share the grid's single cell; their Left and Right alignments push them to
        // opposite edges, 10 pixels in from each side.
        var pageArrows = Named(names, new Grid
        {
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Stretch
        }, "PageArrowsLayer");
        pageArrows.Children.Add(CreatePageArrow(names, "PrevPageButton", "PrevPagePill", "PrevPageIcon",
            HorizontalAlignment.Left, ClientIconAsset.ArrowLeft));
        pageArrows.Children.Add(CreatePageArrow(names, "NextPageButton", "NextPagePill", "NextPageIcon",
            HorizontalAlignment.Right, ClientIconAsset.ArrowRight));
        rootPanel.Children.Add(pageArrows);

        // Added after the arrows, so the toolbar and bottom area draw above them where they
        // overlap.
        rootPanel.Children.Add(CreateToolbar(names));
        rootPanel.Children.Add(CreateBottomArea(names));

        // Empty, hidden hosts; they cover nothing until they are filled and made visible.
        rootPanel.Children.Add(Named(names, new Panel { IsVisible = false }, "SidePanelHost"));
        rootPanel.Children.Add(Named(names, new Canvas { IsVisible = false }, "SelectionPopupHost"));
        rootPanel.Children.Add(Named(names, new Panel { IsVisible = false }, "NoteEditorHost"));
        rootPanel.Children.Add(Named(names, new Panel { IsVisible = false }, "BookInfoHost"));
        rootPanel.Children.Add(Named(names, new Panel { IsVisible = false }, "SettingsPanelHost"));

        var confirmHost = Named(names, new Panel(), "ConfirmHost");
        // The scrim brush comes from the resource key, so this host dims whatever lies below it
        // once shown.
        BindResource(confirmHost, Panel.BackgroundProperty, "X115Eb.Scrim");
        confirmHost.IsVisible = false;
        rootPanel.Children.Add(confirmHost);

        // These three are added last, so the error overlay is the topmost layer, above the toast
        // and the loading overlay.
        rootPanel.Children.Add(CreateLoadingOverlay(names));
        rootPanel.Children.Add(CreateToast(names));
        rootPanel.Children.Add(CreateErrorOverlay(names));

        // Completing the scope after every Named call matters: Avalonia's NameScope rejects
        // registrations once it is complete.
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    private static Style CreateToolButtonStyle()
    {
        // Matches only Buttons carrying the "tool" class, which CreateToolButton adds; other
        // buttons keep their default look.
        var style = new Style(x => x.OfType<Button>().Class("tool"));
        style.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(6)));
        style.Setters.Add(new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
        style.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)));
        return style;
    }

    private static Style CreateToolButtonHoverStyle()
    {
        // Active only on tool buttons while the pointer is over them. The background is a dynamic
        // resource, so it follows changes to that key.
        var style = new Style(x => x.OfType<Button>().Class("tool").Class(":pointerover"));
        style.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("X115.BtnHoverBg")));
        return style;
    }

    private static Button CreatePageArrow(NameScope names, string buttonName, string pillName, string iconName,
        HorizontalAlignment alignment, ClientIconAsset asset)
    {
        // The button is 40 wide and its corner radius is 20, half the width, so the 64-tall shape
        // has fully rounded ends. Content is stretched so the pill fills the whole button.
        var button = Named(names, new Button
        {
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center,
            Width = 40,
            Height = 64,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(20),
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        }, buttonName);

        // The pill starts transparent and is registered by name so its background can be looked up
        // and changed later.
        var pill = Named(names, new Border
        {
            CornerRadius = new CornerRadius(20),
            Background = Brushes.Transparent
        }, pillName);
        button.Content = pill;

        var icon = Named(names, new ClientIcon
        {
            Asset = asset,
            Size = 18,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }, iconName);
        // The arrow icon colour tracks the placeholder resource rather than a fixed brush.
        BindResource(icon, ClientIcon.ForegroundProperty, "X115.Placeholder");
        pill.Child = icon;

        return button;
    }

    private static Border CreateToolbar(NameScope names)
    {
        // Height 52 matches ContentHost's top margin. The 1-pixel bottom border draws the hairline
        // between the toolbar and the page.
        var toolbar = Named(names, new Border
        {
            VerticalAlignment = VerticalAlignment.Top,
            Height = 52,
            Padding = new Thickness(12, 0, 12, 0)
        }, "Toolbar");
        BindResource(toolbar, Border.BackgroundProperty, "X115.Surface");
        BindResource(toolbar, Border.BorderBrushProperty, "X115.Hairline");
        toolbar.BorderThickness = new Thickness(0, 0, 0, 1);

        // Columns: 0 titles, 1 tool buttons, 2 an empty star column taking the leftover width, 3
        // search, 4 window buttons. The star column pushes search and window buttons to the right
        // edge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto") };
        toolbar.Child = grid;

        // MaxWidth 260 together with CharacterEllipsis on both lines cuts long titles with an
        // ellipsis instead of widening the column.
        var titles = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 1,
            Margin = new Thickness(4, 0, 12, 0),
            MaxWidth = 260
        };
        Grid.SetColumn(titles, 0);
        var titleText = Named(names, new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold }, "TitleText");
        BindResource(titleText, TextBlock.ForegroundProperty, "X115.TextMain");
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        titles.Children.Add(titleText);
        var subtitleText = Named(names, new TextBlock { FontSize = 11 }, "SubtitleText");
        BindResource(subtitleText, TextBlock.ForegroundProperty, "X115.TextSub");
        subtitleText.TextTrimming = TextTrimming.CharacterEllipsis;
        titles.Children.Add(subtitleText);
        grid.Children.Add(titles);

        var tools = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(tools, 1);
        // Tool tips are passed as localization keys. Buttons created with visible false stay
        // hidden until shown elsewhere. Only the speak and bookmark icons receive names, so those
        // two icons can be swapped later.
        tools.Children.Add(CreateToolButton(names, "PrevChapterButton", "上一章", ClientIconAsset.ArrowLeft));
        tools.Children.Add(CreateToolButton(names, "NextChapterButton", "下一章", ClientIconAsset.ArrowRight));
        tools.Children.Add(CreateToolButton(names, "TocButton", "目录", ClientIconAsset.ListMode));
        tools.Children.Add(CreateToolButton(names, "BookmarkListButton", "书签", ClientIconAsset.BookmarkList, visible: false));
        tools.Children.Add(CreateToolButton(names, "HighlightListButton", "划线", ClientIconAsset.Underline, visible: false));
        tools.Children.Add(CreateToolButton(names, "NoteListButton", "记事", ClientIconAsset.Note, visible: false));
        tools.Children.Add(CreateToolButton(names, "SpeakButton", "朗读", ClientIconAsset.Loudspeaker, iconName: "SpeakIcon"));
        tools.Children.Add(CreateToolButton(names, "SettingsButton", "设置", ClientIconAsset.Setting));
        tools.Children.Add(CreateToolButton(names, "BookmarkButton", "书签", ClientIconAsset.BookmarkAdd, visible: false, iconName: "BookmarkIcon"));
        tools.Children.Add(CreateToolButton(names, "MoreButton", "更多", ClientIconAsset.More));
        grid.Children.Add(tools);

        // A fixed 200 by 30 box, so the search field does not grow with the window.
        var searchBorder = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Width = 200,
            Height = 30,
            Margin = new Thickness(8, 0, 8, 0)
        };
        Grid.SetColumn(searchBorder, 3);
        BindResource(searchBorder, Border.BackgroundProperty, "X115.SearchBg");
        searchBorder.CornerRadius = new CornerRadius(8);
        searchBorder.Padding = new Thickness(8, 0, 8, 0);

        var searchGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        searchBorder.Child = searchGrid;

        var searchIcon = new ClientIcon { Asset = ClientIconAsset.Search, Size = 13 };
        Grid.SetColumn(searchIcon, 0);
        BindResource(searchIcon, ClientIcon.ForegroundProperty, "X115.TextMuted");
        searchIcon.VerticalAlignment = VerticalAlignment.Center;
        searchIcon.Margin = new Thickness(0, 0, 6, 0);
        searchGrid.Children.Add(searchIcon);

        var searchBox = Named(names, new TextBox(), "ToolbarSearchBox");
        Grid.SetColumn(searchBox, 1);
        // The placeholder text goes through localization like the other visible strings.
        SetLocalized(searchBox, TextBox.PlaceholderTextProperty, "搜索书中内容");
        // The text box's own border and background are removed so only the surrounding rounded
        // searchBorder shows.
        searchBox.BorderThickness = new Thickness(0);
        searchBox.Background = Brushes.Transparent;
        searchBox.FontSize = 13;
        searchBox.Padding = new Thickness(0);
        BindResource(searchBox, TemplatedControl.ForegroundProperty, "X115.TextMain");
        searchBox.VerticalContentAlignment = VerticalAlignment.Center;
        searchGrid.Children.Add(searchBox);
        grid.Children.Add(searchBorder);

        // Empty named panel in the last column, reserved for window control buttons.
        var windowButtons = Named(names, new Panel(), "WindowButtonsHost");
        Grid.SetColumn(windowButtons, 4);
        windowButtons.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(windowButtons);

        return toolbar;
    }

    private static Button CreateToolButton(NameScope names, string name, string tip, ClientIconAsset asset,
        bool visible = true, string? iconName = null)
    {
        // Named registers the button, so the name passed in must not repeat any other name in the
        // scope.
        var button = Named(names, new Button(), name);
        button.Classes.Add("tool");
        SetLocalized(button, ToolTip.TipProperty, tip);
        if (!visible)
        {
            button.IsVisible = false;
        }

        var icon = new ClientIcon();
        // The icon is registered only when iconName is given; otherwise it stays unnamed and
        // cannot be found through the scope.
        if (iconName != null)
        {
            Named(names, icon, iconName);
        }
        icon.Asset = asset;
        icon.Size = 16;
        BindResource(icon, ClientIcon.ForegroundProperty, "X115.IconBtn");
        button.Content = icon;

        return button;
    }

    private static StackPanel CreateBottomArea(NameScope names)
    {
        // Stacked top to bottom: auto-turn host, speech host, info bar. Because the panel is
        // bottom-aligned, the hosts sit directly above the info bar. Each host keeps its 8-pixel
        // bottom margin even while it has no children.
        var bottom = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Spacing = 0 };
        bottom.Children.Add(Named(names, new Panel { Margin = new Thickness(0, 0, 0, 8) }, "AutoTurnBarHost"));
        bottom.Children.Add(Named(names, new Panel { Margin = new Thickness(0, 0, 0, 8) }, "SpeechBarHost"));

        var infoBar = Named(names, new Border(), "BottomInfoBar");
        var infoStack = new StackPanel { Spacing = 0 };
        infoBar.Child = infoStack;

        // Column 1 is a star gap, so page info sits at the left and the chapter and percent texts
        // sit together at the right.
        var infoGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            Margin = new Thickness(20, 4, 20, 4)
        };
        infoGrid.Children.Add(CreateInfoText(names, "PageInfoText", 0, new Thickness(0)));
        infoGrid.Children.Add(CreateInfoText(names, "ChapterRemainText", 2, new Thickness(0, 0, 8, 0)));
        infoGrid.Children.Add(CreateInfoText(names, "ProgressPercentText", 3, new Thickness(0)));
        infoStack.Children.Add(infoGrid);

        // The transparent background, unlike a null one, makes the whole 3-pixel strip
        // hit-testable, so it can react to the pointer between and over the rectangles.
        var progressBar = Named(names, new Panel
        {
            Height = 3,
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent
        }, "ProgressBar");

        // The track stretches across the full width and acts as the background of the bar.
        var track = new Rectangle();
        BindResource(track, Shape.FillProperty, "X115Eb.ProgressTrack");
        track.Height = 3;
        track.RadiusX = 1.5;
        track.RadiusY = 1.5;
        track.HorizontalAlignment = HorizontalAlignment.Stretch;
        progressBar.Children.Add(track);

        // The fill is left-aligned and starts at Width 0, so progress is shown by giving it a
        // width measured from the left edge over the track.
        var fill = Named(names, new Rectangle(), "ProgressFill");
        BindResource(fill, Shape.FillProperty, "X115.Brand");
        fill.Height = 3;
        fill.Width = 0;
        fill.RadiusX = 1.5;
        fill.RadiusY = 1.5;
        fill.HorizontalAlignment = HorizontalAlignment.Left;
        progressBar.Children.Add(fill);

        infoStack.Children.Add(progressBar);
        bottom.Children.Add(infoBar);
        return bottom;
    }

    private static TextBlock CreateInfoText(NameScope names, string name, int column, Thickness margin)
    {
        // Every info text shares the same font size, muted colour and vertical centring; only the
        // name, column and margin differ.
        var text = Named(names, new TextBlock { FontSize = 11, Margin = margin }, name);
        Grid.SetColumn(text, column);
        BindResource(text, TextBlock.ForegroundProperty, "X115.TextMuted");
        text.VerticalAlignment = VerticalAlignment.Center;
        return text;
    }

    private static Panel CreateLoadingOverlay(NameScope names)
    {
        // Hidden at start; its scrim background covers the layers beneath when it is shown.
        var overlay = Named(names, new Panel { IsVisible = false }, "LoadingOverlay");
        BindResource(overlay, Panel.BackgroundProperty, "X115Eb.LoadingScrim");

        var stack = new StackPanel
        {
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Named so the spinner can be reached through the scope while loading.
        stack.Children.Add(Named(names, new LoadingSpinner
        {
            Diameter = 32,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center
        }, "LoadingSpinnerControl"));

        var text = new TextBlock();
        // White foreground is fixed, not resource-bound, since it sits on the scrim.
        SetLocalized(text, TextBlock.TextProperty, "正在解析电子书…");
        text.Foreground = Brushes.White;
        text.FontSize = 14;
        text.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(text);

        overlay.Children.Add(stack);
        return overlay;
    }

    private static Border CreateToast(NameScope names)
    {
        // Hit testing is off so the toast never blocks clicks. It sits 18 pixels from the top,
        // inside the 52-pixel toolbar band, and draws over the toolbar because it is added later.
        var toast = Named(names, new Border
        {
            IsVisible = false,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 18, 0, 0),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(16, 10, 16, 10)
        }, "ToastBubble");
        BindResource(toast, Border.BackgroundProperty, "X115.Surface");
        // Offset 0,3 with a 10-pixel blur gives a soft shadow under the bubble.
        toast.BoxShadow = BoxShadows.Parse("0 3 10 0 #29000000");

        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The icon is named so its asset can be changed per message.
        stack.Children.Add(Named(names, new ClientIcon
        {
            Asset = ClientIconAsset.CheckCircle,
            Size = 13,
            VerticalAlignment = VerticalAlignment.Center
        }, "ToastIcon"));

        var text = Named(names, new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center }, "ToastText");
        BindResource(text, TextBlock.ForegroundProperty, "X115.TextMain");
        stack.Children.Add(text);

        toast.Child = stack;
        return toast;
    }

    private static Panel CreateErrorOverlay(NameScope names)
    {
        // No background is set, so only the centred stack hides what is beneath.
        var overlay = Named(names, new Panel { IsVisible = false }, "ErrorOverlay");

        var stack = new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(40),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 420
        };

        var icon = new ClientIcon { Asset = ClientIconAsset.StatusWarningLine, Size = 40 };
        BindResource(icon, ClientIcon.ForegroundProperty, "X115Eb.Warning");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(icon);

        var errorText = Named(names, new TextBlock(), "ErrorText");
        BindResource(errorText, TextBlock.ForegroundProperty, "X115.TextSub");
        errorText.FontSize = 14;
        // Wrapping with MaxWidth 420 keeps long error messages inside a readable column.
        errorText.TextWrapping = TextWrapping.Wrap;
        errorText.TextAlignment = TextAlignment.Center;
        errorText.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(errorText);

        var closeButton = Named(names, new Button(), "ErrorCloseButton");
        // The button caption is bound through localization via ContentProperty.
        SetLocalized(closeButton, ContentControl.ContentProperty, "关闭");
        closeButton.HorizontalAlignment = HorizontalAlignment.Center;
        closeButton.Padding = new Thickness(18, 6, 18, 6);
        stack.Children.Add(closeButton);

        overlay.Children.Add(stack);
        return overlay;
    }

    /// <summary>
    /// Sets the element's Name and registers it under that same name, then returns it so calls can
    /// wrap constructors inline. Avalonia's NameScope throws if the name is already registered or
    /// the scope is complete.
    /// </summary>
    private static T Named<T>(NameScope names, T element, string name) where T : StyledElement
    {
        element.Name = name;
        names.Register(name, element);
        return element;
    }

    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
    {
        // The observable looks the key up from the element's resource scope and pushes a new value
        // whenever the resources it can reach change. The binding can be made before the element
        // is in the tree and resolves once it is attached.
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension is asked for its value with a null service provider. A binding result is
        // bound so the value can update; any other result is stored once as a fixed value.
        object value = new TExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
