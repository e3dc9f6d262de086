/*
 * Shows a small floating card that takes local file drops and passes their paths to an upload
 * callback. When nothing is being dropped, the card shows either a drag prompt or one row for each
 * active upload or download direction, with its speed and progress. RebuildStatus rebuilds the
 * card's contents from scratch whenever the model raises PropertyChanged, the language changes or
 * the drop highlight flips. Card height, corner radius and window height follow the number of
 * visible lines through FloatingBallMetrics. A context menu sends its entries to init-only
 * callbacks and refreshes its state each time it opens. Dispose detaches the view from the model
 * and from the shared localization instance.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// Compact drag-and-drop upload prompt that also shows the active transfer lines.
/// </summary>
internal sealed class FloatingUploadBallView : UserControl, IDisposable
{
  internal const string LogoAssetPath = "Client/public/ball_115_icon";
  internal const double CardWidth = 164.4;
  internal const double CardHeight = 38.7;
  internal const double LogoSize = 33.0;
  internal const double PromptFontSize = 14;
  // Prompts of 12 or more characters use the smaller size.
  internal const double CompactPromptFontSize = 12.6;
  internal const double PromptRightInset = 9;
  internal const double ActivityFontSize = 9.6;
  // Activity labels of 16 or more characters use the smaller size.
  internal const double CompactActivityFontSize = 8.4;
  /// <summary>
  /// Together with the 24-wide logo box, the 6.3 spacing and 6.3 padding on each side, this sums to
  /// CardWidth: 24 + 6.3 + 121.5 + 12.6 = 164.4.
  /// </summary>
  internal const double StatusWidth = 121.50000000000001;
  internal const double ProgressBarHeight = 2.4;
  internal const string ProgressFillName = "FloatingUploadBallProgressFill";

  private static readonly IBrush Brand = new SolidColorBrush(Color.FromRgb(0x27, 0x77, 0xF8));
  private static readonly IBrush Activity = new SolidColorBrush(Color.FromRgb(0x17, 0x6C, 0xE5));
  private static readonly IBrush IdleBackground = Brushes.White;
  private static readonly IBrush DropBackground = new SolidColorBrush(Color.FromRgb(0xF2, 0xF7, 0xFF));

  /// <summary>
  /// Supplies the line count, direction flags, speeds, statuses and progress that each rebuild
  /// reads.
  /// </summary>
  private readonly FloatingUploadBallModel _model;
  private readonly Border _card;
  private readonly ScaleTransform _cardScale;
  private readonly StackPanel _status;
  private readonly MenuItem _openMainWindow;
  private readonly MenuItem _hideMainWindow;
  private readonly MenuItem _startAll;
  private readonly MenuItem _pauseAll;
  private readonly MenuItem _uploadTargetInfo;
  private readonly MiddleEllipsisTextBlock _uploadTargetText;
  // The Mac menu's target line, capped so a deep path truncates visibly.
  internal const double UploadTargetMenuMaxWidth = 240;
  private readonly MenuItem _changeUploadTarget;
  private readonly MenuItem _hideSession;
  private readonly MenuItem _hidePermanently;
  private readonly MenuItem _quit;
  /// <summary>
  /// True while a drag carrying local files is over the card; it drives the highlight and makes
  /// RebuildStatus show the release prompt instead of activity rows.
  /// </summary>
  private bool _isDropTargeted;
  private bool _disposed;

  public FloatingUploadBallView(FloatingUploadBallModel model)
  {
    ArgumentNullException.ThrowIfNull(model);
    _model = model;

    // The window width is the card width plus its 3.6 margin on both sides: 164.4 + 7.2 = 171.6.
    // The height starts at the zero-line value and ApplyLines changes it later.
    Width = 171.6;
    Height = FloatingBallMetrics.WindowHeightFor(0);

    // One width for the pre-start prompt and both activity lines keeps the
    // logo's position identical across states.
    _status = new StackPanel
    {
      Width = StatusWidth,
      Spacing = 2.9,
      VerticalAlignment = VerticalAlignment.Center,
    };

    // The box is 24 wide but holds a logo of size 33; with clipping off, the logo spills past the
    // box edges and is moved 4.2 down.
    Border logoBox = new()
    {
      Width = 24,
      Height = CardHeight,
      ClipToBounds = false,
      Child = new ColorIcon
      {
        Name = "FloatingUploadBallLogo",
        AssetPath = LogoAssetPath,
        Size = LogoSize,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        RenderTransform = new TranslateTransform(0, 4.2),
      },
    };

    // The children are not hit-testable, so pointer and drag input lands on the card itself, which
    // owns the drop handlers and the context menu.
    StackPanel content = new()
    {
      Orientation = Orientation.Horizontal,
      Spacing = 6.3,
      VerticalAlignment = VerticalAlignment.Center,
      IsHitTestVisible = false,
      Children = { logoBox, _status },
    };

    // Both axes have a transition, so the scale changes made in SetDropTargeted animate over 160
    // ms with a cubic ease-out instead of jumping.
    _cardScale = new ScaleTransform(1, 1)
    {
      Transitions = new Transitions
      {
        new DoubleTransition
        {
          Property = ScaleTransform.ScaleXProperty,
          Duration = TimeSpan.FromMilliseconds(160),
          Easing = new CubicEaseOut(),
        },
        new DoubleTransition
        {
          Property = ScaleTransform.ScaleYProperty,
          Duration = TimeSpan.FromMilliseconds(160),
          Easing = new CubicEaseOut(),
        },
      },
    };
    _card = new()
    {
      Name = "FloatingUploadBallCard",
      Width = CardWidth,
      Height = CardHeight,
      Margin = new Thickness(3.6),
      Padding = new Thickness(6.3, 0),
      CornerRadius = new CornerRadius(FloatingBallMetrics.CornerRadiusFor(0)),
      BorderThickness = new(0.73),
      Background = IdleBackground,
      BorderBrush = new SolidColorBrush(Color.FromArgb(0x40, 0x27, 0x77, 0xF8)),
      BoxShadow = BoxShadows.Parse("0 2.4 5.4 0 #291769D2"),
      RenderTransform = _cardScale,
      RenderTransformOrigin = RelativePoint.Center,
      Child = content,
    };

    // Each action lambda reads its callback property at click time. This matters because init
    // properties are assigned after the constructor body runs, so reading the property's value
    // here would capture null.
    _openMainWindow = MenuEntry(L.T("打开115生活"), ClientIconAsset.Window, () => OpenMainWindowRequested?.Invoke());
    _hideMainWindow = MenuEntry(L.T("隐藏主界面"), ClientIconAsset.SmallWindow, () => HideMainWindowRequested?.Invoke());
    _startAll = MenuEntry(L.T("开始全部任务"), ClientIconAsset.Play, () => StartAllRequested?.Invoke());
    _pauseAll = MenuEntry(L.T("暂停全部任务"), ClientIconAsset.Pause, () => PauseAllRequested?.Invoke());
    // The target line is informational only; its tooltip still shows while disabled.
    _uploadTargetText = new() { MaxWidth = UploadTargetMenuMaxWidth };
    _uploadTargetInfo = new()
    {
      IsEnabled = false,
      Header = _uploadTargetText,
    };
    ToolTip.SetShowOnDisabled(_uploadTargetInfo, true);
    _changeUploadTarget = MenuEntry(L.T("更改上传位置…"), ClientIconAsset.Folder, () => ChangeUploadTargetRequested?.Invoke());
    _hideSession = MenuEntry(L10n.Instance["FloatingBall_HideSession"], ClientIconAsset.Hidden, () => HideForSessionRequested?.Invoke());
    _hidePermanently = MenuEntry(L10n.Instance["FloatingBall_HidePermanently"], ClientIconAsset.No, () => HidePermanentlyRequested?.Invoke());
    _quit = MenuEntry(L.T("退出程序"), ClientIconAsset.PowerOff, () => QuitRequested?.Invoke());

    MenuFlyout menu = new();
    // Refreshing on Opening makes the open/hide choice and the target line reflect the state at
    // the moment the menu appears, not the state at construction.
    menu.Opening += (_, _) => RefreshMenuState();
    menu.Items.Add(_openMainWindow);
    menu.Items.Add(_hideMainWindow);
    menu.Items.Add(new Separator());
    menu.Items.Add(_uploadTargetInfo);
    menu.Items.Add(_changeUploadTarget);
    menu.Items.Add(new Separator());
    menu.Items.Add(_startAll);
    menu.Items.Add(_pauseAll);
    menu.Items.Add(new Separator());
    menu.Items.Add(_hideSession);
    menu.Items.Add(_hidePermanently);
    menu.Items.Add(new Separator());
    menu.Items.Add(_quit);
    _card.ContextFlyout = menu;
    Content = _card;

    // Every region of the prompt accepts local-file drops.
    DragDrop.SetAllowDrop(_card, true);
    _card.AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
    _card.AddHandler(DragDrop.DragLeaveEvent, OnDragLeave, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);
    _card.AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Bubble | RoutingStrategies.Tunnel);

    // Dispose removes both subscriptions; until then, the shared L10n.Instance keeps this view
    // reachable through its handler.
    _model.PropertyChanged += OnModelChanged;
    L10n.Instance.PropertyChanged += OnLanguageChanged;
    RebuildStatus();
  }

  /// <summary>
  /// Receives the dropped local paths, which are never an empty list; OnDrop does not await the
  /// returned task.
  /// </summary>
  public Func<IReadOnlyList<string>, Task>? UploadRequested { get; init; }

  public Action? HideForSessionRequested { get; init; }

  public Action? HidePermanentlyRequested { get; init; }

  public Action? QuitRequested { get; init; }

  /// <summary>
  /// When a callback is absent, the main window counts as off screen, so only the open entry shows,
  /// and the target falls back to the root's display path.
  /// </summary>
  internal void RefreshMenuState()
  {
    // Mac shows at most one of the pair: "Hide" while the main window is on
    // screen, otherwise "Open".
    bool onScreen = MainWindowOnScreen?.Invoke() ?? false;
    _hideMainWindow.IsVisible = onScreen;
    _openMainWindow.IsVisible = !onScreen;
    // The string is built once and used for both the ellipsized header and the tooltip, so the two
    // always match.
    string target = L.F("上传到：{0}", UploadTargetDisplay?.Invoke()
      ?? FloatingUploadTarget.DisplayPath(FloatingUploadTarget.Root));
    _uploadTargetText.FullText = target;
    // The (possibly middle-ellipsized) line can clip; the full one stays
    // discoverable on hover, like Mac's tooltip.
    ToolTip.SetTip(_uploadTargetInfo, target);
  }

  /// <summary>Whether the main window is currently shown; non-visible or absent counts as not on screen.</summary>
  public Func<bool>? MainWindowOnScreen { get; init; }

  public Action? OpenMainWindowRequested { get; init; }

  public Action? HideMainWindowRequested { get; init; }

  public Action? StartAllRequested { get; init; }

  public Action? PauseAllRequested { get; init; }

  public Action? ChangeUploadTargetRequested { get; init; }

  /// <summary>Displayed upload target for the menu's info line; falls back to the root path.</summary>
  public Func<string>? UploadTargetDisplay { get; init; }

  private static MenuItem MenuEntry(string title, ClientIconAsset asset, Action action)
  {
    // Each entry gets a 16-size icon and a plain string header, which is why OnLanguageChanged has
    // to reassign every header.
    MenuItem item = new()
    {
      Header = title,
      Icon = new ClientIcon
      {
        Asset = asset,
        Size = 16,
      },
    };
    item.Click += (_, _) => action();
    return item;
  }

  /// <summary>
  /// Collects the local file-system paths in the drag data. Items without a local path are skipped,
  /// and a null result from TryGetFiles becomes an empty list, so callers only need to test Count.
  /// </summary>
  private static List<string> LocalPathsOf(DragEventArgs args) => args.DataTransfer
    .TryGetFiles()
    ?.Select(static item => item.TryGetLocalPath())
    .Where(static path => !string.IsNullOrEmpty(path))
    .Cast<string>()
    .ToList() ?? [];

  /// <summary>
  /// Accepts the drag as a copy only when at least one local path is present; otherwise it reports
  /// no effect, leaves the event unhandled and clears the highlight.
  /// </summary>
  private void OnDragOver(object? sender, DragEventArgs e)
  {
    bool acceptsFiles = LocalPathsOf(e).Count > 0;
    e.DragEffects = acceptsFiles ? DragDropEffects.Copy : DragDropEffects.None;
    e.Handled = acceptsFiles;
    SetDropTargeted(acceptsFiles);
  }

  private void OnDragLeave(object? sender, RoutedEventArgs e) => SetDropTargeted(false);

  /// <summary>
  /// Paths are read before the highlight is cleared. With no local paths, the drop stays unhandled
  /// and nothing is passed on.
  /// </summary>
  private void OnDrop(object? sender, DragEventArgs e)
  {
    List<string> paths = LocalPathsOf(e);
    SetDropTargeted(false);
    if (paths.Count == 0) return;
    e.DragEffects = DragDropEffects.Copy;
    e.Handled = true;
    // The handler returns without waiting for the upload task. If UploadRequested is null, the
    // drop is still marked handled but nothing is uploaded.
    _ = UploadRequested?.Invoke(paths);
  }

  /// <summary>
  /// The guard matters because DragOver fires repeatedly while the pointer moves; without it, each
  /// event would reassign the brushes and shadow and rebuild the status panel.
  /// </summary>
  private void SetDropTargeted(bool targeted)
  {
    if (_isDropTargeted == targeted) return;
    _isDropTargeted = targeted;
    _card.Background = targeted ? DropBackground : IdleBackground;
    _card.BorderThickness = new(targeted ? 1.46 : 0.73);
    _card.BorderBrush = new SolidColorBrush(
      targeted ? Color.FromArgb(0xE6, 0x27, 0x77, 0xF8) : Color.FromArgb(0x40, 0x27, 0x77, 0xF8));
    _card.BoxShadow = BoxShadows.Parse(targeted
      ? "0 2.4 7.3 0 #3D1769D2"
      : "0 2.4 5.4 0 #291769D2");
    // A factor of 1.025 grows the card by 2.5% around its center, so the 164.4 width becomes about
    // 168.5, animated by the 160 ms transition.
    _cardScale.ScaleX = targeted ? 1.025 : 1;
    _cardScale.ScaleY = targeted ? 1.025 : 1;
    // The rebuild swaps the panel to the release prompt and collapses the card to its zero-line
    // size while the drop is targeted.
    RebuildStatus();
  }

  private void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RebuildStatus();

  private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
  {
    // Menu items capture (not re-read) their headers, so the switch must
    // refetch them or the open UI keeps the previous language until the
    // model fires its next refresh.
    _openMainWindow.Header = L.T("打开115生活");
    _hideMainWindow.Header = L.T("隐藏主界面");
    _startAll.Header = L.T("开始全部任务");
    _pauseAll.Header = L.T("暂停全部任务");
    _changeUploadTarget.Header = L.T("更改上传位置…");
    _hideSession.Header = L10n.Instance["FloatingBall_HideSession"];
    _hidePermanently.Header = L10n.Instance["FloatingBall_HidePermanently"];
    _quit.Header = L.T("退出程序");
    _model.RefreshNow();
    RebuildStatus();
  }

  /// <summary>
  /// Every child is discarded and recreated on each call, so nothing in the panel keeps state
  /// between updates.
  /// </summary>
  private void RebuildStatus()
  {
    _status.Children.Clear();
    // The accessible name follows the same drop state as the visible prompt text.
    AutomationProperties.SetName(_card, L10n.Instance[_isDropTargeted ? "FloatingBall_ReleaseToUpload" : "FloatingBall_DragToUpload"]);
    // While a drop is targeted, the line count is forced to 0, so the card shrinks to prompt size
    // even if transfers are running.
    int lines = _isDropTargeted ? 0 : _model.ActiveLineCount;
    ApplyLines(lines);

    if (_isDropTargeted)
    {
      _status.Children.Add(StatusText(L10n.Instance["FloatingBall_ReleaseToUpload"], FontWeight.SemiBold));
      return;
    }

    if (lines > 0)
    {
      // Each active direction gets its own row.
      if (_model.ShowsUploadLine)
      {
        _status.Children.Add(ActivityLine(
          ClientIconAsset.ArrowUp,
          L.T("上传"),
          _model.UploadSpeed,
          _model.UploadStatus,
          L.T("上传中"),
          _model.UploadProgress));
      }

      if (_model.ShowsDownloadLine)
      {
        _status.Children.Add(ActivityLine(
          ClientIconAsset.ArrowDown,
          L.T("下载"),
          _model.DownloadSpeed,
          _model.DownloadStatus,
          L.T("下载中"),
          _model.DownloadProgress));
      }
    }
    else
    {
      _status.Children.Add(StatusText(L10n.Instance["FloatingBall_DragToUpload"], FontWeight.SemiBold));
    }
  }

  /// <summary>
  /// Card height, corner radius and window height all come from FloatingBallMetrics for the same
  /// count, so they stay in step. Activity rows are left-aligned, while the single prompt is
  /// centered.
  /// </summary>
  private void ApplyLines(int lines)
  {
    _card.Height = FloatingBallMetrics.CardHeightFor(lines);
    _card.CornerRadius = new(FloatingBallMetrics.CornerRadiusFor(lines));
    Height = FloatingBallMetrics.WindowHeightFor(lines);
    _status.HorizontalAlignment = lines > 0 ? HorizontalAlignment.Left : HorizontalAlignment.Center;
  }

  /// <summary>
  /// Font size and right inset depend on length: a 10-character prompt gets size 14 and a 9 inset,
  /// while a 12-character prompt gets 12.6 and no inset.
  /// </summary>
  private static TextBlock StatusText(string text, FontWeight weight)
  {
    TextBlock block = new()
    {
      Text = text,
      FontWeight = weight,
      Foreground = Brand,
      TextWrapping = TextWrapping.NoWrap,
      TextTrimming = TextTrimming.CharacterEllipsis,
      VerticalAlignment = VerticalAlignment.Center,
      TextAlignment = TextAlignment.Center,
      Margin = new Thickness(0, 0, PromptRightInsetFor(text), 0),
    };
    AppFontScale.SetFixed(block, TextElement.FontSizeProperty, PromptFontSizeFor(text));
    return block;
  }

  // One icon + speed row per active direction, with the percentage and a thin
  // progress bar under the row when progress is known.
  private static StackPanel ActivityLine(
    ClientIconAsset arrow,
    string direction,
    long speed,
    string status,
    string runningStatus,
    double? progress)
  {
    // The line counts as running when there is any speed, or when the status exactly (ordinal)
    // equals the direction's running label. For example, speed 0 with the running label shows the
    // direction plus "0B/s", while speed 0 with any other status shows that status alone.
    bool running = speed > 0 || string.Equals(status, runningStatus, StringComparison.Ordinal);
    string speedPart = speed > 0 ? Formatters.FormatSpeed(speed) : "0B/s";
    string label = running
      ? $"{direction} {speedPart}"
      : status ?? string.Empty;
    TextBlock speedText = new()
    {
      Text = label,
      FontWeight = FontWeight.Medium,
      Foreground = Activity,
      TextWrapping = TextWrapping.NoWrap,
      TextTrimming = TextTrimming.CharacterEllipsis,
      VerticalAlignment = VerticalAlignment.Center,
    };
    // The size is chosen from the label actually shown, not from the raw status, so a running
    // label and a status label are measured differently.
    AppFontScale.SetFixed(speedText, TextElement.FontSizeProperty, ActivityFontSizeFor(label));

    // The three columns hold the arrow icon, a stretching label that ellipsizes, and the optional
    // percentage sized to its text.
    Grid row = new()
    {
      ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
      Height = 12.6,
      ColumnSpacing = 1.92,
    };
    row.Children.Add(new ClientIcon
    {
      Asset = arrow,
      Size = 7.8,
      Foreground = Activity,
      VerticalAlignment = VerticalAlignment.Center,
    });
    Grid.SetColumn(speedText, 1);
    row.Children.Add(speedText);

    StackPanel lines = new() { Spacing = 1.9 };
    lines.Children.Add(row);
    // Null progress means no percentage and no bar, so the line is a single row.
    if (progress is { } fraction)
    {
      TextBlock percentText = new()
      {
        Text = PercentText(fraction),
        FontWeight = FontWeight.Medium,
        Foreground = Activity,
        TextWrapping = TextWrapping.NoWrap,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new(3, 0, 0, 0),
      };
      AppFontScale.SetFixed(percentText, TextElement.FontSizeProperty, ActivityFontSize);
      Grid.SetColumn(percentText, 2);
      row.Children.Add(percentText);
      lines.Children.Add(ProgressBar(fraction));
    }

    return lines;
  }

  // Truncates rather than rounds (59.9% -> 59%).
  internal static string PercentText(double fraction)
    => $"{(int)(Math.Clamp(fraction, 0, 1) * 100)}%";

  private static Panel ProgressBar(double fraction)
  {
    // Clamping keeps any input inside the track. For example, 1.3 fills the full 121.5, 0.5 gives
    // 60.75, and 0.01 gives 1.215, which is raised to the 2 floor.
    double clamped = Math.Clamp(fraction, 0, 1);
    // The accent fill spans the clamped progress fraction with a 2px floor.
    Border fill = new()
    {
      Name = ProgressFillName,
      Background = Activity,
      CornerRadius = new(ProgressBarHeight / 2),
      HorizontalAlignment = HorizontalAlignment.Left,
      Width = Math.Max(2, StatusWidth * clamped),
    };
    // The track is added first so the left-aligned fill draws on top of it; the track uses the
    // activity color at 16% opacity.
    Panel bar = new() { Height = ProgressBarHeight };
    bar.Children.Add(new Border
    {
      Background = new SolidColorBrush(Color.FromRgb(0x17, 0x6C, 0xE5), 0.16),
      CornerRadius = new(ProgressBarHeight / 2),
    });
    bar.Children.Add(fill);
    return bar;
  }

  internal static double ActivityFontSizeFor(string text)
    => text.Length >= 16 ? CompactActivityFontSize : ActivityFontSize;

  internal static double PromptFontSizeFor(string text)
    => IsLongPrompt(text) ? CompactPromptFontSize : PromptFontSize;

  internal static double PromptRightInsetFor(string text)
    => IsLongPrompt(text) ? 0 : PromptRightInset;

  /// <summary>
  /// Font size and inset both use this test, so they switch at the same 12-character threshold.
  /// </summary>
  private static bool IsLongPrompt(string text) => text.Length >= 12;

  /// <summary>
  /// Calling it repeatedly is harmless. It only detaches the model and localization handlers; the
  /// drag handlers and the menu stay in place.
  /// </summary>
  public void Dispose()
  {
    if (_disposed) return;
    _disposed = true;
    _model.PropertyChanged -= OnModelChanged;
    L10n.Instance.PropertyChanged -= OnLanguageChanged;
  }
}
