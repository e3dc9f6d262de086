/*
 * Shows the progress and outcome of an update check, and rebuilds the whole body of the window
 * from the view model's Phase and Download values. The production constructor creates the view
 * model and gives it two callbacks: one that closes this window and one that posts work to the UI
 * thread. It then subscribes to the view model's property changes and draws the first frame.
 * Opening the window starts the check with the window-lifetime token. Changes to Phase or Download
 * replace the controls in ContentHost and ButtonHost. Closing the window runs Dispose, which
 * unsubscribes, disposes the view model and cancels the token.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Zalbelor.Net.Update;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Update;

/// <summary>更新检查状态窗。</summary>
public partial class UpdateCheckWindow : Window, IDisposable
{
    /// <summary>
    /// The token passed to RunAsync, both on open and on retry. Dispose cancels it, so a check
    /// still running when the window closes is signalled to stop.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    /// <summary>
    /// Null only for the parameterless design-time constructor. Reads through Vm then throw, while
    /// OnOpened and Dispose test _vm directly and do nothing.
    /// </summary>
    private UpdateCheckViewModel? _vm;
    /// <summary>
    /// Makes Dispose idempotent. Without it, a second call would call Cancel on an already disposed
    /// CancellationTokenSource, which throws ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    public UpdateCheckWindow()
    {
        // Runs first through this(), so the host controls that Rebuild writes into exist before
        // the production constructor calls Rebuild.
        InitializeComponent();
    }

    public UpdateCheckWindow(
        IUpdateChecking checker,
        SettingsStore settings,
        IUpdatePackageDownloader? downloader = null,
        IUpdatePackageLauncher? launcher = null,
        IAppVersionInfo? versionInfo = null)
        : this()
    {
        // Downloader, launcher and version info may be null and are passed through unchanged; only
        // the checker and settings are required.
        ArgumentNullException.ThrowIfNull(checker);
        ArgumentNullException.ThrowIfNull(settings);

        // The close lambda lets the view model close this window, and the dispatcher lambda lets
        // it push updates from background work onto the UI thread.
        _vm = new UpdateCheckViewModel(
            checker,
            settings,
            downloader,
            launcher,
            versionInfo,
            () => Close(),
            action => Dispatcher.UIThread.Post(action));
        DataContext = _vm;
        // Subscribed before the first Rebuild, so no Phase or Download change after construction
        // is missed.
        _vm.PropertyChanged += OnViewModelPropertyChanged;

        // Brushes are looked up once, when each control is built, so existing controls would keep
        // the old theme's colours unless the tree is rebuilt.
        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, Rebuild);
        // Draws whatever Phase the view model starts in, before the window is opened.
        Rebuild();
    }

    /// <summary>
    /// Production-only access: on a design-time instance every builder that uses Vm throws
    /// InvalidOperationException.
    /// </summary>
    private UpdateCheckViewModel Vm =>
        _vm ?? throw new InvalidOperationException("UpdateCheckWindow 未经生产构造装配（设计时实例）");

    internal UpdateCheckViewModel ViewModel => Vm;

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // The returned task is not awaited; the check runs in the background and reports back
        // through property changes.
        _vm?.RunAsync(_lifetimeCts.Token);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Disposes before the base close handling, so the view model and token are released as
        // soon as the window closes, whether it was closed by a button, the view model callback or
        // the system.
        Dispose();
        base.OnClosed(e);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        if (_vm is { } vm)
        {
            vm.PropertyChanged -= OnViewModelPropertyChanged;
            vm.Dispose();
        }
        // Cancels before disposing the source, so work holding the token sees cancellation rather
        // than a disposed source.
        _lifetimeCts.Cancel();
        _lifetimeCts.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only Phase and Download trigger a rebuild. Values copied into controls at build time, such
    /// as the progress bar's Value or a button's enabled state, change only on the next rebuild.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(UpdateCheckViewModel.Phase) or nameof(UpdateCheckViewModel.Download))
        {
            Rebuild();
        }
    }

    // ── 渲染 ────────────────────

    private IBrush Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var resource) && resource is IBrush brush
            ? brush
            : Brushes.Gray;

    /// <summary>
    /// Builds a bare, vertically centred TextBlock with the given text. Callers chain Loc or
    /// LocText to localise it.
    /// </summary>
    private TextBlock Text(
        string text,
        double size,
        string colorKey,
        FontWeight weight = FontWeight.Normal,
        bool wrap = false,
        TextAlignment align = TextAlignment.Left) => new()
        {
            Text = text,
            FontSize = size,
            Foreground = Brush(colorKey),
            FontWeight = weight,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextAlignment = align,
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>
    /// A disabled primary button is also drawn at half opacity, so the state is visible even though
    /// the background brush is unchanged.
    /// </summary>
    private Button PrimaryButton(string title, Action action, bool enabled = true)
    {
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                Foreground = Brush("X115.OnBrand"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }.Loc(),
            Height = 40,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brush("X115.Brand"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand),
            IsEnabled = enabled,
            Opacity = enabled ? 1 : 0.5,
        };
        // Every rebuild creates new buttons with new handlers; the old ones are dropped with the
        // replaced subtree.
        button.Click += (_, _) => action();
        return button;
    }

    private Button SecondaryButton(string title, Action action)
    {
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = title,
                FontSize = 14,
                Foreground = Brush("X115.TextSub"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            }.Loc(),
            Height = 40,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Brush("X115.BtnHoverBg"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Columns "*,10,*" give two equal-width buttons with a fixed 10-pixel gap in an empty middle
    /// column.
    /// </summary>
    private static Grid ButtonPair(Control left, Control right)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,10,*"),
        };
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Zero padding and zero minimum size let the button shrink to its text, so it looks like a
    /// link.
    /// </summary>
    private Button PlainTextButton(string title, double size, string colorKey, Action action)
    {
        var button = new Button
        {
            Content = Text(title, size, colorKey).Loc(),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Click += (_, _) => action();
        return button;
    }

    // ── 内容与按钮（每轮完整重建）──────

    private void Rebuild()
    {
        // Both hosts are replaced wholesale on every call, so any state held in the previous
        // controls is discarded.
        ContentHost.Child = BuildContent();
        ButtonHost.Child = BuildButtons();
    }

    /// <summary>
    /// An unmatched Phase renders an empty panel. In the failed branch a null FailureMessage
    /// becomes an empty string before it is passed to L.T.
    /// </summary>
    private Panel BuildContent() =>
        Vm.Phase switch
        {
            UpdateCheckViewModel.UpdatePhase.Checking => BuildCheckingBlock(),
            UpdateCheckViewModel.UpdatePhase.UpToDate => StatusBlock(
                ClientIconAsset.CheckCircle,
                "X115.Success",
                "已是最新版本",
                () => Vm.UpToDateSubtitle),
            UpdateCheckViewModel.UpdatePhase.Failed => StatusBlock(
                ClientIconAsset.StatusWarningLine,
                "X115.Star",
                "检查失败",
                () => L.T(Vm.FailureMessage ?? "")),
            UpdateCheckViewModel.UpdatePhase.Available => BuildAvailableBlock(),
            _ => new Panel(),
        };

    /// <summary>
    /// The spinner is named so it can be located by name in the visual tree.
    /// </summary>
    private StackPanel BuildCheckingBlock()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var spinner = LoadingSpinner.Regular();
        spinner.Name = "CheckingSpinner";
        spinner.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(spinner);
        panel.Children.Add(Text("正在检查更新…", 13, "X115.TextSub").Loc());
        return panel;
    }

    /// <summary>
    /// The subtitle is passed as a function rather than a string, so LocText can read the current
    /// value instead of a copy taken at build time.
    /// </summary>
    private StackPanel StatusBlock(ClientIconAsset icon, string colorKey, string title, Func<string> subtitle)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        panel.Children.Add(new ClientIcon
        {
            Asset = icon,
            Size = 48,
            Foreground = Brush(colorKey),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        var titleBlock = Text(title, 17, "X115.TextMain", FontWeight.SemiBold).Loc();
        titleBlock.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(titleBlock);
        var subtitleBlock = Text(string.Empty, 12, "X115.TextSub", wrap: true, align: TextAlignment.Center)
            .LocText(subtitle);
        subtitleBlock.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(subtitleBlock);
        return panel;
    }

    /// <summary>
    /// Three rows: the header (Auto), the notes (*, so they take the remaining height and scroll)
    /// and the completion line (Auto). Rows 1 and 2 stay empty when their conditions are false.
    /// </summary>
    private Grid BuildAvailableBlock()
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
        };

        // 头部：品牌 logo，产品名 + 当前版本与紧迫标签
        var head = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        var headLogo = new ColorIcon
        {
            Name = "AvailableHeadLogo",
            AssetPath = "Win/update/product_logo",
            Size = 32,
            BitmapInterpolationMode = Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        Grid.SetColumn(headLogo, 0);
        head.Children.Add(headLogo);

        var topTexts = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 1,
        };
        topTexts.Children.Add(Text(string.Empty, 15, "X115.TextMain", FontWeight.SemiBold).LocText(() => Vm.AvailableTitle));
        topTexts.Children.Add(Text(string.Empty, 11, "X115.TextMuted").LocText(() => Vm.CurrentVersionLine));
        Grid.SetColumn(topTexts, 1);
        head.Children.Add(topTexts);

        // The badge goes in the third header column. A CornerRadius of 999 exceeds half of any
        // realistic height, which rounds both ends into a pill.
        if (Vm.IsUrgent)
        {
            var urgent = new Border
            {
                Background = Brush("X115U.StarSoft"),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = Text("建议尽快更新", 10, "X115.Star").Loc(),
            };
            Grid.SetColumn(urgent, 2);
            head.Children.Add(urgent);
        }

        Grid.SetRow(head, 0);
        grid.Children.Add(head);

        // 更新内容：可滚动
        if (Vm.HasNotes)
        {
            // The notes text is shown as given, without localisation. Disabling horizontal
            // scrolling forces the text to wrap to the window width.
            var scroller = new ScrollViewer
            {
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = new TextBlock
                {
                    Text = Vm.Notes,
                    FontSize = 12,
                    Foreground = Brush("X115.TextSub"),
                    TextWrapping = TextWrapping.Wrap,
                },
            };
            Grid.SetRow(scroller, 1);
            grid.Children.Add(scroller);
        }

        // Shown only once the download has finished, below the notes.
        if (Vm.IsDownloadDone)
        {
            var done = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Margin = new Thickness(0, 12, 0, 0),
            };
            done.Children.Add(new ClientIcon
            {
                Asset = ClientIconAsset.CheckCircle,
                Size = 12,
                Foreground = Brush("X115.Success"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            done.Children.Add(Text("下载完成，正在打开安装…", 12, "X115.Success").Loc());
            Grid.SetRow(done, 2);
            grid.Children.Add(done);
        }

        return grid;
    }

    /// <summary>
    /// Returns null for Checking and for any other unmatched phase, which leaves ButtonHost empty
    /// while the check runs.
    /// </summary>
    private Control? BuildButtons() =>
        Vm.Phase switch
        {
            UpdateCheckViewModel.UpdatePhase.Available => BuildAvailableButtons(),
            UpdateCheckViewModel.UpdatePhase.Failed => ButtonPair(
                SecondaryButton("关闭", CloseThroughViewModel),
                PrimaryButton("重试", () => Vm.RunAsync(_lifetimeCts.Token))),
            UpdateCheckViewModel.UpdatePhase.UpToDate => PrimaryButton("好", CloseThroughViewModel),
            _ => null,
        };

    /// <summary>
    /// The Failed pattern unpacks the state so its message reaches the failure view. Unmatched
    /// states produce an empty panel.
    /// </summary>
    private Control BuildAvailableButtons() =>
        Vm.Download switch
        {
            UpdateCheckViewModel.DownloadState.Idle => BuildIdleButtons(),
            UpdateCheckViewModel.DownloadState.Downloading => BuildDownloadingButtons(),
            UpdateCheckViewModel.DownloadState.Done => PrimaryButton("关闭", CloseThroughViewModel),
            UpdateCheckViewModel.DownloadState.Failed failed => BuildDownloadFailedButtons(failed.Message),
            _ => new Panel(),
        };

    private StackPanel BuildIdleButtons()
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
        // Whether the button is enabled is read from CanStartDownload once, at build time; it only
        // changes on a later rebuild.
        var download = PrimaryButton("下载更新", () => Vm.StartDownloadForCurrentInfo(), Vm.CanStartDownload);
        panel.Children.Add(ButtonPair(SecondaryButton("稍后", CloseThroughViewModel), download));

        // This sits under the button pair, centred and separated by its own margin plus the panel
        // spacing.
        var skip = PlainTextButton("跳过此版本", 12, "X115.TextMuted",
            () => Vm.SkipCurrentVersionCommand.Execute(null));
        skip.HorizontalAlignment = HorizontalAlignment.Center;
        skip.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(skip);
        return panel;
    }

    private StackPanel BuildDownloadingButtons()
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };

        // The range is 0 to 1, so DownloadProgress is a fraction: for example, 0.25 fills a
        // quarter of the bar.
        var bar = new ProgressBar
        {
            Name = "DownloadProgressBar",
            Minimum = 0,
            Maximum = 1,
            Value = Vm.DownloadProgress,
            Height = 4,
            MinWidth = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Foreground = Brush("X115.Brand"),
        };
        panel.Children.Add(bar);

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var progress = Text(string.Empty, 12, "X115.TextSub").LocText(() => Vm.DownloadProgressText);
        Grid.SetColumn(progress, 0);
        row.Children.Add(progress);
        // Cancelling goes through the view model's command. The buttons return to another set only
        // after it changes Download.
        var cancel = PlainTextButton("取消", 13, "X115.TextSub",
            () => Vm.CancelDownloadCommand.Execute(null));
        Grid.SetColumn(cancel, 1);
        row.Children.Add(cancel);
        panel.Children.Add(row);
        return panel;
    }

    /// <summary>
    /// The failure message is localised through L.T when it is displayed, like the check-failure
    /// subtitle.
    /// </summary>
    private StackPanel BuildDownloadFailedButtons(string message)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8 };
        panel.Children.Add(Text(string.Empty, 12, "X115.Star", wrap: true, align: TextAlignment.Center)
            .LocText(() => L.T(message)));
        panel.Children.Add(ButtonPair(
            SecondaryButton("关闭", CloseThroughViewModel),
            PrimaryButton("重试", () => Vm.StartDownloadForCurrentInfo(), Vm.CanStartDownload)));
        return panel;
    }

    /// <summary>
    /// Closing goes through the view model's CloseCommand rather than calling Close directly. The
    /// view model holds the close callback supplied at construction, and closing leads to OnClosed
    /// and Dispose.
    /// </summary>
    private void CloseThroughViewModel() => Vm.CloseCommand.Execute(null);
}
