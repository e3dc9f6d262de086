/*
 * Builds the Watch feature's controls in code: themed text, icon and chip buttons, cover
 * thumbnails, check marks, chevrons, loading and empty-state blocks, scroll containers and two
 * modal dialogs. Almost every factory gets its colours through Brush, which looks up a resource
 * key from the host control under the host's normalised theme variant. Keys that cannot be found
 * while the host is in the visual tree are collected in a shared set, and gray is drawn instead.
 * UseWatchColors merges the global and local colour dictionaries into a control so those lookups
 * can succeed, and it is meant to run before the factories are used on that control. Labels and
 * tooltips go through delegate-based Loc helpers, and the string overloads only wrap a constant in
 * a lambda.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Watch;

internal static class WatchViewKit
{
    /// <summary>
    /// Keys that Brush failed to resolve on an attached host. The set is shared by every caller and
    /// is locked on itself while a key is added. Ordinal comparison treats keys that differ only in
    /// case as distinct, and a key that is already present is not added again.
    /// </summary>
    public static readonly HashSet<string> MissingBrushKeys = new(StringComparer.Ordinal);

    private static readonly Uri LocalColorsUri = new("avares://Talrovik/Features/Watch/WatchLocalColors.axaml");
    private static readonly Uri GlobalThemeUri = new("avares://Talrovik/UI/X115Theme.axaml");
    private static readonly Uri ThemeBaseUri = new("avares://Talrovik/");

    public static void UseWatchColors(this Control control)
    {
        ArgumentNullException.ThrowIfNull(control);

        // The global theme is merged first and the Watch colours second, both resolved against the
        // assembly base URI. Each call adds two more includes, so calling it twice on one control
        // merges the same dictionaries twice.
        control.Resources.MergedDictionaries.Add(new ResourceInclude(ThemeBaseUri) { Source = GlobalThemeUri });
        control.Resources.MergedDictionaries.Add(new ResourceInclude(ThemeBaseUri) { Source = LocalColorsUri });
    }

    public static IBrush Brush(Control host, string key)
    {
        ArgumentNullException.ThrowIfNull(host);

        // Lookups use the normalised variant rather than the raw ActualThemeVariant, so keys are
        // resolved against the variant returned by ThemeBrush.Normalize.
        var theme = ThemeBrush.Normalize(host.ActualThemeVariant);
        // A key that exists but holds something other than an IBrush is handled like a missing
        // key.
        if (host.TryFindResource(key, theme, out var resource)
            && resource is IBrush brush)
            return brush;

        // Only misses on attached hosts are recorded, so a lookup from a control built before it
        // joins the tree does not add its key to the set. In both cases the call still returns
        // gray.
        if (host.IsAttachedToVisualTree())
            lock (MissingBrushKeys)
                MissingBrushKeys.Add(key);
        // A visible fallback so a missing key shows up as gray instead of leaving the element
        // unpainted.
        return Brushes.Gray;
    }

    /// <summary>
    /// Returns a new solid brush with the same colour and the given opacity, for example opacity
    /// 0.5 on a solid red brush gives red at half opacity. Gradient or any other non-solid source
    /// becomes gray at that opacity.
    /// </summary>
    public static IBrush Fade(IBrush source, double opacity)
    {
        return source is ISolidColorBrush solid
            ? new SolidColorBrush(solid.Color, opacity)
            : new SolidColorBrush(Colors.Gray, opacity);
    }

    public static TextBlock Text(Control host, string text, double size, string colorKey,
        FontWeight weight = FontWeight.Normal)
    {
        // The foreground is resolved once when the block is built, so a theme change afterwards
        // does not repaint it.
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = Brush(host, colorKey),
            FontWeight = weight,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    public static Button PlainButton(Control content, string? tooltip = null)
    {
        // Padding, border and minimum sizes are set to zero so the button takes the size of its
        // content, with a transparent background and a hand cursor.
        var button = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // A null tooltip leaves the button without one.
        if (tooltip is not null)
            ToolTip.SetTip(button, tooltip);
        return button;
    }

    public static Button PlainButton(Control content, Func<string> tooltip)
    {
        ArgumentNullException.ThrowIfNull(tooltip);
        // The tooltip delegate is passed to LocTip and not turned into a string here.
        return PlainButton(content).LocTip(tooltip);
    }

    public static Button IconButton(Control host, ClientIconAsset asset, Func<string> tooltip,
        Action? action, string colorKey, double size = 16)
    {
        // A 30x30 button around an icon that defaults to 16, so the clickable area is larger than
        // the icon.
        var button = PlainButton(Icon(host, asset, size, colorKey), tooltip);
        button.Width = 30;
        button.Height = 30;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        button.VerticalAlignment = VerticalAlignment.Center;
        // A null action gives a button with no click handler.
        if (action is not null)
            button.Click += (_, _) => action();
        return button;
    }

    public static ClientIcon Icon(Control host, ClientIconAsset asset, double size, string? colorKey = null)
    {
        var icon = new ClientIcon { Asset = asset, Size = size, VerticalAlignment = VerticalAlignment.Center };
        if (colorKey is not null)
            icon.Foreground = Brush(host, colorKey);
        return icon;
    }

    public static Border Divider(Control host, string colorKey)
    {
        return new Border
        {
            Height = 1,
            Background = Brush(host, colorKey),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    public static Button Chip(Control host, string text, bool on, Action action, string brandKey,
        string searchBgKey, string textMainKey)
    {
        // Wraps the fixed text in a lambda so both overloads share the same code path.
        return Chip(host, () => text, on, action, brandKey, searchBgKey, textMainKey);
    }

    public static Button Chip(Control host, Func<string> text, bool on, Action action, string brandKey,
        string searchBgKey, string textMainKey)
    {
        ArgumentNullException.ThrowIfNull(text);

        // When on, the label is white and medium weight on the brand colour. When off, it uses the
        // main text colour on the search background. Text is cut to one line with an ellipsis.
        var label = new TextBlock
        {
            FontSize = 13,
            FontWeight = on ? FontWeight.Medium : FontWeight.Normal,
            Foreground = on ? Brushes.White : Brush(host, textMainKey),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        var localizedLabel = label.LocText(text);

        var border = new Border
        {
            Padding = new Thickness(14, 7),
            CornerRadius = new CornerRadius(8),
            Background = on ? Brush(host, brandKey) : Brush(host, searchBgKey),
            Child = localizedLabel
        };

        var button = PlainButton(border);
        // The action is called on every click. The on state is fixed when the chip is built, so a
        // caller that wants the chip to change its look must build a new one.
        button.Click += (_, _) => action();
        return button;
    }

    public static Button ModalButton(Control host, string title, bool primary, Action action,
        string brandKey, string textMainKey, string inputBorderKey)
    {
        // Same lambda wrapping as the string overload of Chip.
        return ModalButton(host, () => title, primary, action, brandKey, textMainKey, inputBorderKey);
    }

    public static Button ModalButton(Control host, Func<string> title, bool primary, Action action, string brandKey,
        string textMainKey, string inputBorderKey)
    {
        ArgumentNullException.ThrowIfNull(title);

        var label = new TextBlock
        {
            FontSize = 13,
            FontWeight = primary ? FontWeight.Medium : FontWeight.Normal,
            Foreground = primary ? Brushes.White : Brush(host, textMainKey),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var localizedLabel = label.LocText(title);

        // A primary button is filled with the brand colour and has no border. A secondary one is
        // transparent with a 1px border in the input border colour. Both are 32 high and at least
        // 76 wide.
        var button = new Button
        {
            Content = localizedLabel,
            Background = primary ? Brush(host, brandKey) : Brushes.Transparent,
            BorderBrush = primary ? Brushes.Transparent : Brush(host, inputBorderKey),
            BorderThickness = new Thickness(primary ? 0 : 1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(18, 0),
            Height = 32,
            MinWidth = 76,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        button.Click += (_, _) => action();
        return button;
    }

    public static Grid CardCover(Control host, Uri? coverUrl, bool isCollection, double width, string? durationText,
        string coverBgKey, string metaKey)
    {
        // Height follows a 3:4 portrait ratio, for example width 150 gives height 200. The
        // placeholder thumbnail is created at the same size.
        var grid = new Grid { Width = width, Height = width * 4.0 / 3.0 };
        // The cover is added first, so the badges added after it are drawn above it in the same
        // grid cell. ClipToBounds keeps the image inside the rounded corners.
        grid.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = Brush(host, coverBgKey),
            ClipToBounds = true,
            Child = new CachedThumbImage
            {
                Source = coverUrl,
                Placeholder = MediaDefaultThumbnail.Create(
                    MediaDefaultThumbnailKind.Watch, MediaDefaultThumbnailAspect.Vertical3By4,
                    width, width * 4.0 / 3.0)
            }
        });

        // The collection badge sits in the top-right corner, and its text goes through Loc.
        if (isCollection)
        {
            grid.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 8, 8, 0),
                CornerRadius = new CornerRadius(4),
                Background = Brush(host, "X115W.CollectionBadge"),
                Padding = new Thickness(6, 2),
                Child = new TextBlock
                {
                    Text = "合集",
                    FontSize = 10,
                    FontWeight = FontWeight.Medium,
                    Foreground = Brushes.White
                }.Loc()
            });
        }

        // The duration badge is added only for non-null, non-empty text, in the bottom-right
        // corner. Its text is shown as given.
        if (!string.IsNullOrEmpty(durationText))
        {
            grid.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 6, 6),
                CornerRadius = new CornerRadius(4),
                Background = Brush(host, "X115W.DurationBadge"),
                Padding = new Thickness(5, 2),
                Child = new TextBlock
                {
                    Text = durationText,
                    FontSize = 10,
                    FontWeight = FontWeight.Medium,
                    Foreground = Brushes.White
                }
            });
        }

        return grid;
    }

    public static Border SquareCover(Control host, Uri? coverUrl, double size, string coverBgKey, string metaKey)
    {
        // A square cover with 6-unit corners and the small-square placeholder at the same size.
        return new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(6),
            Background = Brush(host, coverBgKey),
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true,
            Child = new CachedThumbImage
            {
                Source = coverUrl,
                Placeholder = MediaDefaultThumbnail.Create(
                    MediaDefaultThumbnailKind.Watch, MediaDefaultThumbnailAspect.SmallSquare1By1, size, size)
            }
        };
    }

    public static Control CheckCircle(Control host, bool selected, double size, string brandKey,
        string borderKey)
    {
        var panel = new Panel { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        // Selected draws a filled brand-colour circle with a white tick. Unselected draws only a
        // 1.4-thick ring in the border colour.
        if (selected)
        {
            panel.Children.Add(new Ellipse { Width = size, Height = size, Fill = Brush(host, brandKey) });
            // The tick path is stretched uniformly into the circle minus a margin of 0.24 × size
            // on each side. For size 20 the margin is 4.8, which leaves a 10.4-unit box for the
            // tick.
            panel.Children.Add(new Path
            {
                Data = Geometry.Parse("M 3 8 L 6.5 11.5 L 13 4.5"),
                Stroke = Brushes.White,
                StrokeThickness = 1.8,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(size * 0.24)
            });
        }
        else
        {
            panel.Children.Add(new Ellipse
            {
                Width = size,
                Height = size,
                Stroke = Brush(host, borderKey),
                StrokeThickness = 1.4
            });
        }

        return panel;
    }

    public static Path Chevron(IBrush stroke, double size, double rotationDegrees)
    {
        // The path is a V shape stretched uniformly into a box as tall as 0.6 × size, for example
        // size 10 gives 10x6.
        var path = new Path
        {
            Data = Geometry.Parse("M 1 1 L 6 6 L 11 1"),
            Stroke = stroke,
            StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = size,
            Height = size * 0.6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A rotation transform is attached only when the angle is non-zero, so callers can use
        // other angles to turn the chevron.
        if (rotationDegrees != 0)
            path.RenderTransform = new RotateTransform(rotationDegrees);

        return path;
    }

    public static Control InputDialog(Control host, Func<string> title, string placeholder,
        Func<string> confirmTitle, string initialText, Action<string> onConfirm, Action onClose,
        WatchDialogPalette palette)
    {
        ArgumentNullException.ThrowIfNull(palette);
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(confirmTitle);

        var box = new TextBox
        {
            Text = initialText,
            FontSize = 14,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        box.LocWatermark(placeholder);
        // The confirm button is declared null up front because updateConfirmState refers to it
        // before it is built. That function is only called after confirm is assigned, which is why
        // the null-forgiving access is sound.
        Button? confirm = null;

        var clear = PlainButton(Icon(host, ClientIconAsset.Close, 14, palette.TextMutedKey),
            () => L.T("清空"));
        // Clearing empties the box and refreshes the confirm button at once, so it cannot stay
        // enabled for empty text.
        clear.Click += (_, _) =>
        {
            box.Text = string.Empty;
            updateConfirmState();
        };

        var inputRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        Grid.SetColumn(box, 0);
        inputRow.Children.Add(box);
        Grid.SetColumn(clear, 1);
        inputRow.Children.Add(clear);

        var inputBox = new Border
        {
            Height = 40,
            Padding = new Thickness(12, 0),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush(host, palette.InputBorderKey),
            Child = inputRow
        };

        // Cancel calls onClose directly without onConfirm.
        var cancel = ModalButton(host, () => L.T("取消"), false, onClose,
            palette.BrandKey, palette.TextMainKey, palette.InputBorderKey);
        // confirmValue is a local function, so it can be passed here even though it is declared
        // further down.
        confirm = ModalButton(host, confirmTitle, true, confirmValue, palette.BrandKey, palette.TextMainKey,
            palette.InputBorderKey);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { cancel, confirm }
        };

        var stack = new StackPanel
        {
            Width = 340,
            Margin = new Thickness(18),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    FontSize = 15,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brush(host, palette.TextMainKey)
                }.LocText(title),
                inputBox,
                buttons
            }
        };

        var card = new Border
        {
            Background = Brush(host, palette.SurfaceElevatedKey),
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = stack
        };

        // The scrim fills the panel behind the card, and pressing it closes the dialog. The card
        // is a sibling of the scrim rather than its child, so presses on the card do not reach the
        // scrim's handler.
        var scrim = new Border { Background = Brush(host, "X115W.DialogScrim") };
        scrim.PointerPressed += (_, _) => onClose();

        var root = new Panel();
        root.Children.Add(scrim);
        root.Children.Add(card);

        void updateConfirmState()
        {
            // Enabled only when the text has something other than whitespace. For example "  "
            // disables confirm and " a " enables it.
            confirm!.IsEnabled = (box.Text ?? string.Empty).Trim().Length > 0;
        }

        void confirmValue()
        {
            var value = box.Text ?? string.Empty;
            // This check is repeated here because the Enter key calls confirmValue even while the
            // button is disabled.
            if (value.Trim().Length == 0)
                return;
            // The untrimmed text is handed to onConfirm, and the dialog closes only after
            // onConfirm returns.
            onConfirm(value);
            onClose();
        }

        // Sets the starting state from initialText before any typing happens.
        updateConfirmState();
        box.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Enter)
                confirmValue();
        };
        // Watching TextProperty keeps the button in step with typing, clearing and text set from
        // code.
        box.PropertyChanged += (_, args) =>
        {
            if (args.Property == TextBox.TextProperty)
                updateConfirmState();
        };
        return root;
    }

    public static Control ConfirmDialog(Control host, Func<string> title, Func<string> message,
        Func<string> confirmTitle, Action onConfirm, Action onClose,
        WatchDialogPalette palette, bool showCancel = true)
    {
        ArgumentNullException.ThrowIfNull(palette);
        ArgumentNullException.ThrowIfNull(title);
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(confirmTitle);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // When showCancel is false the only way out is confirm or a press on the scrim.
        if (showCancel)
        {
            buttons.Children.Add(ModalButton(host, () => L.T("取消"), false, onClose, palette.BrandKey,
                palette.TextMainKey, palette.InputBorderKey));
        }

        // Confirm runs onConfirm and then onClose, so onClose also runs after a confirmation.
        buttons.Children.Add(ModalButton(host, confirmTitle, true, () =>
        {
            onConfirm();
            onClose();
        }, palette.BrandKey, palette.TextMainKey, palette.InputBorderKey));

        var stack = new StackPanel
        {
            Width = 360,
            Margin = new Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    FontSize = 15,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brush(host, palette.TextMainKey),
                    TextWrapping = TextWrapping.Wrap
                }.LocText(title)
            }
        };
        // message is called once while the dialog is built. If it is empty then, the message block
        // is left out for the dialog's whole lifetime.
        if (message().Length > 0)
        {
            stack.Children.Add(new TextBlock
            {
                FontSize = 12,
                Foreground = Brush(host, palette.TextSubKey),
                TextWrapping = TextWrapping.Wrap
            }.LocText(message));
        }

        stack.Children.Add(buttons);

        // Unlike InputDialog, this scrim is a fixed black at 35% opacity and not a theme key.
        var scrim = new Border { Background = new SolidColorBrush(Colors.Black, 0.35) };
        scrim.PointerPressed += (_, _) => onClose();

        var card = new Border
        {
            Background = Brush(host, palette.SurfaceElevatedKey),
            CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = stack
        };

        var root = new Panel();
        root.Children.Add(scrim);
        root.Children.Add(card);
        return root;
    }

    public static StackPanel Loading()
    {
        // Uses the default caption. Calling the other overload with null shows the spinner alone.
        return Loading(() => L.T("加载中…"));
    }

    public static StackPanel Loading(Func<string>? caption)
    {
        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10
        };
        stack.Children.Add(new LoadingSpinner { Diameter = 20 });
        // A null caption leaves only the spinner. A caption is shown at 70% opacity below it.
        if (caption is not null)
        {
            stack.Children.Add(new TextBlock
            {
                FontSize = 12,
                Opacity = 0.7,
                HorizontalAlignment = HorizontalAlignment.Center
            }.LocText(caption));
        }

        return stack;
    }

    public static StackPanel StateBlock(Control host, ClientIconAsset asset, Func<string> title,
        Func<string>? desc,
        string iconColorKey, string titleColorKey, string descColorKey, double iconSize = 40)
    {
        // desc may be null, but title may not.
        ArgumentNullException.ThrowIfNull(title);

        var stack = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10
        };
        stack.Children.Add(new ClientIcon
        {
            Asset = asset,
            Size = iconSize,
            Foreground = Brush(host, iconColorKey),
            HorizontalAlignment = HorizontalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            Foreground = Brush(host, titleColorKey),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        }.LocText(title));
        // desc is checked once when the block is built. If it is null or returns empty at that
        // point, no description line is ever added.
        if (desc is not null && !string.IsNullOrEmpty(desc()))
        {
            stack.Children.Add(new TextBlock
            {
                FontSize = 12,
                Foreground = Brush(host, descColorKey),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            }.LocText(desc));
        }

        return stack;
    }

    public static WrapPanel Flow(double spacing)
    {
        // The same spacing is used between items and between wrapped lines.
        return new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = spacing,
            LineSpacing = spacing,
            HorizontalAlignment = HorizontalAlignment.Left
        };
    }

    public static ScrollViewer VScroll(Control content)
    {
        // Turning off the horizontal scroll bar limits content to the viewport width, so wrap
        // panels inside it wrap instead of growing sideways.
        return new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
    }

    /// <summary>Infinite-scroll trigger: fires on each scroll change within the bottom slack zone.</summary>
    public static ScrollViewer OnScrolledToEnd(this ScrollViewer scroller, Action onEnd, double slack = 48)
    {
        ArgumentNullException.ThrowIfNull(scroller);
        ArgumentNullException.ThrowIfNull(onEnd);
        scroller.ScrollChanged += (_, _) =>
        {
            // Nothing fires while the content fits the viewport, so a short first page never
            // triggers onEnd by itself.
            if (scroller.Extent.Height <= scroller.Viewport.Height)
                return;
            // For example, with extent 1000, viewport 600 and slack 48, onEnd runs whenever the
            // offset is 352 or more. onEnd may run several times while the view stays in that
            // zone, so it has to cope with being called repeatedly.
            if (scroller.Offset.Y + scroller.Viewport.Height >= scroller.Extent.Height - slack)
                onEnd();
        };
        // Returns the same viewer so the call can be chained after VScroll.
        return scroller;
    }
}
