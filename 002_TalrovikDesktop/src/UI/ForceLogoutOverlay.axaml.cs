/*
 * Shows or hides this overlay to follow the kicked flag on an attached AppServices, and shows
 * either the server's message or a translated default. Attach subscribes to PropertyChanged, and
 * Render reads both kicked properties. The two buttons hand control back to AppServices.
 */
using System.CodeDom.Compiler;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 登录态被服务器吊销时（被踢等）展示的下线工具层，替代直接退回登录页，
/// 随 <see cref="AppServices.SessionKicked"/> 显隐。
/// 文案取服务端下发的提示；「取消」留在当前页并关闭连接，「重新登录」回到登录页。
/// </summary>
public partial class ForceLogoutOverlay : UserControl
{
    /// <summary>
    /// Shown whenever the server message is null or empty, passed through L.T so it follows the
    /// language pack.
    /// </summary>
    internal const string FallbackMessage = "你的账号已在其他设备登录，如非本人操作请及时修改密码。";

    private AppServices? _services;

    public ForceLogoutOverlay()
    {
        InitializeComponent();
        // 静态 L.T(原文) 不会随语言切换变化，故改用绑定源，语言切换时重评。
        LocBindings.LocText(MessageText, MessageTextValue);
    }

    /// <summary>当前展示文案：优先用服务端在 kicked 事件里下发的提示，否则回退默认文案（走语言包）。</summary>
    private string MessageTextValue() =>
        _services?.SessionKickedMessage is { Length: > 0 } custom ? custom : L.T(FallbackMessage);

    public void Attach(AppServices services)
    {
        // Unhooking the previous instance stops it from driving this overlay and avoids a second
        // handler when Attach runs again.
        if (_services is not null)
        {
            _services.PropertyChanged -= OnServicesPropertyChanged;
        }

        _services = services;
        _services.PropertyChanged += OnServicesPropertyChanged;
        // Syncs visibility with the current state at once instead of waiting for a change.
        Render();
    }

    private void OnServicesPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null name means every property may have changed, so it also refreshes.
        if (e.PropertyName is null or nameof(AppServices.SessionKicked) or nameof(AppServices.SessionKickedMessage))
        {
            Render();
        }
    }

    private void Render()
    {
        var kicked = _services?.SessionKicked == true;
        IsVisible = kicked;
        if (!kicked)
        {
            return;
        }

        MessageText.Text = MessageTextValue();
    }

    /// <summary>「重新登录」按钮：退出登录，回到登录页。</summary>
    private void OnReloginClick(object? sender, RoutedEventArgs e) => _services?.Logout();

    /// <summary>「取消」按钮：关闭下线提示，并停止本次登录的会话维护（关闭连接），留在当前界面。</summary>
    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        if (_services is null) return;
        _services.DismissSessionKicked();
        // The returned task is discarded, so this handler neither waits for it nor sees its
        // failures.
        _ = _services.StopSessionMaintenanceAsync();
    }
}
