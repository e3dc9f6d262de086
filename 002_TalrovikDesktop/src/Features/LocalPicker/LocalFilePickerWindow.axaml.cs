/*
 * Builds an Avalonia window in code that browses the local file system and returns the chosen
 * paths, with every piece of state held by a LocalFilePickerViewModel. User input (nav buttons,
 * breadcrumbs, sidebar shortcuts, search, sort headers, taps and a rubber-band marquee) calls
 * view-model methods or setters. The view model's PropertyChanged events then drive targeted
 * Refresh* methods that rebuild only the affected part of the UI. Async navigation goes through
 * RunVmOperation, which never lets a failure escape. The layout constants (32-pixel rows,
 * 116-pixel grid cells) are shared between the templates and the marquee hit-testing, so they must
 * change together. Confirming copies the selection into Result and passes it to Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Controls.ApplicationLifetimes;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.LocalPicker;

public sealed class LocalFilePickerWindow : Window
{
    /// <summary>
    /// The view model owns every piece of picker state. The window only reflects it, and it
    /// disposes the view model when it closes.
    /// </summary>
    private readonly LocalFilePickerViewModel _vm;
    private readonly ISystemIconProvider _icons;
    private readonly ILocalThumbnailProvider _thumbnails;
    private readonly ListBox _list = new();
    private readonly Panel _addressHost = new();
    /// <summary>
    /// The breadcrumb strip and _pathBox share _addressHost, and exactly one of them is visible at
    /// a time. ShowPathBox and ShowCrumbs switch between them.
    /// </summary>
    private readonly StackPanel _crumbs = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _pathBox = new();
    private readonly TextBox _searchBox = new();
    private readonly Button _searchClear = new();
    private readonly TextBlock _footerText = new();
    private readonly Button _confirm = new();
    private readonly Button _back = new();
    private readonly Button _forward = new();
    private readonly Button _up = new();
    private readonly StackPanel _sidebar = new();
    private readonly Grid _header = new();

    /// <summary>
    /// When there are more path segments than this, the leading ones collapse into a "…" flyout.
    /// For example, 6 segments leave 2 in the flyout and show the last 4.
    /// </summary>
    private const int MaxVisibleCrumbs = 4;
    /// <summary>
    /// A drag must move at least this many pixels on the X or Y axis before a press becomes a
    /// marquee. Smaller movements stay ordinary taps.
    /// </summary>
    private const double MarqueeThreshold = 6;
    /// <summary>
    /// Holds the cell count per grid line for the current list width. It is also used by marquee
    /// hit-testing, so it must match the lines RefreshList built.
    /// </summary>
    private int _gridColumns = 1;
    /// <summary>
    /// Draws the translucent selection rectangle over the list while a marquee drag is active.
    /// </summary>
    private readonly Rectangle _band = new();
    private readonly Panel _listHost = new();
    /// <summary>
    /// Holds the press point in list content coordinates, meaning the scroll offset has already
    /// been added.
    /// </summary>
    private Point _bandStart;
    /// <summary>
    /// Set when a left press lands inside the list, and cleared by EndMarquee.
    /// </summary>
    private bool _bandPressed;
    /// <summary>
    /// Set once the drag passes MarqueeThreshold. From then on the pointer is captured and the
    /// selection tracks the box.
    /// </summary>
    private bool _bandActive;
    /// <summary>
    /// Holds the selection that existed before the drag, kept only when Ctrl or Meta was held at
    /// the threshold. ApplyMarquee combines it with the box hits.
    /// </summary>
    private IReadOnlyCollection<string> _bandBase = Array.Empty<string>();

    /// <summary>
    /// Stays null unless the user confirms. When set, it is a copy of the selected paths.
    /// </summary>
    public IReadOnlyList<string>? Result { get; private set; }

    /// <summary>
    /// Uses the shared system file system source when no view model is supplied.
    /// </summary>
    public LocalFilePickerWindow() : this(new LocalFilePickerViewModel(SystemLocalFileSystem.Instance))
    {
    }

    public LocalFilePickerWindow(
        LocalFilePickerViewModel vm,
        ISystemIconProvider? icons = null,
        ILocalThumbnailProvider? thumbnails = null)
    {
        // When no providers are supplied, the default icon provider and the shared image thumbnail
        // provider are used.
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        _icons = icons ?? SystemIconProvider.Default;
        _thumbnails = thumbnails ?? LocalImageThumbnailProvider.Shared;

        // The title text depends on the mode, because FilesOnly pickers cannot select folders.
        this.LocTitle(vm.Mode == LocalPickerMode.FilesOnly ? "选择要上传的文件" : "选择要上传的文件或文件夹");
        Width = 900;
        Height = 600;
        MinWidth = 640;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush("DORVIDOR.Surface");
        Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new Uri("avares://Talrovik/Features/LocalPicker/"))
        {
            Source = new Uri("avares://Talrovik/Features/LocalPicker/LocalPickerChrome.axaml")
        });
        // The controls are built first, so the Refresh* calls below can fill them from the view
        // model's current state before any async loading starts.
        Content = BuildRoot();

        RefreshCrumbs();
        RefreshSidebar();
        RefreshList();
        RefreshNav();
        RefreshFooter();

        // Loading starts only once the window is open. Its state changes then arrive through
        // PropertyChanged.
        Opened += (_, _) =>
        {
            RunVmOperation(() => _vm.InitializeAsync());
        };

        // Shortcuts are reloaded on every activation, so drives or locations that change while the
        // window is in the background show up when it regains focus.
        Activated += (_, _) =>
        {
            RunVmOperation(() => _vm.RefreshShortcutsAsync());
        };

        Closed += (_, _) => _vm.Dispose();

        // This is a tunnel handler, so Ctrl+A reaches the window before the focused list or any
        // other child can handle it.
        AddHandler(KeyDownEvent, OnSelectAllKeyDown, RoutingStrategies.Tunnel);

        // Maps each view-model property to the parts of the UI that depend on it. A property that
        // is not listed triggers no refresh.
        _vm.PropertyChanged += (_, args) =>
        {
            switch (args.PropertyName)
            {
                case nameof(LocalFilePickerViewModel.Entries):
                case nameof(LocalFilePickerViewModel.ViewMode):
                    RefreshList();
                    break;
                case nameof(LocalFilePickerViewModel.CurrentDirectory):
                    RefreshCrumbs();
                    RefreshSidebar();
                    RefreshNav();
                    break;
                // Changing the selection only repaints the backgrounds of the realized rows. It
                // does not rebuild the list.
                case nameof(LocalFilePickerViewModel.SelectedCount):
                    RefreshFooter();
                    RefreshSelectionVisuals();
                    break;
                case nameof(LocalFilePickerViewModel.SortAscending):
                case nameof(LocalFilePickerViewModel.SortField):
                    RefreshHeader();
                    break;
                case nameof(LocalFilePickerViewModel.Shortcuts):
                    RefreshSidebar();
                    break;
                case nameof(LocalFilePickerViewModel.ErrorMessage):
                    RefreshFooter();
                    break;
                // Loading disables navigation and replaces the footer text, so both are refreshed.
                case nameof(LocalFilePickerViewModel.IsLoading):
                    RefreshNav();
                    RefreshFooter();
                    break;
            }
        };

    }

    private Grid BuildRoot()
    {
        // The rows are, in order: the 48-pixel nav bar, a 1-pixel divider, the body, a second
        // divider, and the 56-pixel footer.
        var root = new Grid { RowDefinitions = new RowDefinitions($"48,1,*,1,56") };

        var navBar = BuildNavBar();
        Grid.SetRow(navBar, 0);
        root.Children.Add(navBar);
        root.Children.Add(Divider(1));

        var body = BuildBody();
        Grid.SetRow(body, 2);
        root.Children.Add(body);
        root.Children.Add(Divider(3));

        var footer = BuildFooter();
        Grid.SetRow(footer, 4);
        root.Children.Add(footer);
        return root;
    }

    private Border BuildNavBar()
    {
        // The columns are, in order: nav buttons, address bar (which takes the spare width),
        // search, the hidden-files toggle, and the view toggle.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
            Margin = new Thickness(12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var navButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // Each navigation button starts a fire-and-forget view-model call. RefreshNav disables
        // them while loading or when the view model reports no target.
        Configure(_back, ClientIconAsset.ArrowLeft, "返回", () => RunVmOperation(() => _vm.GoBackAsync()));
        Configure(_forward, ClientIconAsset.ArrowRight, "前进", () => RunVmOperation(() => _vm.GoForwardAsync()));
        Configure(_up, ClientIconAsset.ArrowUp, "上一级", () => RunVmOperation(() => _vm.GoUpAsync()));
        navButtons.Children.Add(_back);
        navButtons.Children.Add(_forward);
        navButtons.Children.Add(_up);
        Grid.SetColumn(navButtons, 0);
        layout.Children.Add(navButtons);

        var addressBar = BuildAddressBar();
        Grid.SetColumn(addressBar, 1);
        layout.Children.Add(addressBar);

        var search = BuildSearchBox();
        Grid.SetColumn(search, 2);
        layout.Children.Add(search);

        var hidden = new CheckBox
        {
            Content = new TextBlock { Text = "显示隐藏文件", FontSize = 11 }.Loc(),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // An indeterminate check state counts as unchecked.
        hidden.IsCheckedChanged += (_, _) => _vm.ShowHidden = hidden.IsChecked == true;
        Grid.SetColumn(hidden, 3);
        layout.Children.Add(hidden);

        var viewToggle = new Button
        {
            Content = new ClientIcon { Asset = ClientIconAsset.ThumbnailMode, Size = 16, Foreground = Brush("DORVIDOR.IconBtn") },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        }.LocTip("列表 / 网格");
        // Switches between List and Grid. The resulting ViewMode change makes RefreshList swap the
        // item template.
        viewToggle.Click += (_, _) => _vm.ViewMode = _vm.ViewMode == LocalPickerViewMode.List
            ? LocalPickerViewMode.Grid
            : LocalPickerViewMode.List;
        Grid.SetColumn(viewToggle, 4);
        layout.Children.Add(viewToggle);

        return new Border { Height = 48, Child = layout };
    }

    private Border BuildSearchBox()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var glass = new ClientIcon
        {
            Asset = ClientIconAsset.Search,
            Size = 13,
            Foreground = Brush("DORVIDOR.Meta"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
        };
        Grid.SetColumn(glass, 0);
        row.Children.Add(glass);

        _searchBox.PlaceholderText = "在当前目录中搜索";
        _searchBox.LocW();
        _searchBox.SetBase(TextElement.FontSizeProperty, 12);
        _searchBox.Background = Brushes.Transparent;
        _searchBox.BorderThickness = new Thickness(0);
        _searchBox.Padding = new Thickness(0);
        _searchBox.MinWidth = 0;
        _searchBox.MinHeight = 0;
        _searchBox.VerticalAlignment = VerticalAlignment.Center;
        _searchBox.VerticalContentAlignment = VerticalAlignment.Center;
        // Each keystroke pushes the text to the view model. The clear button is shown only while
        // the search text is non-empty.
        _searchBox.TextChanged += (_, _) =>
        {
            _vm.SearchText = _searchBox.Text ?? string.Empty;
            _searchClear.IsVisible = _vm.SearchText.Length > 0;
        };
        _searchBox.KeyDown += (_, args) =>
        {
            // Escape is marked handled so it stops here, after clearing the search.
            if (args.Key == Key.Escape)
            {
                args.Handled = true;
                ClearSearch();
            }
        };
        Grid.SetColumn(_searchBox, 1);
        row.Children.Add(_searchBox);

        var clearIcon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 0,0 L 8,8 M 8,0 L 0,8"),
            Stroke = Brush("DORVIDOR.Meta"),
            StrokeThickness = 1.4,
            StrokeLineCap = PenLineCap.Round,
            Width = 9,
            Height = 9,
            Stretch = Stretch.Uniform
        };
        _searchClear.Content = clearIcon;
        _searchClear.Background = Brushes.Transparent;
        _searchClear.BorderThickness = new Thickness(0);
        _searchClear.Padding = new Thickness(4, 0);
        _searchClear.VerticalAlignment = VerticalAlignment.Center;
        _searchClear.Cursor = new Cursor(StandardCursorType.Hand);
        _searchClear.IsVisible = false;
        _searchClear.Click += (_, _) => ClearSearch();
        _searchClear.LocTip("清空");
        Grid.SetColumn(_searchClear, 2);
        row.Children.Add(_searchClear);

        return new Border
        {
            Width = 200,
            Height = 30,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("DORVIDOR.Divider"),
            Background = Brush("DORVIDOR.SurfaceElevated"),
            Padding = new Thickness(8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = row,
        };
    }

    private void ClearSearch()
    {
        // Setting the text fires TextChanged, which clears SearchText in the view model and hides
        // the clear button. Focus then returns to the box for the next query.
        _searchBox.Text = string.Empty;
        _searchBox.Focus();
    }

    private Border BuildAddressBar()
    {
        _pathBox.SetBase(TextElement.FontSizeProperty, 12);
        _pathBox.VerticalAlignment = VerticalAlignment.Center;
        _pathBox.BorderThickness = new Thickness(0);
        _pathBox.Background = Brushes.Transparent;
        _pathBox.IsVisible = false;
        _pathBox.PlaceholderText = "输入路径后回车跳转";
        _pathBox.LocW();
        // Enter captures the typed text before switching back to the breadcrumbs, so the
        // navigation uses what was entered. Escape switches back without navigating.
        _pathBox.KeyDown += (_, args) =>
        {
            if (args.Key == Key.Enter)
            {
                args.Handled = true;
                var path = _pathBox.Text ?? string.Empty;
                RunVmOperation(() => _vm.NavigateToAsync(path));
                ShowCrumbs();
            }
            else if (args.Key == Key.Escape)
            {
                args.Handled = true;
                ShowCrumbs();
            }
        };
        // Leaving the box by any route restores the breadcrumbs.
        _pathBox.LostFocus += (_, _) => ShowCrumbs();
        _addressHost.Children.Add(_crumbs);
        _addressHost.Children.Add(_pathBox);
        _addressHost.Background = Brushes.Transparent;
        // Only a press on the empty host or on the crumb panel itself opens the text box. A press
        // on a crumb button has a different source, so it navigates instead.
        _addressHost.PointerPressed += (_, args) =>
        {
            if (args.Source == _addressHost || args.Source == _crumbs)
            {
                ShowPathBox();
            }
        };

        var quick = new Button
        {
            Content = new ClientIcon { Asset = ClientIconAsset.ArrowDown, Size = 12, Foreground = Brush("DORVIDOR.IconBtn") },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        }.LocTip("常用位置");
        var quickFlyout = new MenuFlyout();
        // The menu items are rebuilt each time the flyout opens, so they always reflect the view
        // model's current QuickLocations.
        quickFlyout.Opening += (_, _) =>
        {
            quickFlyout.Items.Clear();
            foreach (var shortcut in _vm.QuickLocations)
            {
                var menuItem = new MenuItem { Header = L.T(shortcut.Name) };
                // The path is copied to a local, so each menu item's handler opens its own
                // shortcut.
                var path = shortcut.Path;
                menuItem.Click += (_, _) => RunVmOperation(() => _vm.OpenAsync(path));
                quickFlyout.Items.Add(menuItem);
            }
        };
        quick.Flyout = quickFlyout;

        var host = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(quick, 0);
        host.Children.Add(quick);
        Grid.SetColumn(_addressHost, 1);
        host.Children.Add(_addressHost);

        return new Border
        {
            Margin = new Thickness(8, 0),
            Padding = new Thickness(4, 0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("DORVIDOR.Divider"),
            Background = Brush("DORVIDOR.SurfaceElevated"),
            Height = 30,
            Child = host,
        };
    }

    private void ShowPathBox()
    {
        // The box is seeded with the current directory and fully selected, so typing replaces the
        // whole path.
        _pathBox.Text = _vm.CurrentDirectory;
        _crumbs.IsVisible = false;
        _pathBox.IsVisible = true;
        _pathBox.Focus();
        _pathBox.SelectAll();
    }

    private void ShowCrumbs()
    {
        _pathBox.IsVisible = false;
        _crumbs.IsVisible = true;
    }

    /// <summary>
    /// Rebuilds the breadcrumb strip from scratch. An empty Breadcrumb leaves it blank.
    /// </summary>
    private void RefreshCrumbs()
    {
        _crumbs.Children.Clear();
        var segments = _vm.Breadcrumb;
        if (segments.Count == 0)
        {
            return;
        }

        // For example, 6 segments and a limit of 4 give hiddenCount 2. Segments 0–1 go into the
        // "…" flyout and segments 2–5 become buttons.
        var hiddenCount = Math.Max(0, segments.Count - MaxVisibleCrumbs);
        if (hiddenCount > 0)
        {
            // The "…" button gets a null path, so it has no click handler and only opens its
            // flyout.
            var elided = CrumbButton("…", null);
            var flyout = new MenuFlyout();
            foreach (var segment in segments.Take(hiddenCount))
            {
                var item = new MenuItem { Header = new TextBlock { Text = segment.Name } };
                var path = segment.Path;
                item.Click += (_, _) => RunVmOperation(() => _vm.OpenAsync(path));
                flyout.Items.Add(item);
            }
            elided.Flyout = flyout;
            _crumbs.Children.Add(elided);
            _crumbs.Children.Add(CrumbSeparator());
        }

        // Every visible crumb, including the last one, is followed by a separator.
        foreach (var segment in segments.Skip(hiddenCount))
        {
            var button = CrumbButton(segment.Name, segment.Path);
            _crumbs.Children.Add(button);
            _crumbs.Children.Add(CrumbSeparator());
        }
    }

    private Button CrumbButton(string text, string? path)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = text, FontSize = 12, Foreground = Brush("DORVIDOR.TextMain"), VerticalAlignment = VerticalAlignment.Center },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 2),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // A click handler is attached only when a path is given.
        if (path is not null)
        {
            button.Click += (_, _) => RunVmOperation(() => _vm.OpenAsync(path));
        }
        return button;
    }

    private TextBlock CrumbSeparator() => new()
    {
        Text = "›",
        FontSize = 12,
        Foreground = Brush("DORVIDOR.Meta"),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 2, 0),
    };

    private Grid BuildBody()
    {
        // The columns are a 180-pixel sidebar, a 1-pixel divider, and the file area.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions($"{180},1,*") };

        _sidebar.Spacing = 2;
        _sidebar.Margin = new Thickness(8);
        var sidebarHost = new ScrollViewer { Content = _sidebar };
        Grid.SetColumn(sidebarHost, 0);
        layout.Children.Add(sidebarHost);

        var divider = new Border { Background = Brush("DORVIDOR.Divider") };
        Grid.SetColumn(divider, 1);
        layout.Children.Add(divider);

        // The file area has a 32-pixel sort header, a 1-pixel divider, and the list.
        var rightHost = new Grid { RowDefinitions = new RowDefinitions($"{32},1,*") };

        // These column widths must match the ones in BuildListRow, so headers line up with the row
        // cells.
        _header.ColumnDefinitions = new ColumnDefinitions($"*,{110},{150}");
        _header.Height = 32;
        _header.Margin = new Thickness(12, 0);
        RefreshHeader();
        Grid.SetRow(_header, 0);
        rightHost.Children.Add(_header);

        var headerDivider = new Border { Background = Brush("DORVIDOR.Divider") };
        Grid.SetRow(headerDivider, 1);
        rightHost.Children.Add(headerDivider);

        _list.Background = Brushes.Transparent;
        _list.BorderThickness = new Thickness(0);
        _list.Padding = new Thickness(0);
        // Highlighting comes from the view model's selection, painted on tagged borders. It does
        // not come from the ListBox's own selection.
        _list.SelectionMode = SelectionMode.Single;

        _band.Fill = new SolidColorBrush(BrushColor("DORVIDOR.Brand"), 0.12);
        _band.Stroke = new SolidColorBrush(BrushColor("DORVIDOR.Brand"), 0.55);
        _band.StrokeThickness = 1;
        _band.HorizontalAlignment = HorizontalAlignment.Left;
        _band.VerticalAlignment = VerticalAlignment.Top;
        // The band ignores hit-testing, so pointer events pass through to the list. Top-left
        // alignment lets its Margin position it.
        _band.IsHitTestVisible = false;
        _band.IsVisible = false;

        _listHost.Children.Add(_list);
        // The band is added after the list, so it is drawn on top of the list.
        _listHost.Children.Add(_band);
        AttachMarquee();

        Grid.SetRow(_listHost, 2);
        rightHost.Children.Add(_listHost);
        // Every width change recomputes the column count, even in List mode, because the &&
        // evaluates UpdateGridColumns first. The list is rebuilt only when the count changed and
        // Grid mode is active.
        _list.PropertyChanged += (_, args) =>
        {
            if (args.Property == Visual.BoundsProperty
                && UpdateGridColumns()
                && _vm.ViewMode == LocalPickerViewMode.Grid)
            {
                RefreshList();
            }
        };

        Grid.SetColumn(rightHost, 2);
        layout.Children.Add(rightHost);
        return layout;
    }

    private void AttachMarquee()
    {
        // This is a tunnel handler, so the press is recorded before list items handle it. Right
        // clicks and presses on scroll bars never start a band.
        _listHost.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
        {
            if (!args.GetCurrentPoint(_listHost).Properties.IsLeftButtonPressed || IsScrollBarHit(args.Source)) return;
            _bandStart = ToContent(args.GetPosition(_listHost));
            _bandPressed = true;
            _bandActive = false;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Movement is ignored until a recorded press exists. If the button was released without a
        // release event reaching the host, the drag is ended.
        _listHost.PointerMoved += (_, args) =>
        {
            if (!_bandPressed) return;
            if (!args.GetCurrentPoint(_listHost).Properties.IsLeftButtonPressed)
            {
                EndMarquee();
                return;
            }
            var current = ToContent(args.GetPosition(_listHost));
            // Before the threshold is crossed, small movements are ignored. For example, a start
            // at (10,10) and a move to (14,13) stays a tap.
            if (!_bandActive)
            {
                if (Math.Abs(current.X - _bandStart.X) < MarqueeThreshold
                    && Math.Abs(current.Y - _bandStart.Y) < MarqueeThreshold)
                {
                    return;
                }
                // The base selection is taken once, when the drag activates. Holding Ctrl or Meta
                // keeps the prior selection, and otherwise the box replaces it.
                _bandBase = HasCtrl(args.KeyModifiers) ? _vm.SelectionSnapshot() : Array.Empty<string>();
                _bandActive = true;
                // Capturing keeps move and release events flowing to the host when the pointer
                // leaves the list.
                args.Pointer.Capture(_listHost);
            }
            // The box is in content coordinates and is recomputed from the fixed start point on
            // every move.
            var box = MarqueeBox.FromPoints(_bandStart.X, _bandStart.Y, current.X, current.Y);
            _vm.ApplyMarquee(HitPaths(box), _bandBase);
            ShowBand(box);
        };

        // This is a bubbling handler registered with handledEventsToo, so a release that a child
        // already handled still ends the drag.
        _listHost.AddHandler(InputElement.PointerReleasedEvent, (_, args) =>
        {
            if (!_bandPressed) return;
            // Capture is released only if this host holds it, which happens only after activation.
            if (args.Pointer.Captured == _listHost) args.Pointer.Capture(null);
            EndMarquee();
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// Walks up the visual parents from the event source and stops at _listHost. It returns true
    /// when a ScrollBar lies on the way.
    /// </summary>
    private bool IsScrollBarHit(object? source)
    {
        var visual = source as Avalonia.Visual;
        while (visual is not null && visual != _listHost)
        {
            if (visual is ScrollBar) return true;
            visual = visual.GetVisualParent();
        }
        return false;
    }

    /// Converts a viewport-space pointer position into list content space by adding scroll offset.
    private Point ToContent(Point viewportPoint)
    {
        var offset = ListScrollOffset();
        return new Point(viewportPoint.X + offset.X, viewportPoint.Y + offset.Y);
    }

    /// <summary>
    /// Reads the offset of the first ScrollViewer in the list's template. Before the template
    /// exists it yields a zero offset.
    /// </summary>
    private Vector ListScrollOffset()
        => _list.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault()?.Offset ?? default;

    /// <summary>
    /// Converts the box into entry indexes using the same cell sizes the templates render. Grid
    /// cells are 116 by 116 and list rows are 32 high. It then maps those indexes to paths.
    /// </summary>
    private List<string> HitPaths(MarqueeBox box)
    {
        var entries = _vm.Entries;
        var indexes = _vm.ViewMode == LocalPickerViewMode.Grid
            ? LocalPickerMarquee.HitGrid(box, 116, 116, Math.Max(1, _gridColumns), entries.Count)
            : LocalPickerMarquee.HitList(box, 32, entries.Count);
        var paths = new List<string>(indexes.Count);
        foreach (var index in indexes) paths.Add(entries[index].Path);
        return paths;
    }

    private void ShowBand(MarqueeBox box)
    {
        var offset = ListScrollOffset();
        // The band's width and height are at least 1 pixel, so a zero-size box stays visible.
        _band.Width = Math.Max(box.Width, 1);
        _band.Height = Math.Max(box.Height, 1);
        // Converts from content back to viewport coordinates. For example, a box MinY of 500 with
        // a scroll offset of 400 gives a top margin of 100.
        _band.Margin = new Thickness(box.MinX - offset.X, box.MinY - offset.Y, 0, 0);
        _band.IsVisible = true;
    }

    private void EndMarquee()
    {
        _bandPressed = false;
        _bandActive = false;
        _band.IsVisible = false;
    }

    private Border BuildFooter()
    {
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(16, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The footer text is filled by RefreshFooter and also bound through LocText to the same
        // FooterText logic.
        _footerText.SetBase(TextElement.FontSizeProperty, 12);
        _footerText.VerticalAlignment = VerticalAlignment.Center;
        _footerText.LocText(() => FooterText());
        Grid.SetColumn(_footerText, 0);
        layout.Children.Add(_footerText);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var cancel = new Button { Content = new TextBlock { Text = "取消", FontSize = 12 }.Loc(), Padding = new Thickness(20, 6), Cursor = new Cursor(StandardCursorType.Hand) };
        cancel.Click += (_, _) => Close();
        buttons.Children.Add(cancel);

        _confirm.Content = new TextBlock { Text = "上传", FontSize = 12, Foreground = Brushes.White }.Loc();
        _confirm.Background = Brush("DORVIDOR.Brand");
        _confirm.Padding = new Thickness(20, 6);
        _confirm.Cursor = new Cursor(StandardCursorType.Hand);
        // CanConfirm is checked again, so the click cannot produce a result while confirmation is
        // disallowed. The paths are copied with ToArray before closing with them.
        _confirm.Click += (_, _) =>
        {
            if (!_vm.CanConfirm) return;
            Result = _vm.SelectedPaths.ToArray();
            Close(Result);
        };
        buttons.Children.Add(_confirm);
        Grid.SetColumn(buttons, 1);
        layout.Children.Add(buttons);

        return new Border { Height = 56, Child = layout };
    }

    // --- Sidebar -------------------------------------------------------

    private void RefreshSidebar()
    {
        // The sidebar is rebuilt completely on each call, in this order: top shortcuts, pinned
        // shortcuts (only if any exist), then the This PC and Network groups.
        _sidebar.Children.Clear();

        foreach (var shortcut in _vm.TopShortcuts)
        {
            _sidebar.Children.Add(SidebarItem(shortcut, indent: 0, pinned: false));
        }

        if (_vm.PinnedShortcuts.Count > 0)
        {
            _sidebar.Children.Add(SidebarSeparator());
            foreach (var shortcut in _vm.PinnedShortcuts)
            {
                _sidebar.Children.Add(SidebarItem(shortcut, indent: 0, pinned: true));
            }
        }

        _sidebar.Children.Add(SidebarSeparator());
        // Each group header flips the view model's expanded flag. Its children are added only
        // while the group is expanded.
        _sidebar.Children.Add(SidebarGroup("此电脑", "Win/public/device", _vm.IsThisPcExpanded, () => _vm.IsThisPcExpanded = !_vm.IsThisPcExpanded));
        if (_vm.IsThisPcExpanded)
        {
            foreach (var shortcut in _vm.Drives)
            {
                _sidebar.Children.Add(SidebarItem(shortcut, indent: 1, pinned: false));
            }
        }

        _sidebar.Children.Add(SidebarGroup("网络", "Win/public/cloud", _vm.IsNetworkExpanded, () => _vm.IsNetworkExpanded = !_vm.IsNetworkExpanded));
        if (_vm.IsNetworkExpanded)
        {
            foreach (var shortcut in _vm.NetworkLocations)
            {
                _sidebar.Children.Add(SidebarItem(shortcut, indent: 1, pinned: false));
            }
        }
    }

    private Button SidebarGroup(string title, string iconPath, bool expanded, Action toggle)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new ClientIcon { Asset = expanded ? ClientIconAsset.ChevronDown : ClientIconAsset.ChevronRight, Size = 10, Foreground = Brush("DORVIDOR.Meta"), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new ColorIcon { AssetPath = iconPath, Size = 16, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = title, FontSize = 12, Foreground = Brush("DORVIDOR.TextMain"), VerticalAlignment = VerticalAlignment.Center }.Loc());

        var button = new Button
        {
            Content = row,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 5),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The toggle is followed by a rebuild here, so the chevron and children update
        // immediately.
        button.Click += (_, _) =>
        {
            toggle();
            RefreshSidebar();
        };
        return button;
    }

    private Button SidebarItem(LocalShortcut shortcut, int indent, bool pinned)
    {
        var isActive = string.Equals(
            shortcut.Path.TrimEnd('/', '\\'),
            _vm.CurrentDirectory.TrimEnd('/', '\\'),
            StringComparison.OrdinalIgnoreCase);

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var labels = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(ShortcutIcon(shortcut, 16));
        labels.Children.Add(new TextBlock { FontSize = 12, Foreground = Brush("DORVIDOR.TextMain"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center }.LocText(() => L.T(shortcut.Name)));
        Grid.SetColumn(labels, 0);
        row.Children.Add(labels);

        if (pinned)
        {
            var pin = new ClientIcon { Asset = ClientIconAsset.TopList, Size = 11, Foreground = Brush("DORVIDOR.Meta"), VerticalAlignment = VerticalAlignment.Center }.LocTip("已固定");
            Grid.SetColumn(pin, 2);
            row.Children.Add(pin);
        }

        var button = new Button
        {
            Content = row,
            Background = isActive ? Brush("DORVIDOR.ActiveBg") : Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6 + indent * 18, 5, 6, 5),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        var path = shortcut.Path;
        button.Click += (_, _) => RunVmOperation(() => _vm.OpenAsync(path));
        return button;
    }

    private Border SidebarSeparator() => new()
    {
        Height = 1,
        Background = Brush("DORVIDOR.Divider"),
        Margin = new Thickness(6, 6),
    };

    /// <summary>
    /// Picks the fallback sidebar icon by shortcut kind first. For other kinds it matches the
    /// shortcut name against a fixed set of folder names, and otherwise uses the generic folder
    /// icon.
    /// </summary>
    private static string SidebarIconPath(LocalShortcut shortcut) => shortcut.Kind switch
    {
        LocalShortcutKind.Home => ClientIconAsset.User.AssetPath(),
        LocalShortcutKind.Gallery => "Client/file_filters/file_filter_photo",
        LocalShortcutKind.Drive => "Win/public/device",
        LocalShortcutKind.Network => "Win/public/cloud",
        _ => shortcut.Name switch
        {
            "下载" => ClientIconAsset.Download.AssetPath(),
            "文档" => "Client/file_filters/file_filter_doc",
            "图片" => "Client/file_filters/file_filter_photo",
            "音乐" => "Client/file_filters/file_filter_audio",
            "视频" => "Client/file_filters/file_filter_video",
            _ => ClientIconAsset.Folder.AssetPath(),
        },
    };

    /// <summary>
    /// The header is rebuilt whenever the sort changes, so only the active column is highlighted
    /// and shows a direction arrow.
    /// </summary>
    private void RefreshHeader()
    {
        _header.Children.Clear();
        SortHeader(0, "名称", LocalPickerSortField.Name, HorizontalAlignment.Left);
        SortHeader(1, "大小", LocalPickerSortField.Size, HorizontalAlignment.Right);
        SortHeader(2, "修改时间", LocalPickerSortField.Modified, HorizontalAlignment.Left);
    }

    private void SortHeader(int column, string title, LocalPickerSortField field, HorizontalAlignment align)
    {
        var isActive = _vm.SortField == field;

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 11,
            Foreground = Brush(isActive ? "DORVIDOR.Brand" : "DORVIDOR.Meta"),
            VerticalAlignment = VerticalAlignment.Center
        }.Loc());
        if (isActive)
        {
            content.Children.Add(new TextBlock
            {
                Text = _vm.SortAscending ? "▲" : "▼",
                FontSize = 8,
                Foreground = Brush("DORVIDOR.Brand"),
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        var button = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = align,
            Margin = field == LocalPickerSortField.Size ? new Thickness(0, 0, 16, 0) : new Thickness(0),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // SortBy decides whether to flip the direction or switch fields. The resulting property
        // changes trigger RefreshHeader.
        button.Click += (_, _) => _vm.SortBy(field);
        Grid.SetColumn(button, column);
        _header.Children.Add(button);
    }

    /// <summary>
    /// In Grid mode the flat entry list is split into lines of _gridColumns. For example, 10
    /// entries with 4 columns give lines of 4, 4 and 2, and each ListBox item is one line. List
    /// mode binds the entries directly.
    /// </summary>
    private void RefreshList()
    {
        var grid = _vm.ViewMode == LocalPickerViewMode.Grid;
        // Sort headers are shown only in List mode.
        _header.IsVisible = !grid;

        if (grid)
        {
            UpdateGridColumns();
            var lines = new List<IReadOnlyList<LocalEntry>>();
            // The Math.Max guards keep the step at 1 or more, so the loop always ends.
            for (var i = 0; i < _vm.Entries.Count; i += Math.Max(1, _gridColumns))
            {
                lines.Add(_vm.Entries.Skip(i).Take(Math.Max(1, _gridColumns)).ToList());
            }
            _list.ItemTemplate = new FuncDataTemplate<IReadOnlyList<LocalEntry>>((line, _) => BuildGridLine(line), true);
            _list.ItemsSource = lines;
        }
        else
        {
            _list.ItemTemplate = new FuncDataTemplate<LocalEntry>((entry, _) => BuildListRow(entry), true);
            _list.ItemsSource = _vm.Entries;
        }
    }

    private void RefreshNav()
    {
        // All three buttons are disabled while loading, so a second navigation cannot start
        // mid-load.
        _back.IsEnabled = !_vm.IsLoading && _vm.CanGoBack;
        _forward.IsEnabled = !_vm.IsLoading && _vm.CanGoForward;
        _up.IsEnabled = !_vm.IsLoading && _vm.CanGoUp;
    }

    private void RefreshFooter()
    {
        _footerText.Text = FooterText();
        // The danger color is used only when an error is present and no load is running, matching
        // the order of checks in FooterText.
        _footerText.Foreground = Brush(!_vm.IsLoading && _vm.ErrorMessage is not null ? "X115F.Danger" : "DORVIDOR.TextSub");
        _confirm.IsEnabled = _vm.CanConfirm;
        _confirm.Opacity = _vm.CanConfirm ? 1 : 0.5;
    }

    /// <summary>
    /// Priority order: loading text, then the error message, then the selection count, then the
    /// empty-selection text.
    /// </summary>
    private string FooterText()
    {
        if (_vm.IsLoading) return L.T("正在读取…");
        if (_vm.ErrorMessage is { } error) return error;
        if (_vm.SelectedCount > 0)
        {
            return L.F("已选 {0} 项", _vm.SelectedCount);
        }
        return L.T("未选择任何项目");
    }

    // --- List rows ------------------------------------------------------

    private Border BuildListRow(LocalEntry? entry)
    {
        // A null entry produces no row.
        if (entry is null)
        {
            return null!;
        }

        // The 32-pixel row height must match the row height HitList uses, or marquee hits would
        // drift from the rows the user sees.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions($"*,{110},{150}"), Height = 32, Margin = new Thickness(12, 0) };
        grid.Background = Brushes.Transparent;

        var nameStack = new ElasticRow { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        nameStack.Children.Add(EntryIcon(entry, 20));
        var nameText = new TextBlock { FontSize = 12, Foreground = Brush("DORVIDOR.TextMain"), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        // The name is rendered with the current search text highlighted in the brand color. The
        // full name is also set as a tooltip, because it may be trimmed.
        NameHighlight.Apply(nameText, entry.Name, _vm.SearchText, Brush("DORVIDOR.Brand"));
        ElasticRow.SetFlexible(nameText, true);
        ToolTip.SetTip(nameText, entry.Name);
        nameStack.Children.Add(nameText);
        Grid.SetColumn(nameStack, 0);
        grid.Children.Add(nameStack);

        var size = Meta(entry.IsDirectory ? "-" : Formatters.FormatBytes(entry.Size));
        size.HorizontalAlignment = HorizontalAlignment.Right;
        size.Margin = new Thickness(0, 0, 16, 0);
        Grid.SetColumn(size, 1);
        grid.Children.Add(size);

        var modified = Meta(entry.Modified.HasValue ? Formatters.FormatDateTime(entry.Modified.Value) : "-");
        Grid.SetColumn(modified, 2);
        grid.Children.Add(modified);

        var outer = new Border { Height = 32, Child = grid };
        // The Tag holds the entry's path. RefreshSelectionVisuals finds and repaints only borders
        // tagged this way.
        outer.Background = _vm.IsSelected(entry.Path) ? Brush("DORVIDOR.ActiveBg") : Brushes.Transparent;
        outer.Tag = entry.Path;
        AttachEntryGestures(outer, entry);
        return outer;
    }

    private StackPanel BuildGridLine(IReadOnlyList<LocalEntry>? line)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var entry in line ?? Array.Empty<LocalEntry>())
        {
            panel.Children.Add(BuildGridCell(entry));
        }
        return panel;
    }

    private Border BuildGridCell(LocalEntry entry)
    {
        // The 108-pixel width plus the 4-pixel margin on each side gives the 116-pixel cell that
        // GridColumnsFor and HitGrid assume.
        var body = new StackPanel { Width = 108, Spacing = 6, Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Center };

        var iconHost = new Grid();
        var glyph = EntryIcon(entry, 56);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        iconHost.Children.Add(glyph);
        body.Children.Add(iconHost);

        var name = new TextBlock
        {
            FontSize = 11,
            Foreground = Brush("DORVIDOR.TextMain"),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        NameHighlight.Apply(name, entry.Name, _vm.SearchText, Brush("DORVIDOR.Brand"));
        body.Children.Add(name);

        var outer = new Border { Child = body, CornerRadius = new CornerRadius(6) };
        outer.Background = _vm.IsSelected(entry.Path) ? Brush("DORVIDOR.ActiveBg") : Brushes.Transparent;
        outer.Tag = entry.Path;
        AttachEntryGestures(outer, entry);
        return outer;
    }

    /// <summary>
    /// The fallback icon is always built. It is returned alone when no thumbnail is possible, and
    /// otherwise handed to the thumbnail presenter along with the entry.
    /// </summary>
    private Control EntryIcon(LocalEntry entry, double size)
    {
        var fallback = EntryFallbackIcon(entry, size);
        return _thumbnails.CanProvide(entry) ? new LocalThumbnailPresenter(entry, size, _thumbnails, fallback) : fallback;
    }

    private Control EntryFallbackIcon(LocalEntry entry, double size)
    {
        // The platform icon is preferred. Without one, a built-in icon is chosen from the
        // directory flag and the last extension without its dot. For example, "a.tar.gz" gives
        // "gz".
        var image = _icons.IconFor(entry.Path, entry.IsDirectory);
        if (image is not null)
        {
            return new Avalonia.Controls.Image { Source = image, Width = size, Height = size, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        }

        var ext = System.IO.Path.GetExtension(entry.Name).TrimStart('.');
        return new FileTypeIconView { IconName = FileTypeIcon.IconName(entry.IsDirectory, ext), Size = size, VerticalAlignment = VerticalAlignment.Center };
    }

    private Control ShortcutIcon(LocalShortcut shortcut, double size)
    {
        var image = _icons.IconForPath(shortcut.Path);
        if (image is not null)
        {
            return new Avalonia.Controls.Image { Source = image, Width = size, Height = size, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        }

        return new ColorIcon { AssetPath = SidebarIconPath(shortcut), Size = size, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// Hover tinting is skipped for selected entries, so the selection highlight stays. A tap
    /// passes the Ctrl or Meta and Shift state to the view model's Select.
    /// </summary>
    private void AttachEntryGestures(Border container, LocalEntry entry)
    {
        container.PointerEntered += (_, _) =>
        {
            if (!_vm.IsSelected(entry.Path)) container.Background = Brush("DORVIDOR.RowHoverBg");
        };
        container.PointerExited += (_, _) =>
        {
            if (!_vm.IsSelected(entry.Path)) container.Background = Brushes.Transparent;
        };
        container.Tapped += (_, args) => _vm.Select(entry.Path, HasCtrl(args.KeyModifiers), HasShift(args.KeyModifiers));
        // Only directories react to a double tap, by opening them. Files keep whatever selection
        // the taps made.
        container.DoubleTapped += (_, args) =>
        {
            if (!entry.IsDirectory) return;
            args.Handled = true;
            RunVmOperation(() => _vm.OpenAsync(entry.Path));
        };
    }

    /// <summary>
    /// Starts the operation without awaiting it, so UI event handlers stay synchronous.
    /// </summary>
    private static void RunVmOperation(Func<Task> operation)
    {
        _ = ObserveVmOperationAsync(operation);
    }

    /// <summary>
    /// Every exception, cancellation included, is caught here, so no error escapes a
    /// fire-and-forget call. The view model reports problems through its own properties such as
    /// ErrorMessage.
    /// </summary>
    private static async Task ObserveVmOperationAsync(Func<Task> operation)
    {
        try
        {
            await operation().ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Meta counts the same as Control for multi-select and select-all.
    /// </summary>
    private static bool HasCtrl(KeyModifiers modifiers) =>
        (modifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;

    private static bool HasShift(KeyModifiers modifiers) =>
        (modifiers & KeyModifiers.Shift) != 0;

    private void OnSelectAllKeyDown(object? sender, KeyEventArgs args)
    {
        // Reacts only to plain Ctrl+A or Meta+A. Adding Shift or Alt lets the key pass through.
        if (args.Key != Key.A || !HasCtrl(args.KeyModifiers)
            || HasShift(args.KeyModifiers)
            || (args.KeyModifiers & KeyModifiers.Alt) != 0)
        {
            return;
        }
        // When a text box has focus, Ctrl+A is left to the text box to select its own text.
        if (FocusManager?.GetFocusedElement() is TextBox)
        {
            return;
        }

        _vm.SelectAll();
        args.Handled = true;
    }

    /// <summary>
    /// Repaints selection backgrounds in place without rebuilding items. Only realized containers
    /// exist, so off-screen rows pick up the state when they are built.
    /// </summary>
    private void RefreshSelectionVisuals()
    {
        foreach (var container in _list.GetRealizedContainers())
        {
            foreach (var border in container.GetVisualDescendants().OfType<Border>())
            {
                if (border.Tag is not string path)
                {
                    continue;
                }

                border.Background = _vm.IsSelected(path) ? Brush("DORVIDOR.ActiveBg") : Brushes.Transparent;
            }
        }
    }

    /// <summary>
    /// Returns true only when the column count changed, which lets callers skip needless rebuilds.
    /// </summary>
    private bool UpdateGridColumns()
    {
        var columns = GridColumnsFor(_list.Bounds.Width);
        if (columns == _gridColumns)
        {
            return false;
        }

        _gridColumns = columns;
        return true;
    }

    internal static int GridColumnsFor(double width)
    {
        // Each cell is 116 pixels. For example, a width of 500 gives (int)(500/116) = 4 columns,
        // and a width of 100 or less is clamped to 1.
        const double cellWidth = 108 + 4 * 2;
        return width <= 0 ? 1 : Math.Max(1, (int)(width / cellWidth));
    }

    // --- Helpers --------------------------------------------------------

    private void Configure(Button button, ClientIconAsset asset, string tip, Action action)
    {
        button.Content = new ClientIcon { Asset = asset, Size = 16, Foreground = Brush("DORVIDOR.IconBtn") };
        button.Background = Brushes.Transparent;
        button.BorderThickness = new Thickness(0);
        button.Width = 28;
        button.Height = 28;
        button.CornerRadius = new CornerRadius(6);
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        button.Cursor = new Cursor(StandardCursorType.Hand);
        button.LocTip(tip);
        button.Click += (_, _) => action();
    }

    private TextBlock Meta(string text) => new()
    {
        Text = text,
        FontSize = 11,
        Foreground = Brush("DORVIDOR.Meta"),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private Border Divider(int row)
    {
        var divider = new Border { Background = Brush("DORVIDOR.Divider") };
        Grid.SetRow(divider, row);
        return divider;
    }

    /// <summary>
    /// Looks up the key in this window's resources for the current theme variant. If the key is
    /// missing or is not a brush, it uses gray.
    /// </summary>
    private IBrush Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is IBrush brush
            ? brush
            : Brushes.Gray;

    /// <summary>
    /// Non-solid brushes and missing keys both give gray. The marquee band uses this color with its
    /// own opacity.
    /// </summary>
    private Color BrushColor(string key) => Brush(key) is ISolidColorBrush solid ? solid.Color : Colors.Gray;
}
