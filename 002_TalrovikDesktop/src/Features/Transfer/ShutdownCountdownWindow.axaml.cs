/*
 * Shows an automatic shutdown countdown window after transfers finish, driven by a
 * ShutdownCountdownModel that the presenter creates and ticks. The window renders the model's
 * remaining seconds and leftover count, and forwards the Cancel button, the Shutdown button, Esc
 * and any user close to the model. The presenter wraps the caller's callbacks so that Dismiss runs
 * first, and it owns the one-second DispatcherTimer that calls model.Tick. Dismiss stops the timer
 * and the model, then closes the window with ClosingProgrammatically set so that OnClosing does
 * not also request a cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Talrovik.Desktop.Localization;
using System;
using Key = Avalonia.Input.Key;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 全部传输完成后的"自动关机"倒计时小窗。无标题栏、置顶、不可缩放，
/// 可拖动；倒计时期间可点击"取消"中止关机。
/// </summary>
public partial class ShutdownCountdownWindow : Window
{
    private readonly ShutdownCountdownModel? _model;

    /// <summary>置真表示由程序关闭窗口；OnClosing 据此区分用户手动关闭。</summary>
    internal bool ClosingProgrammatically { get; set; }

    /// <summary>
    /// Without a model, both texts render the value 0 through the `?? 0` fallbacks, and the
    /// buttons, Esc and closing do nothing.
    /// </summary>
    public ShutdownCountdownWindow() : this(null) { }

    public ShutdownCountdownWindow(ShutdownCountdownModel? model)
    {
        InitializeComponent();
        _model = model;
        LocBindings.LocText(RemainingText, RemainingValue);
        LocBindings.LocText(LeftoverText, LeftoverValue);
        if (model is not null)
        {
            model.RemainingChanged += RenderRemaining;
            // The leftover line is shown only when the count is above zero.
            LeftoverText.IsVisible = model.LeftoverCount > 0;
        }
        // Renders once up front so the text is filled before the first RemainingChanged event.
        RenderRemaining();
        LeftoverText.Text = LeftoverValue();
    }

    private string RemainingValue() => L.F("将在 {0} 秒后自动关机", _model?.Remaining ?? 0);

    private string LeftoverValue() => L.F("另有 {0} 个任务失败或已暂停，不会继续传输。", _model?.LeftoverCount ?? 0);

    private void RenderRemaining()
    {
        RemainingText.Text = RemainingValue();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        _model?.RequestCancel();
    }

    private void OnShutdownClick(object? sender, RoutedEventArgs e)
    {
        _model?.RequestShutDown();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Esc 视为取消倒计时。
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _model?.RequestCancel();
            return;
        }
        base.OnKeyDown(e);
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // A close that did not come from Dismiss, such as Alt+F4 or the system menu, counts as a
        // cancel.
        if (!ClosingProgrammatically)
        {
            // 系统菜单/任何方式关闭 = 取消倒计时。
            _model?.RequestCancel();
        }
    }

    private void OnDragPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}

/// <summary>关机倒计时小窗的呈现器：无标题栏/卡片风格/置顶/不可缩放，可拖动。</summary>
public sealed class ShutdownCountdownWindowPresenter : IShutdownCountdownPresenter
{
    private ShutdownCountdownWindow? _window;
    private ShutdownCountdownModel? _model;
    private DispatcherTimer? _timer;

    public bool IsPresented => _window is not null;

    /// <summary>
    /// Calling Present while a countdown is running replaces it; the earlier onCancel is never
    /// invoked, because Dismiss closes the old window with the programmatic flag set.
    /// </summary>
    public void Present(int seconds, int leftoverCount, Action onShutDown, Action onCancel)
    {
        ArgumentNullException.ThrowIfNull(onShutDown);
        ArgumentNullException.ThrowIfNull(onCancel);

        // 重复开窗保护：关上一次的倒计时（模型 + 计时器 + 窗口）。
        Dismiss();

        var model = new ShutdownCountdownModel(seconds, leftoverCount);
        _model = model;
        // Dismiss runs before the caller's action, so the timer and window are gone before
        // shutdown or cancel handling starts.
        model.OnShutDown = () =>
        {
            Dismiss();
            onShutDown();
        };
        model.OnCancel = () =>
        {
            Dismiss();
            onCancel();
        };

        var window = new ShutdownCountdownWindow(model);
        _window = window;
        window.Show();
        window.Activate();

        // 1 秒节拍，由 presenter 拥有计时器。
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // Captures the local model rather than _model, so a tick queued after Dismiss still
        // targets this model, which has already been stopped.
        timer.Tick += (_, _) => model.Tick();
        _timer = timer;
        timer.Start();
    }

    public void Dismiss()
    {
        _timer?.Stop();
        _timer = null;
        _model?.Stop();
        _model = null;

        var window = _window;
        if (window is not null)
        {
            // The field is cleared before Close, so IsPresented turns false and any reentrant
            // Dismiss finds no window to close.
            _window = null;
            // 置 ClosingProgrammatically = true 确保下面的 Close 不再触发 RequestCancel。
            window.ClosingProgrammatically = true;
            window.Close();
        }
    }
}
