/*
 * Builds the video player's whole visual tree in code, with no markup file. InitializeComponent
 * opens one NameScope, adds the button styles, then calls the Create* helpers; each helper fills
 * the element fields it owns and returns a subtree that is stacked into RootPanel. Every element
 * that gets a name goes through Named into that single scope, and the scope is completed only at
 * the end. Most brushes are bound live to resource keys through WithResource, while Scrim reads
 * its colors once. All element fields stay null! until InitializeComponent has run, so no member
 * may touch them before it.
 */
using System.Collections.Concurrent;
using System.ComponentModel.Design;
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Skia;
using Avalonia.Styling;
using Avalonia.Threading;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Microsoft.Win32;
using SkiaSharp;

namespace Talrovik.Desktop.Features.Player;

public partial class VideoPlayerView : UserControl, IWindowChromeHost
{
    /// <summary>
    /// Markup extensions used outside XAML still need an IServiceProvider for ProvideValue; this
    /// empty container is shared by DynamicResource and SetLocalized and resolves no services.
    /// </summary>
    private static readonly IServiceProvider NoServices = new ServiceContainer();

    /// <summary>
    /// Each of these fields is assigned exactly once, inside InitializeComponent or one of the
    /// Create* helpers it calls; null! only silences nullable warnings until then.
    /// </summary>
    private Panel RootPanel = null!;
    private Panel VideoHost = null!;
    private Panel ExternalSubtitleHost = null!;
    private Image ExternalSubtitleImage = null!;
    private Panel SubtitleOverlayHost = null!;
    private Border MiniDragSurface = null!;
    private Panel CenterStatusHost = null!;
    private Panel TranscodeHost = null!;
    private Grid ControlsLayer = null!;
    private Panel TopBar = null!;
    private TextBlock TitleText = null!;
    private StackPanel TitlebarAccessoryRow = null!;
    private StackPanel TitlebarAccessory = null!;
    private Panel WindowButtonsHost = null!;
    private Border BottomBar = null!;
    private TextBlock CurrentTimeText = null!;
    private Panel ProgressBar = null!;
    private Rectangle ProgressTrack = null!;
    private Canvas CachedRangesLayer = null!;
    private Canvas ChapterTicks = null!;
    private Rectangle ProgressFill = null!;
    private Ellipse ProgressThumb = null!;
    private Panel SeekPreviewOverlay = null!;
    private Border SeekPreviewThumbHost = null!;
    private Image SeekPreviewImage = null!;
    private Border SeekPreviewInnerTime = null!;
    private TextBlock SeekPreviewInnerTimeText = null!;
    private Border SeekPreviewBubble = null!;
    private TextBlock SeekPreviewBubbleText = null!;
    private TextBlock DurationText = null!;
    private Grid PlaybackControls = null!;
    private StackPanel TransportControls = null!;
    private Button PrevButton = null!;
    private Button PlayPauseButton = null!;
    private ClientIcon PlayPauseIcon = null!;
    private Button NextButton = null!;
    private ClientIcon VolumeIcon = null!;
    private Panel VolumeBar = null!;
    private Rectangle VolumeFill = null!;
    private Ellipse VolumeThumb = null!;
    private StackPanel PlaybackOptions = null!;
    private Button ChapterButton = null!;
    private Button SubtitleButton = null!;
    private Button AudioButton = null!;
    private Button DefinitionButton = null!;
    private Border DefinitionBorder = null!;
    private TextBlock DefinitionText = null!;
    private Button RateButton = null!;
    private Button MiniPlayerButton = null!;
    private Button FullScreenButton = null!;
    private ClientIcon FullScreenIcon = null!;
    private Panel MiniControlsHost = null!;
    private Panel ThinBottomProgressHost = null!;
    private Canvas ThinCachedLayer = null!;
    private Rectangle ThinProgressFill = null!;
    private Panel ToastHost = null!;
    private Panel AutoNextHost = null!;
    private Panel DefinitionMenuHost = null!;
    private Panel DrawerHost = null!;
    private Panel ShortcutHelpHost = null!;
    private Panel PlayTipHost = null!;
    private Panel SheetHost = null!;
    private Panel SheetContentHost = null!;

    /// <summary>
    /// The order of steps matters here. Styles are added before any button exists. CreateTopBar and
    /// CreateBottomBar must run before ControlsLayer, because their results are its children.
    /// RootPanel's child order is its z-order: VideoHost is drawn at the bottom and SheetHost on
    /// top, with every later child covering the earlier ones. The tree sits in a Dark
    /// ThemeVariantScope, while the sheet content gets its own Light scope. The scope is attached
    /// and completed last, after every Named call has registered into it.
    /// </summary>
    private void InitializeComponent()
    {
        var names = new NameScope();
        Name = "Root";
        names.Register("Root", this);
        MinWidth = 500;
        MinHeight = 320;

        AddButtonStyles();

        VideoHost = WithResource(Named(names, "VideoHost", new Panel()), Panel.BackgroundProperty, "X115P.Black");

        ExternalSubtitleImage = Named(names, "ExternalSubtitleImage", new Image { Stretch = Stretch.Uniform });
        ExternalSubtitleHost = Named(names, "ExternalSubtitleHost", new Panel
        {
            IsHitTestVisible = false,
            Children = { ExternalSubtitleImage },
        });

        SubtitleOverlayHost = Named(names, "SubtitleOverlayHost", new Panel { IsHitTestVisible = false });
        MiniDragSurface = Named(names, "MiniDragSurface", new Border { Background = Brushes.Transparent, IsVisible = false });
        CenterStatusHost = Named(names, "CenterStatusHost", new Panel { IsHitTestVisible = false });
        TranscodeHost = Named(names, "TranscodeHost", new Panel { IsVisible = false });

        TopBar = CreateTopBar(names);
        BottomBar = CreateBottomBar(names);
        ControlsLayer = Named(names, "ControlsLayer", new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Children = { TopBar, BottomBar },
        });

        MiniControlsHost = Named(names, "MiniControlsHost", new Panel { IsVisible = false, IsHitTestVisible = false });
        ThinBottomProgressHost = CreateThinBottomProgress(names);
        ToastHost = Named(names, "ToastHost", new Panel { IsHitTestVisible = false });
        AutoNextHost = Named(names, "AutoNextHost", new Panel());
        DefinitionMenuHost = Named(names, "DefinitionMenuHost", new Panel { IsVisible = false });
        DrawerHost = Named(names, "DrawerHost", new Panel { IsVisible = false });
        ShortcutHelpHost = Named(names, "ShortcutHelpHost", new Panel { IsVisible = false });
        PlayTipHost = Named(names, "PlayTipHost", new Panel { IsVisible = false });

        SheetContentHost = Named(names, "SheetContentHost", new Panel());
        SheetHost = Named(names, "SheetHost", new Panel
        {
            IsVisible = false,
            Children =
            {
                new ThemeVariantScope { RequestedThemeVariant = ThemeVariant.Light, Child = SheetContentHost },
            },
        });

        RootPanel = WithResource(Named(names, "RootPanel", new Panel
        {
            Children =
            {
                VideoHost,
                ExternalSubtitleHost,
                SubtitleOverlayHost,
                MiniDragSurface,
                CenterStatusHost,
                TranscodeHost,
                ControlsLayer,
                MiniControlsHost,
                ThinBottomProgressHost,
                ToastHost,
                AutoNextHost,
                DefinitionMenuHost,
                DrawerHost,
                ShortcutHelpHost,
                PlayTipHost,
                SheetHost,
            },
        }), Panel.BackgroundProperty, "X115P.Black");

        Content = new ThemeVariantScope { RequestedThemeVariant = ThemeVariant.Dark, Child = RootPanel };

        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// Defines two button classes: "ctl" for icon buttons sized by their own Width/Height, and
    /// "text" for label buttons with a minimum size. Both classes strip background, border and
    /// padding and turn off Focusable.
    /// </summary>
    private void AddButtonStyles()
    {
        // One Cursor instance is shared by the setters of both classes.
        var hand = new Cursor(StandardCursorType.Hand);

        // Zero padding and zero minimums mean a "ctl" button's size comes only from its explicit
        // Width/Height or its content, as in the 30×30 and 36×36 transport buttons.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ctl"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(InputElement.FocusableProperty, false),
                new Setter(InputElement.CursorProperty, hand),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // The theme paints the hover background on the template's ContentPresenter rather than on
        // the Button. Clearing Button.Background alone would leave a hover box, so this selector
        // reaches into the template.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ctl").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) },
        });
        // On hover, the foreground of any ClientIcon inside a "ctl" button is set to the
        // X115P.White resource. It goes through DynamicResource, so the setter follows resource
        // changes.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ctl").Class(":pointerover").Descendant().OfType<ClientIcon>())
        {
            Setters = { new Setter(ClientIcon.ForegroundProperty, DynamicResource("X115P.White")) },
        });
        // Disabled "ctl" buttons are faded to 0.353 opacity rather than restyled.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ctl").Class(":disabled"))
        {
            Setters = { new Setter(Visual.OpacityProperty, 0.353) },
        });
        // "text" buttons keep a 40×28 minimum so short labels still give a usable click area.
        // RateButton raises the width to 44 with a local value, which takes precedence over this
        // setter.
        Styles.Add(new Style(x => x.OfType<Button>().Class("text"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinWidthProperty, 40d),
                new Setter(Layoutable.MinHeightProperty, 28d),
                new Setter(InputElement.FocusableProperty, false),
                new Setter(InputElement.CursorProperty, hand),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.ForegroundProperty, DynamicResource("X115P.White85")),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium),
            },
        });
        // Same hover-background suppression as for "ctl", applied to the "text" class.
        Styles.Add(new Style(x => x.OfType<Button>().Class("text").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent) },
        });
    }

    /// <summary>
    /// Builds the grid row 0 bar. A scrim sits behind a 28-high two-column grid that holds the
    /// title and the right-hand accessory row.
    /// </summary>
    private Panel CreateTopBar(INameScope names)
    {
        // The title spans both columns and is centered. Its fixed side margins of 210 and 348 keep
        // it clear of the right-hand row, and longer text is trimmed with an ellipsis. It is not
        // hit-testable, so clicks on it reach the bar beneath.
        TitleText = WithResource(Named(names, "TitleText", new TextBlock
        {
            [Grid.ColumnSpanProperty] = 2,
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
            Margin = new Thickness(210, 0, 348, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }), TextBlock.ForegroundProperty, "X115P.White");

        // Starts empty. Its right margin of SeekPreviewGap separates it from the window buttons.
        TitlebarAccessory = Named(names, "TitlebarAccessory", new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, SeekPreviewGap, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Created empty here.
        WindowButtonsHost = Named(names, "WindowButtonsHost", new Panel { VerticalAlignment = VerticalAlignment.Center });
        // Placed in the Auto column, so it takes only the width its children need, and the star
        // column gives the rest to the title.
        TitlebarAccessoryRow = Named(names, "TitlebarAccessoryRow", new StackPanel
        {
            [Grid.ColumnProperty] = 1,
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { TitlebarAccessory, WindowButtonsHost },
        });

        // The Transparent background makes the whole bar area hit-testable; a null background
        // would let pointer events through the empty parts.
        return Named(names, "TopBar", new Panel
        {
            [Grid.RowProperty] = 0,
            Background = Brushes.Transparent,
            Children =
            {
                new Border
                {
                    // The scrim is decorative and not hit-testable. Its gradient runs from
                    // ScrimBlack70 at the top to clear at the bottom.
                    IsHitTestVisible = false,
                    Background = Scrim("X115P.ScrimBlack70Color", "X115P.ScrimClearColor"),
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(SeekPreviewBubbleHeight, 6, SeekPreviewBubbleHeight, 26),
                    Height = 28,
                    Children = { TitleText, TitlebarAccessoryRow },
                },
            },
        });
    }

    /// <summary>
    /// Builds the grid row 2 bar. A StackPanel holds the time/progress/duration row above
    /// PlaybackControls, with a scrim behind that is the reverse of the top bar's.
    /// </summary>
    private Border CreateBottomBar(INameScope names)
    {
        // Right-aligned monospace text with a MinWidth of 52 keeps the progress bar's left edge
        // fixed as the digits change.
        CurrentTimeText = WithResource(Named(names, "CurrentTimeText", new TextBlock
        {
            [Grid.ColumnProperty] = 0,
            Text = "00:00",
            MinWidth = 52,
            HorizontalAlignment = HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right,
            FontSize = SeekPreviewGap,
            FontFamily = new FontFamily("monospace"),
            Margin = new Thickness(0, 0, SeekPreviewGap, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }), TextBlock.ForegroundProperty, "X115P.White");

        // The progress bar must exist before the grid below lists it as a child.
        ProgressBar = CreateProgressBar(names);

        // Mirrors CurrentTimeText on the left side of its column, with the dimmer X115P.White80
        // brush.
        DurationText = WithResource(Named(names, "DurationText", new TextBlock
        {
            [Grid.ColumnProperty] = 2,
            Text = "00:00",
            MinWidth = 52,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextAlignment = TextAlignment.Left,
            FontSize = SeekPreviewGap,
            FontFamily = new FontFamily("monospace"),
            Margin = new Thickness(SeekPreviewGap, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }), TextBlock.ForegroundProperty, "X115P.White80");

        // TransportControls places itself in column 0 of PlaybackControls.
        TransportControls = CreateTransportControls(names);
        // PlaybackOptions places itself in column 2, leaving the star column between them empty.
        PlaybackOptions = CreatePlaybackOptions(names);
        // Two rows are defined, but neither child sets a row, so both sit in row 0.
        PlaybackControls = Named(names, "PlaybackControls", new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { TransportControls, PlaybackOptions },
        });

        // The scrim goes from clear at the top to ScrimBlack70 at the bottom, darkest behind the
        // controls.
        return Named(names, "BottomBar", new Border
        {
            [Grid.RowProperty] = 2,
            Padding = new Thickness(SeekPreviewBubbleHeight, 32, SeekPreviewBubbleHeight, 16),
            Background = Scrim("X115P.ScrimClearColor", "X115P.ScrimBlack70Color"),
            Child = new StackPanel
            {
                Spacing = SeekPreviewBubbleGap,
                Children =
                {
                    new Grid
                    {
                        // Auto,*,Auto gives the progress bar all the width left over between the
                        // two time labels.
                        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { CurrentTimeText, ProgressBar, DurationText },
                    },
                    PlaybackControls,
                },
            },
        });
    }

    /// <summary>
    /// Stacks the progress bar's layers in z-order: track, cached ranges, chapter ticks, fill,
    /// thumb, and finally the seek preview.
    /// </summary>
    private Panel CreateProgressBar(INameScope names)
    {
        // The 4-high track stretches across the full bar width and is centered inside the 16-high
        // panel.
        ProgressTrack = WithResource(Named(names, "ProgressTrack", new Rectangle
        {
            Height = 4,
            RadiusX = 2,
            RadiusY = 2,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        }), Shape.FillProperty, "X115P.White25");

        // Both canvases are not hit-testable, so pointer input lands on the ProgressBar panel
        // itself.
        CachedRangesLayer = Named(names, "CachedRangesLayer", new Canvas { IsHitTestVisible = false });
        ChapterTicks = Named(names, "ChapterTicks", new Canvas { IsHitTestVisible = false });

        // Starts at Width 0 and is left-aligned, so it grows from the left edge as its Width is
        // set.
        ProgressFill = WithResource(Named(names, "ProgressFill", new Rectangle
        {
            Height = 4,
            RadiusX = 2,
            RadiusY = 2,
            Width = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        }), Shape.FillProperty, "DORVIDOR.Brand");

        // Left-aligned like the fill, so it is positioned from the left edge.
        ProgressThumb = WithResource(Named(names, "ProgressThumb", new Ellipse
        {
            Width = SeekPreviewGap,
            Height = SeekPreviewGap,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        }), Shape.FillProperty, "X115P.White");

        // Added last, so it draws above the thumb.
        SeekPreviewOverlay = CreateSeekPreviewOverlay(names);

        // A height of 16 around a 4-high track, plus the Transparent background, makes a taller
        // strip that is easier to hit.
        return Named(names, "ProgressBar", new Panel
        {
            [Grid.ColumnProperty] = 1,
            Height = 16,
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            Children = { ProgressTrack, CachedRangesLayer, ChapterTicks, ProgressFill, ProgressThumb, SeekPreviewOverlay },
        });
    }

    /// <summary>
    /// Builds the hover preview. A bordered thumbnail with a time label sits beside a separate
    /// text-only bubble that starts hidden. The whole overlay starts hidden and never takes input.
    /// </summary>
    private Panel CreateSeekPreviewOverlay(INameScope names)
    {
        // UniformToFill may overflow the host. The host's ClipToBounds crops the overflow to its
        // rounded bounds.
        SeekPreviewImage = Named(names, "SeekPreviewImage", new Image { Stretch = Stretch.UniformToFill });

        // Time label drawn over the thumbnail image.
        SeekPreviewInnerTimeText = WithResource(Named(names, "SeekPreviewInnerTimeText", new TextBlock
        {
            FontSize = SeekPreviewGap,
            FontFamily = new FontFamily("monospace"),
        }), TextBlock.ForegroundProperty, "X115P.White");

        // Sits 6 above the thumbnail's bottom edge, on a translucent X115P.Black60 pill.
        SeekPreviewInnerTime = WithResource(Named(names, "SeekPreviewInnerTime", new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 6),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(6, 2, 6, 2),
            Child = SeekPreviewInnerTimeText,
        }), Border.BackgroundProperty, "X115P.Black60");

        // Fixed to SeekPreviewThumbWidth by SeekPreviewThumbHeight. The panel child layers the
        // time label over the image.
        SeekPreviewThumbHost = Named(names, "SeekPreviewThumbHost", new Border
        {
            Width = SeekPreviewThumbWidth,
            Height = SeekPreviewThumbHeight,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            BorderThickness = new Thickness(1),
            Child = new Panel { Children = { SeekPreviewImage, SeekPreviewInnerTime } },
        });
        // WithResource binds one property per call, so background and border brush need two calls.
        WithResource(SeekPreviewThumbHost, Border.BackgroundProperty, "X115P.Black");
        // Border brush for the 1-wide outline.
        WithResource(SeekPreviewThumbHost, Border.BorderBrushProperty, "X115P.White35");

        // Text inside the bubble.
        SeekPreviewBubbleText = WithResource(Named(names, "SeekPreviewBubbleText", new TextBlock
        {
            FontSize = SeekPreviewGap,
            FontFamily = new FontFamily("monospace"),
        }), TextBlock.ForegroundProperty, "X115P.White");

        // Starts hidden, unlike the thumbnail host, so only the thumbnail shows by default.
        SeekPreviewBubble = WithResource(Named(names, "SeekPreviewBubble", new Border
        {
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(6, 2, 6, 2),
            Child = SeekPreviewBubbleText,
        }), Border.BackgroundProperty, "X115P.Black60");

        // Not hit-testable, so it never steals pointer input from the progress bar underneath.
        return Named(names, "SeekPreviewOverlay", new Panel
        {
            IsVisible = false,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Children = { SeekPreviewThumbHost, SeekPreviewBubble },
        });
    }

    /// <summary>
    /// Lays out previous, play/pause and next buttons, then a volume icon and slider, in column 0.
    /// </summary>
    private StackPanel CreateTransportControls(INameScope names)
    {
        // The previous button's icon is not kept in a field; it is reachable only through the
        // button.
        PrevButton = Named(names, "PrevButton", new Button
        {
            Classes = { "ctl" },
            Width = 30,
            Height = 30,
            Content = Icon("Client/players/video_player/video_previous", 16, "X115P.White85"),
        });

        // Kept in a field, unlike the previous and next icons.
        PlayPauseIcon = Named(names, "PlayPauseIcon", Icon("Client/players/video_player/video_play", 22, "X115P.White85"));
        PlayPauseButton = Named(names, "PlayPauseButton", new Button
        {
            Classes = { "ctl" },
            Width = 36,
            Height = 36,
            Content = PlayPauseIcon,
        });

        NextButton = Named(names, "NextButton", new Button
        {
            Classes = { "ctl" },
            Width = 30,
            Height = 30,
            Content = Icon("Client/players/video_player/video_next", 16, "X115P.White85"),
        });

        // The icon is drawn at size 13 but given a fixed width of 18, which reserves the same
        // horizontal space whatever it holds.
        VolumeIcon = Named(names, "VolumeIcon", Icon("Client/players/video_player/volume", 13, "X115P.White"));
        VolumeIcon.Width = 18;

        // Like ProgressFill, it starts at Width 0 and left-aligned, growing from the left edge.
        VolumeFill = WithResource(Named(names, "VolumeFill", new Rectangle
        {
            Height = 4,
            RadiusX = 2,
            RadiusY = 2,
            Width = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        }), Shape.FillProperty, "DORVIDOR.Brand");

        // Left-aligned like the fill, so it is positioned from the left edge.
        VolumeThumb = WithResource(Named(names, "VolumeThumb", new Ellipse
        {
            Width = SeekPreviewGap,
            Height = SeekPreviewGap,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        }), Shape.FillProperty, "X115P.White");

        // The track is neither named nor stored in a field.
        var volumeTrack = WithResource(new Rectangle
        {
            Height = 4,
            RadiusX = 2,
            RadiusY = 2,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
        }, Shape.FillProperty, "X115P.White25");

        // A fixed 80-wide slider. The 16-high Transparent panel around the 4-high track widens its
        // hit area.
        VolumeBar = Named(names, "VolumeBar", new Panel
        {
            Width = 80,
            Height = 16,
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            Children = { volumeTrack, VolumeFill, VolumeThumb },
        });

        // Placed in column 0 of PlaybackControls.
        return Named(names, "TransportControls", new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                PrevButton,
                PlayPauseButton,
                NextButton,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { VolumeIcon, VolumeBar },
                },
            },
        });
    }

    /// <summary>
    /// Lays out the right-hand buttons in column 2. Chapter, subtitle and audio buttons start
    /// hidden. The definition button wraps bordered text, and the rate button starts with no
    /// content.
    /// </summary>
    private StackPanel CreatePlaybackOptions(INameScope names)
    {
        ChapterButton = Named(names, "ChapterButton", new Button { Classes = { "text" }, IsVisible = false });
        // SetLocalized turns the literal into a localized value or binding for Content.
        SetLocalized(ChapterButton, ContentControl.ContentProperty, "章节");

        SubtitleButton = Named(names, "SubtitleButton", new Button { Classes = { "text" }, IsVisible = false });
        SetLocalized(SubtitleButton, ContentControl.ContentProperty, "字幕");

        AudioButton = Named(names, "AudioButton", new Button { Classes = { "text" }, IsVisible = false });
        SetLocalized(AudioButton, ContentControl.ContentProperty, "音轨");

        // No foreground binding is set here, so the text inherits its foreground.
        DefinitionText = Named(names, "DefinitionText", new TextBlock
        {
            FontSize = SeekPreviewGap,
            FontWeight = FontWeight.SemiBold,
        });
        // Has a 1-wide border thickness but no border brush set here.
        DefinitionBorder = Named(names, "DefinitionBorder", new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4),
            Child = DefinitionText,
        });
        // Uses the "ctl" class, so its size comes from the bordered text, not from the 40×28 text
        // minimum.
        DefinitionButton = Named(names, "DefinitionButton", new Button
        {
            Classes = { "ctl" },
            Content = DefinitionBorder,
        });

        // The local MinWidth of 44 overrides the 40 from the "text" style.
        RateButton = Named(names, "RateButton", new Button { Classes = { "text" }, MinWidth = 44 });

        MiniPlayerButton = Named(names, "MiniPlayerButton", new Button
        {
            Classes = { "ctl" },
            Width = 30,
            Height = 30,
            Content = Icon("Client/public/small_window", 16, "X115P.White85"),
        });
        // Localizes the tooltip rather than the content.
        SetLocalized(MiniPlayerButton, ToolTip.TipProperty, "小窗播放");

        FullScreenIcon = Named(names, "FullScreenIcon", Icon("Client/players/video_player/video_full_screen", 16, "X115P.White85"));
        FullScreenButton = Named(names, "FullScreenButton", new Button
        {
            Classes = { "ctl" },
            Width = 30,
            Height = 30,
            Content = FullScreenIcon,
        });

        // Child order is the left-to-right display order.
        return Named(names, "PlaybackOptions", new StackPanel
        {
            [Grid.ColumnProperty] = 2,
            Orientation = Orientation.Horizontal,
            Spacing = SeekPreviewBubbleGap,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                ChapterButton,
                SubtitleButton,
                AudioButton,
                DefinitionButton,
                RateButton,
                MiniPlayerButton,
                FullScreenButton,
            },
        });
    }

    /// <summary>
    /// Builds a hidden, 3-high strip pinned to the bottom edge, with a track, a cached-ranges
    /// canvas and a fill. It takes no input.
    /// </summary>
    private Panel CreateThinBottomProgress(INameScope names)
    {
        // No Height is set, so the track stretches to the full 3 of its panel.
        var track = WithResource(new Rectangle { HorizontalAlignment = HorizontalAlignment.Stretch }, Shape.FillProperty, "X115P.White18");

        ThinCachedLayer = Named(names, "ThinCachedLayer", new Canvas { IsHitTestVisible = false });

        // Starts at Width 0 and is left-aligned, like the main fill.
        ThinProgressFill = WithResource(Named(names, "ThinProgressFill", new Rectangle
        {
            Width = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
        }), Shape.FillProperty, "DORVIDOR.Brand");

        return Named(names, "ThinBottomProgressHost", new Panel
        {
            IsVisible = false,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 3,
            Children = { track, ThinCachedLayer, ThinProgressFill },
        });
    }

    /// <summary>
    /// Builds an icon whose foreground is bound live to brushKey.
    /// </summary>
    private static ClientIcon Icon(string assetPath, double size, string brushKey)
        => WithResource(new ClientIcon { AssetPath = assetPath, Size = size }, ClientIcon.ForegroundProperty, brushKey);

    /// <summary>
    /// A vertical gradient from the top (0,0) to the bottom (0,1), relative to the element's own
    /// bounds.
    /// </summary>
    private static LinearGradientBrush Scrim(string startKey, string endKey) => new()
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(ResourceColor(startKey), 0),
            new GradientStop(ResourceColor(endKey), 1),
        },
    };

    /// <summary>
    /// Reads the color once. If there is no Application, or the key is not a Color, the result is
    /// default(Color), which is fully transparent. The color does not follow later resource
    /// changes.
    /// </summary>
    private static Color ResourceColor(string key)
        => Application.Current?.FindResource(key) is Color color ? color : default;

    /// <summary>
    /// Returns the extension's result as a value usable in a style setter, resolved against the
    /// empty NoServices provider.
    /// </summary>
    private static object DynamicResource(string key)
        => new DynamicResourceExtension(key).ProvideValue(NoServices);

    /// <summary>
    /// Sets Name and registers the element in the given scope. Registering the same name again for
    /// a different element makes NameScope.Register throw.
    /// </summary>
    private static T Named<T>(INameScope names, string name, T element) where T : StyledElement
    {
        element.Name = name;
        names.Register(name, element);
        return element;
    }

    /// <summary>
    /// Binds the property to the resource observable, so the value updates when the resource or the
    /// control's lookup context changes, for example once it is attached under a ThemeVariantScope.
    /// </summary>
    private static T WithResource<T>(T control, AvaloniaProperty property, string key) where T : Control
    {
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }

    /// <summary>
    /// TExtension may return a binding or a plain value. A binding is attached with Bind so it
    /// keeps updating; anything else is set once with SetValue.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string text)
    {
        var value = new TExtension(text).ProvideValue(NoServices);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
