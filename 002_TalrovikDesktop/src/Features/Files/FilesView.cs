/*
 * Connects the files pane to its view model and, when present, a multi-pane workspace. Assigning
 * Workspace rebuilds the top bar, the content and the detail sidebar. PaneIndex finds this pane's
 * view model among the workspace models, so sidebar expansion is read and written per pane. The
 * constructor adds tunnel-phase key and pointer handlers and root drag-and-drop handlers. A drag
 * shows either a move overlay for a decoded crumb drag or a copy overlay for local files. The drop
 * then requests a move or starts an upload. Keys are resolved through FileKeyBindings against a
 * context snapshot; pane cycling goes to the workspace host and every other action goes to
 * Execute.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Win32;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Messaging;
using Talrovik.Desktop.Features.Cloud;
using Talrovik.Desktop.Features.Files.Virtualization;
using Talrovik.Desktop.Features.Settings;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

public partial class FilesView : UserControl
{
    internal const double ListRowHeight = 48.0;
    private const double MarqueeThreshold = 10.0;
    private const double GridCellMinWidth = 108.0;
    private const double GridCellMaxWidth = 140.0;
    private const double GridSpacing = 8.0;
    /// <summary>
    /// Grid cells keep an 8:7 height-to-width ratio at the maximum width, so 140 * 8 / 7 gives 160.
    /// </summary>
    internal const double GridCellHeight = GridCellMaxWidth * 8.0 / 7.0;

    internal const string CrumbDragPrefix = "talrovik-move:";
    private FilesViewModel _vm;
    private bool _loadTriggered;
    private FileDetailSidebar _detailSidebar;
    private Button _headerDetailExpandButton;
    private FilesWorkspaceViewModel _workspace;
    private HorizontalDragScroll _shortcutDrag;
    private FilesClipboardState _subscribedClipboard;
    private readonly ShortcutStore _shortcuts = new();
    private readonly ViewModelSubscription _vmSubscription;
    private bool _shortcutsConfigured;
    private TextBox _searchBox;
    private Button _uploadButton;
    private Button _searchClearButton;
    private readonly Dictionary<string, Border> _rowVisuals = new();
    private readonly Dictionary<string, Border> _checkboxVisuals = new();
    private string? _internalFolderDropTargetId;
    private readonly Dictionary<string, Control> _thumbVisuals = new();
    private readonly Dictionary<string, Border> _rowActionBackdrops = new();
    private Border? _pinnedRowActions;
    private ScrollViewer _contentScroll;
    private Panel _contentSpace;
    private Panel _contentLines;
    private Grid _listRoot;
    private Control? _listHeader;
    private bool _listHeaderRefreshQueued;
    private VirtualWindow _window;
    private readonly List<List<string>> _windowLineIds = new();
    private double _contentViewport;
    private double _contentOffset;
    private readonly Dictionary<FilesView.DirectoryScrollKey, double> _directoryScrollOffsets = new();
    private FilesView.DirectoryScrollKey? _activeScrollKey;
    private FilesView.DirectoryScrollKey? _pendingRestoreKey;
    private FilesView.DirectoryScrollKey? _frozenScrollKey;
    private double _pendingRestoreOffset;
    private DispatcherTimer? _settledRestoreTimer;
    private FilesViewModel _scrollCaptureOwner;
    private Thickness _contentPadding;
    private IReadOnlyList<FileItem> _lastItems;
    private int _contentBranch;
    private readonly Dictionary<string, MarqueeRect> _gridCellFrames = new();
    private Panel _marqueeSpace;
    private Rectangle _marqueeVisual;
    private Point _marqueeStart;
    private bool _marqueePressed;
    private bool _marqueeActive;
    private IReadOnlySet<string> _marqueeBase;
    private IReadOnlySet<string> _marqueePreview;
    private Point _marqueePointer;
    private readonly DragThresholdGate _rowDragGate = new();
    /// <summary>
    /// Static, so this one value is shared by every FilesView instance rather than kept per pane.
    /// </summary>
    private static int _rowDragStartedForGesture;
    internal PointerPressedEventArgs? _rowDragPointerPressed;
    private DispatcherTimer? _marqueeScrollTimer;
    private int _gridColumns;
    /// <summary>
    /// Fallback clipboard that Clipboard returns while no view model is attached.
    /// </summary>
    private readonly FilesClipboardState _detachedClipboard = new();
    private TopLevel? _topLevel;
    private const double CrumbFontSize = 13.0;
    private const double CrumbMaxNameWidth = 150.0;
    private const double CrumbSeparatorWidth = 27.0;
    private double _lastCrumbAvailableWidth;
    private Avalonia.Controls.Flyout menuButtonFlyoutHost;
    private Border? _searchCapsule;
    private bool _searchHistoryOpen;
    private RecentTargetFolders _recentTargetFolders;
    private FolderPickerPreferences _folderPickerPreferences;
    private AddCloudTaskSheetViewModel? _cloudAddSheetVm;
    private CloudDownloadViewModel? _cloudAddHostVm;
    private const double ConfirmCardWidth = 340.0;
    private const double WideConfirmCardWidth = 400.0;
    private IMessenger? _menuMessenger;
    private BackgroundExtractCoordinator _backgroundExtract;
    internal const int BatchRenameMaxItems = 1150;
    private const int FamilyShareWarnMaxRounds = 3;

    private static Action<object>? vbf;

    internal FilesWorkspaceView? WorkspaceHost { get; set; }

    /// <summary>
    /// The reference-equality guard skips all three rebuilds when the same workspace instance is
    /// assigned again.
    /// </summary>
    internal FilesWorkspaceViewModel? Workspace
    {
        get => _workspace;
        set
        {
            if (ReferenceEquals(_workspace, value)) return;
            _workspace = value;
            RebuildTopBar();
            RebuildContent();
            RefreshDetailSidebar();
        }
    }

    /// <summary>
    /// Linear reference search of the workspace models; with models [a, b] and this pane's view
    /// model b, the result is 1. It yields -1 when there is no workspace, no view model, or the
    /// view model is not in the list.
    /// </summary>
    int PaneIndex
    {
        get
        {
            var workspace = Workspace;
            var vm = Vm;
            if (workspace is null || vm is null) return -1;
            for (int i = 0; i < workspace.Models.Count; i++)
                if (ReferenceEquals(workspace.Models[i], vm)) return i;
            return -1;
        }
    }

    bool IsDetailSidebarExpanded
    {
        get
        {
            var workspace = Workspace;
            return workspace is not null && workspace.IsDetailSidebarExpanded(PaneIndex);
        }
    }

    /// <summary>
    /// The expand entry is offered only when this pane was found in a workspace and its sidebar is
    /// currently collapsed.
    /// </summary>
    bool ShowsDetailExpandEntry =>
        Workspace is not null && PaneIndex >= 0 && !IsDetailSidebarExpanded;

    /// <summary>
    /// The sidebar is built lazily on first expansion and discarded on collapse, so a later
    /// expansion builds a fresh instance. The divider always follows the host's visibility.
    /// </summary>
    internal void RefreshDetailSidebar()
    {
        bool expanded = IsDetailSidebarExpanded && Vm is not null;
        if (expanded)
        {
            if (_detailSidebar is null)
            {
                _detailSidebar = BuildDetailSidebar();
                DetailSidebarHost.Children.Add(_detailSidebar);
            }
        }
        else if (_detailSidebar is not null)
        {
            DetailSidebarHost.Children.Remove(_detailSidebar);
            _detailSidebar = null;
        }
        DetailSidebarHost.IsVisible = expanded;
        DetailSidebarDivider.IsVisible = expanded;

        bool showExpand = ShowsDetailExpandEntry;
        if (_headerDetailExpandButton is not null)
            _headerDetailExpandButton.IsVisible = showExpand;
        // Besides the header button, an in-content expand entry appears only outside list mode or
        // when the list is empty. For example, list mode with 3 items hides it and leaves only the
        // header button.
        bool entryVisible = showExpand && Vm is { } vm
            && (vm.ViewMode != FilesViewModel.FileViewMode.List || vm.Items.Count == 0);
        // Clearing before re-adding keeps repeated refreshes from stacking more than one button.
        DetailExpandHost.Children.Clear();
        DetailExpandHost.IsVisible = entryVisible;
        if (entryVisible) DetailExpandHost.Children.Add(BuildDetailExpandButton());
    }

    /// <summary>
    /// Each callback reads Vm at the moment it runs, so it acts on whichever view model is current
    /// then. With no view model it does nothing, and the duplicate search returns an
    /// already-completed task.
    /// </summary>
    FileDetailSidebar BuildDetailSidebar() => new FileDetailSidebar
    {
        OnCollapse = () => SetDetailSidebarExpanded(false),
        OnRename = item =>
        {
            if (Vm is { } vm) ShowRenameDialog(vm, item);
        },
        OnEditTags = item =>
        {
            if (Vm is { } vm) ShowLabelDialog(vm, new List<FileItem> { item });
        },
        OnEditCover = item =>
        {
            if (Vm is { } vm) ShowCoverPicker(vm, item);
        },
        OnFindDuplicatesAsync = item =>
            Vm is { } vm ? FindDuplicateFilesAsync(vm, item) : Task.CompletedTask
    };

    Button BuildDetailExpandButton()
    {
        var button = FileDetailSidebar.BuildToggle(this, expanded: false, onToggle: () => SetDetailSidebarExpanded(true));
        button.VerticalAlignment = VerticalAlignment.Center;
        return button;
    }

    /// <summary>
    /// Does nothing when there is no workspace or this pane's view model is not among its models.
    /// </summary>
    void SetDetailSidebarExpanded(bool expanded)
    {
        if (Workspace is { } workspace) { int index = PaneIndex; if (index >= 0) workspace.SetDetailSidebarExpanded(index, expanded); }
    }

    /// <summary>
    /// When false, OnRootKeyDown ignores every key, leaving global commands to another handler.
    /// </summary>
    internal bool HandlesGlobalCommands { get; set; } = true;

    internal void RefreshWorkspaceChrome() => RebuildTopBar();

    internal ScrollViewer ContentScrollForTests => _contentScroll;

    internal IReadOnlyDictionary<string, MarqueeRect> GridCellFramesForTests => _gridCellFrames;

    /// <summary>
    /// Settable delegate that defaults to DragDrop.DoDragDropAsync, so the drag-start call can be
    /// substituted.
    /// </summary>
    internal Func<PointerPressedEventArgs, IDataTransfer, DragDropEffects, Task<DragDropEffects>> StartRowDragAsync { get; set; } =
        static (args, transfer, effects) => DragDrop.DoDragDropAsync(args, transfer, effects);

    /// <summary>
    /// Prefers the shared clipboard from the view model's environment and falls back to the
    /// detached one.
    /// </summary>
    FilesClipboardState Clipboard => Vm?.Environment.Clipboard ?? _detachedClipboard;

    public FilesView()
    {
        _vmSubscription = new ViewModelSubscription(OnViewModelPropertyChanged);
        _shortcuts.MutationFailed = ReportShortcutFailure;

        InitializeComponent();
        // A theme variant change rebuilds the whole control so that brushes looked up in code are
        // fetched again.
        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, RebuildAll);
        // Focus is required for the control itself to receive key events.
        Focusable = true;
        // Tunnel routing lets the root see key presses and pointer presses before child controls
        // can handle them.
        AddHandler(KeyDownEvent, OnRootKeyDown, RoutingStrategies.Tunnel);
        AddHandler(PointerPressedEvent, OnRootPointerPressed, RoutingStrategies.Tunnel);
        DragDrop.SetAllowDrop(this, true);
        // Direct plus Bubble catches drags on the control and drags bubbling up from children.
        // Because inner handlers run first, the Handled checks let an inner drop target win.
        AddHandler(DragDrop.DragOverEvent, OnRootDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragLeaveEvent, OnRootDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnRootDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    /// <summary>
    /// A missing file list counts as empty, and entries without a local file-system path are
    /// dropped.
    /// </summary>
    static List<string> LocalPathsOf(DragEventArgs args) =>
        [.. (args.DataTransfer.TryGetFiles() ?? [])
            .Select(item => item.TryGetLocalPath())
            .Where(path => !string.IsNullOrEmpty(path))
            .Select(path => path!)];

    /// <summary>
    /// The internal move branch is taken only when the view model accepts internal moves, a
    /// workspace exists, the text decodes as a crumb drag, and at least one source directory
    /// differs from the current one. A drag whose items all come from the current folder falls
    /// through to the local-file check, and a text-only drag then shows nothing.
    /// </summary>
    void OnRootDragOver(object? sender, DragEventArgs args)
    {
        if (!args.Handled && Vm is { CanAcceptInternalMoveDrop: true } vm
            && Workspace is not null
            && DecodeCrumbDrag(args.DataTransfer.TryGetText()) is { } drag
            && !drag.SourceDirectoryIds.All(id => id == vm.CurrentDirectoryId))
        {
            args.DragEffects = DragDropEffects.Move;
            args.Handled = true;
            ShowInternalMoveOverlay(drag.Ids.Count, vm.CurrentFolderName);
        }
        else if (args.Handled is false && Vm is not null && LocalPathsOf(args).Count > 0)
        {
            args.DragEffects = DragDropEffects.Copy;
            ShowDropOverlay(true);
        }
    }
    void OnRootDragLeave(object? sender, RoutedEventArgs args) => ShowDropOverlay(false);
    /// <summary>
    /// The overlay is hidden first, so it disappears even when the drop is ignored.
    /// </summary>
    void OnRootDrop(object? sender, DragEventArgs args)
    {
        ShowDropOverlay(false);
        if (args.Handled || Vm is not { } vm) return;
        if (Workspace is not null && vm.CanAcceptInternalMoveDrop
            && DecodeCrumbDrag(args.DataTransfer.TryGetText()) is { } drag
            && !drag.SourceDirectoryIds.All(id => id == vm.CurrentDirectoryId))
        {
            args.Handled = true;
            // The move targets the current directory and passes the source directories along with
            // the ids.
            vm.RequestMoveToPath(drag.Ids, vm.CurrentDirectoryId, vm.CurrentFolderName, drag.SourceDirectoryIds);
            return;
        }
        var paths = LocalPathsOf(args);
        if (paths.Count == 0) return;
        args.Handled = true;
        // Pins the transfer animation origin at the upload button's centre; an 80 by 32 button
        // gives (40, 16).
        if (_uploadButton is { } up)
            vm.Environment.PinTransferFlyOrigin?.Invoke(up, new Point(up.Bounds.Width / 2, up.Bounds.Height / 2));
        SubmitUploadAsync(vm, paths);
    }

    /// <summary>
    /// The overlay content is rebuilt on every show, and hiding clears the child. A show request
    /// without a view model leaves the overlay as it was.
    /// </summary>
    void ShowDropOverlay(bool visible)
    {
        if (!visible) { DropOverlayHost.IsVisible = false; DropOverlayHost.Child = null; return; }
        if (Vm is not { } vm) return;
        var tip = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        tip.Children.Add(new ClientIcon { Asset = ClientIconAsset.UploadCloud, Size = ListRowHeight, Foreground = Brush("X115.Brand"), HorizontalAlignment = HorizontalAlignment.Center });
        tip.Children.Add(new TextBlock { Text = L.F("释放即可上传到「{0}」", vm.CurrentFolderName), FontSize = 15, FontWeight = FontWeight.Medium, Foreground = Brush("X115.TextMain"), HorizontalAlignment = HorizontalAlignment.Center });
        var pill = new Border { Child = tip, Background = Brush("X115.SurfaceElevated"), CornerRadius = new CornerRadius(14), Padding = new Thickness(28), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, BoxShadow = BoxShadows.Parse("0 4 16 0 #1F000000") };
        // Tints the drop area with the brand colour at 6% opacity.
        DropOverlayHost.Background = new SolidColorBrush(((ISolidColorBrush)Brush("X115.Brand")).Color, 0.06);
        DropOverlayHost.CornerRadius = new CornerRadius(12); DropOverlayHost.BorderBrush = Brush("X115.Brand"); DropOverlayHost.BorderThickness = new Thickness(2);
        DropOverlayHost.Child = pill; DropOverlayHost.IsVisible = true;
    }

    /// <summary>
    /// Reuses the drop overlay's frame and swaps its content for a move icon and message.
    /// </summary>
    void ShowInternalMoveOverlay(int count, string targetName)
    {
        ShowDropOverlay(true);
        // The pattern only matches the structure ShowDropOverlay builds. When that call showed
        // nothing because no view model is attached, the text is left unchanged.
        if (DropOverlayHost.Child is Border { Child: StackPanel tip })
        {
            tip.Children.Clear();
            tip.Children.Add(Icon(ClientIconAsset.Move, ListRowHeight, "X115.Brand"));
            tip.Children.Add(new TextBlock { Text = L.F("移动{0}个文件到 {1}", count, targetName), FontSize = 15, FontWeight = FontWeight.Medium, Foreground = Brush("X115.TextMain"), HorizontalAlignment = HorizontalAlignment.Center });
        }
    }

    /// <summary>
    /// Asking for visibility without a view model hides the overlay instead.
    /// </summary>
    internal void SetWorkspaceInternalMoveTarget(bool visible, int count)
    {
        if (visible && Vm is { } vm) ShowInternalMoveOverlay(count, vm.CurrentFolderName);
        else ShowDropOverlay(false);
    }

    FilesViewModel? Vm => _vm;

    /// <summary>
    /// Snapshot of which hosts are open and what has focus. The last flag lets bindings tell typing
    /// inside a text box apart from pane shortcuts.
    /// </summary>
    FileKeyContext KeyContextFor(object? source) => new(
        OverlayHost.IsVisible,
        _searchBox?.IsFocused == true,
        SheetHost.IsVisible || DialogHost.IsVisible,
        Vm?.ViewMode == FilesViewModel.FileViewMode.Grid,
        source is TextBox);

    /// <summary>
    /// Escape closes the dialog before the sheet, one per press, and stays unhandled when neither
    /// is open.
    /// </summary>
    void OnTopLevelKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Handled || args.Key != Key.Escape) return;
        if (DialogHost.IsVisible) CloseDialog();
        else if (SheetHost.IsVisible) CloseSheet();
        else return;
        args.Handled = true;
    }
    /// <summary>
    /// Keys are ignored while a sheet or dialog is open, and unresolved keys continue routing
    /// untouched.
    /// </summary>
    void OnRootKeyDown(object? sender, KeyEventArgs args)
    {
        if (!HandlesGlobalCommands) return;
        if (SheetHost.IsVisible || DialogHost.IsVisible) return;
        var resolved = FileKeyBindings.Resolve(args.Key, args.KeyModifiers, KeyContextFor(args.Source));
        if (!resolved.Handled) return;
        if (resolved.Action == FileShortcutAction.CycleActivePane)
        {
            // Extend reverses the cycle direction. If the host cannot cycle, the key stays
            // unhandled for other handlers.
            if (WorkspaceHost?.TryCycleActivePane(resolved.Extend ? -1 : 1) != true) return;
            args.Handled = true;
            return;
        }
        // Marked handled before Execute runs, so the key stops routing even if the action itself
        // has no effect.
        args.Handled = true;
        Execute(resolved.Action, resolved.Extend);
    }
}
