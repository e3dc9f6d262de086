/*
 * Drives the application menu: it picks the title table, answers whether each command is enabled,
 * and routes an invoked command. Language changes arrive as AppLanguageChangedMessage. They swap
 * Strings through the dispatch delegate and then raise StringsChanged. Login changes from the
 * optional source raise EnabledChanged through the same delegate. Dispose undoes the messenger
 * registration and the event subscription made in the constructor.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;

namespace Talrovik.Desktop.Features.Main;

/// <summary>
/// 主菜单发出的文件类命令,经消息总线交给当前文件界面执行。
/// </summary>
public sealed record AppMenuFilesActionMessage(AppMenuCommand Command);

/// <summary>"帮助"菜单要打开的外部页面。</summary>
public sealed record AppMenuWebTarget(string Title, Uri Url);

/// <summary>
/// 主菜单视图模型。OS 菜单栏由它驱动,换语言与登录态都靠它广播重建。
///
/// <para>文案换表经 <see cref="StringsChanged"/> 通知,可用状态经
/// <see cref="IsEnabled"/> 查询,登录态变化时主动 <see cref="RefreshEnabled"/>。</para>
///
/// <para>执行边界:文本类动作落到 <see cref="EditTarget"/>,文件类动作走消息总线,
/// 其余命令落到宿主接线的回调。EditTarget 为 null 时文本动作保持变灰。</para>
/// </summary>
public sealed class AppMenuViewModel : ObservableObject, IDisposable
{
    /// <summary>"使用帮助"打开的页面。</summary>
    public static Uri HelpUrl { get; } = new Uri("https://soldato.com/life/help");

    /// <summary>"联系客服"打开的页面。</summary>
    public static Uri ContactSupportUrl { get; } = new Uri("https://soldato.com/life/help/contact");

    private readonly IMessenger _messenger;
    private readonly Func<bool> _isLoggedIn;
    private readonly System.ComponentModel.INotifyPropertyChanged? _loginStateSource;
    /// <summary>
    /// The default runs the action inline on the caller's thread. A host that needs thread
    /// marshalling has to pass its own delegate.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private bool _disposed;

    public AppMenuViewModel(
        IMessenger messenger,
        Func<bool> isLoggedIn,
        System.ComponentModel.INotifyPropertyChanged? loginStateSource = null,
        Func<string>? language = null,
        Action<Action>? dispatch = null
    )
    {
        ArgumentNullException.ThrowIfNull(messenger);
        ArgumentNullException.ThrowIfNull(isLoggedIn);
        _messenger = messenger;
        _isLoggedIn = isLoggedIn;
        _loginStateSource = loginStateSource;
        _dispatch = dispatch ?? (action => action());
        // 未给出语言时按 CurrentUICulture 取初始标题表;之后的换语言经 AppLanguageChangedMessage 到达。
        Strings = language is null
            ? AppMenuStrings.ForCurrentUICulture()
            : AppMenuStrings.ForLanguage(language());

        // The handler takes the recipient as a parameter instead of capturing this. The
        // registration lasts until Dispose.
        _messenger.Register<AppMenuViewModel, AppLanguageChangedMessage>(
            this,
            (recipient, message) => recipient.ApplyLanguage(message.LanguageCode)
        );
        // Without a source, nothing here raises EnabledChanged on login changes, so RefreshEnabled
        // has to be called from outside.
        if (_loginStateSource is not null)
        {
            _loginStateSource.PropertyChanged += OnLoginStateSourcePropertyChanged;
        }
    }

    /// <summary>当前生效的文案表。换语言后整体替换为新实例。</summary>
    public AppMenuStrings Strings { get; private set; }

    /// <summary>文本编辑动作的宿主。null 时文本编辑菜单变灰。</summary>
    public IAppMenuEditTarget? EditTarget { get; set; }

    /// <summary>"设置…"落到哪个页面 —— 由主菜单托管者接线。</summary>
    public Action? OnOpenSettings { get; set; }

    /// <summary>"检查更新…"落到哪个入口。</summary>
    public Action? OnCheckForUpdate { get; set; }

    /// <summary>"退出"落到哪个动作 —— 由宿主决定。</summary>
    public Action? OnQuit { get; set; }

    /// <summary>"切换账号…"落到哪个动作。</summary>
    public Action? OnLogout { get; set; }

    /// <summary>"帮助"菜单要打开某个外部页面 —— 由宿主决定用哪条打开链路。</summary>
    public Action<AppMenuWebTarget>? OnOpenWeb { get; set; }

    /// <summary>"收起 / 展开侧边栏"落到哪个动作。</summary>
    public Action? OnToggleSidebar { get; set; }

    /// <summary>文案表整体替换。菜单托管者订阅后重建菜单 UI(<see cref="Strings"/> 已是新表)。</summary>
    public event EventHandler? StringsChanged;

    /// <summary>可用状态整体失效。</summary>
    public event EventHandler? EnabledChanged;

    /// <summary>命令当下是否可执行 —— 禁用项变灰。</summary>
    public bool IsEnabled(AppMenuCommand command) =>
        AppMenuCommands.EnableOf(command) switch
        {
            AppMenuEnable.Always => true,
            AppMenuEnable.RequiresLogin => _isLoggedIn(),
            AppMenuEnable.RequiresTextFocus => EditTarget?.CanPerform(command) == true,
            _ => false,
        };

    /// <summary>执行一条菜单命令。禁用命令忽略;文本命令落到 <see cref="EditTarget"/>;其余文件类命令经消息总线发出。</summary>
    public void Invoke(AppMenuCommand command)
    {
        // Disabled commands are dropped silently, even when a stale menu item still fires them.
        if (!IsEnabled(command))
        {
            return;
        }
        // Host-wired commands are matched first. An unset callback makes the command a no-op; it
        // does not fall through to the message bus.
        switch (command)
        {
            case AppMenuCommand.OpenSettings:
                OnOpenSettings?.Invoke();
                return;
            case AppMenuCommand.CheckForUpdate:
                OnCheckForUpdate?.Invoke();
                return;
            case AppMenuCommand.Quit:
                OnQuit?.Invoke();
                return;
            case AppMenuCommand.SwitchAccount:
                OnLogout?.Invoke();
                return;
            case AppMenuCommand.ToggleSidebar:
                OnToggleSidebar?.Invoke();
                return;
            case AppMenuCommand.HelpGuide:
                OnOpenWeb?.Invoke(new AppMenuWebTarget(Strings.ItemTitle(command), HelpUrl));
                return;
            case AppMenuCommand.ContactSupport:
                OnOpenWeb?.Invoke(
                    new AppMenuWebTarget(Strings.ItemTitle(command), ContactSupportUrl)
                );
                return;
        }
        // Edit actions go only to EditTarget and are never broadcast, even when EditTarget is
        // null.
        if (AppMenuCommands.IsEditAction(command))
        {
            EditTarget?.Perform(command);
            return;
        }
        // Each remaining command is sent to whatever is listening for AppMenuFilesActionMessage.
        _messenger.Send(new AppMenuFilesActionMessage(command));
    }

    /// <summary>强制重算全部 Enabled。</summary>
    public void RefreshEnabled() => EnabledChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>换语言。换表经调度委托执行,以便落到 UI 线程。</summary>
    internal void ApplyLanguage(string code)
    {
        var next = AppMenuStrings.ForLanguage(code);
        // This relies on ForLanguage returning shared instances. Example: with Simplified active,
        // fr or zh-Hans yields the same object, so no event fires.
        if (ReferenceEquals(next, Strings))
        {
            return;
        }
        _dispatch(() =>
        {
            // Strings is assigned before both notifications, so handlers that rebuild the menu
            // already read the new table.
            Strings = next;
            OnPropertyChanged(nameof(Strings));
            StringsChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    private void OnLoginStateSourcePropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs eventArgs
    )
    {
        // A null property name means all properties may have changed, so it also triggers a
        // refresh. Other property names are ignored.
        if (eventArgs.PropertyName is null or "IsLoggedIn")
        {
            _dispatch(RefreshEnabled);
        }
    }

    public void Dispose()
    {
        // Repeated calls stop here, so unregistering and unsubscribing happen once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _messenger.UnregisterAll(this);
        if (_loginStateSource is not null)
        {
            _loginStateSource.PropertyChanged -= OnLoginStateSourcePropertyChanged;
        }
    }
}
