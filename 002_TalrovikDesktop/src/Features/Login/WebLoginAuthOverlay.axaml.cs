/*
 * Shows a pending web-login authorization request from a coordinator as an overlay, with a
 * countdown that expires the request after 60 seconds. Attach subscribes to the coordinator's
 * property changes. Render then re-reads the current request: it resets per-request state when the
 * id changes, and it hides the control and stops the timer when there is no request. A one-second
 * timer drives TickCountdown. Confirm, reject and Escape are passed to the coordinator, whose
 * Request change triggers Render again.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Login;

public partial class WebLoginAuthOverlay : UserControl
{
    WebLoginAuthCoordinator? _coordinator;
    AppServices? _services;
    readonly DispatcherTimer _timer;
    /// <summary>
    /// Id of the request whose countdown and user fields are on screen; a different id resets them.
    /// </summary>
    Guid? _renderedRequestId;
    int _remaining;
    /// <summary>
    /// True while ConfirmAsync is running; it pauses the countdown and keeps the confirm button
    /// disabled.
    /// </summary>
    bool _confirming;
    /// <summary>
    /// When set, this replaces the countdown hint until the request changes or is cleared.
    /// </summary>
    string? _failureText;

    public WebLoginAuthOverlay()
    {
        InitializeComponent();
        Focusable = true;
        // The bindings re-evaluate these lambdas, so the text follows the current language and
        // state.
        LocBindings.LocText(HintText, () => HintValue());
        LocBindings.LocText(AccountText, () => AccountValue());
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => TickCountdown();
    }

    public void Attach(WebLoginAuthCoordinator coordinator, AppServices services)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(services);
        // Unsubscribes the previous coordinator so that attaching again leaves no duplicate
        // handler.
        if (_coordinator is not null)
            _coordinator.PropertyChanged -= OnCoordinatorPropertyChanged;
        _coordinator = coordinator;
        _services = services;
        _coordinator.PropertyChanged += OnCoordinatorPropertyChanged;
        Render();
    }

    void OnCoordinatorPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name means all properties changed, so it is handled like a Request
        // change.
        if (e.PropertyName is null or nameof(WebLoginAuthCoordinator.Request))
            Render();
    }

    string HintValue() =>
        _failureText ?? L.F("确认后将授权该账号登录网页版，剩余 {0} 秒未确认将自动取消", _remaining);

    string AccountValue() =>
        L.F("115账号：{0}", (_services?.SessionStore.Session?.UserId
            ?? _services?.CurrentUser?.UserId)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");

    void Render()
    {
        var request = _coordinator?.Request;
        IsVisible = request is not null;
        if (request is null)
        {
            _timer.Stop();
            _renderedRequestId = null;
            _confirming = false;
            _failureText = null;
            return;
        }
        if (_renderedRequestId != request.Id)
        {
            _renderedRequestId = request.Id;
            // With one-second ticks, the 60th tick brings this to 0 and expires the request.
            _remaining = 60;
            _failureText = null;
            _confirming = false;
            var user = _services?.CurrentUser;
            var userId = _services?.SessionStore.Session?.UserId ?? user?.UserId;
            NicknameText.Text = user?.Name ?? userId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
            Avatar.AvatarUrl = user?.AvatarUrl;
            AccountText.Text = AccountValue();
        }
        ConfirmButton.IsEnabled = !_confirming;
        HintText.Text = HintValue();
        // Uses the danger brush while a failure is shown and the secondary brush otherwise; the
        // colour stays unchanged if the resource is not found.
        if (this.TryFindResource(_failureText is null ? "X115.TextSub" : "X115.Danger", out var resource)
            && resource is Avalonia.Media.IBrush brush)
            HintText.Foreground = brush;
        _timer.Start();
        // Focus lets the Escape key reach OnKeyDown.
        Focus();
    }

    internal void TickCountdown()
    {
        if (_coordinator?.Request is null)
        {
            _timer.Stop();
            return;
        }
        // The countdown is paused while confirming, so the request cannot expire during the call.
        if (_confirming)
            return;
        _remaining--;
        if (_remaining > 0)
        {
            HintText.Text = HintValue();
            return;
        }
        _timer.Stop();
        _coordinator.Expire();
    }

    void OnRejectClick(object? sender, RoutedEventArgs e) => _coordinator?.Reject();

    async void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        if (_coordinator is not { } coordinator || _confirming)
            return;
        _confirming = true;
        ConfirmButton.IsEnabled = false;
        try
        {
            var failure = await coordinator.ConfirmAsync();
            // A null result leaves any earlier failure text in place.
            if (failure is not null)
                _failureText = failure;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[weblogin] confirm 异常：{ex.GetType().Name}: {ex.Message}");
            _failureText = L.T("授权失败，请重试");
        }
        finally
        {
            // Cleared before Render so the button is enabled again; if the coordinator cleared the
            // request, Render hides the overlay instead.
            _confirming = false;
            Render();
        }
    }

    protected override void OnKeyDown(Avalonia.Input.KeyEventArgs e)
    {
        // Escape only rejects while the overlay is visible; otherwise the key goes to the base
        // handling.
        if (e.Key == Avalonia.Input.Key.Escape && IsVisible)
        {
            e.Handled = true;
            _coordinator?.Reject();
            return;
        }
        base.OnKeyDown(e);
    }
}
