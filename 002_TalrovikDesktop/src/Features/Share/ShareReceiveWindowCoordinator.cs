/*
 * Shows one share-receive panel at a time as an overlay inside the owner window. TryOpen resolves
 * the owner's overlay host panel, builds a view model and view, and mounts the view wrapped in a
 * Border. Close removes that Border and disposes the view model, and the view's own close action
 * is wired to Close. The _sheet field marks whether a panel is shown, and _host and _viewModel are
 * set and cleared together with it.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Zalbelor.Net.Sharing;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Share;

// 接收分享链接面板的生命周期：分享链接触发时把面板挂到宿主覆盖层，关闭时拆除；
// 宿主窗口尚未就绪时不打开，由调用方决定如何处理待处理链接。
public sealed class ShareReceiveWindowCoordinator : IDisposable
{
    private const string ScrimKey = "X115S.Scrim";

    private readonly AppServices _services;
    private readonly Func<Window?> _owner;
    private Panel? _host;
    private Border? _sheet;
    private ShareReceiveViewModel? _viewModel;

    public ShareReceiveWindowCoordinator(AppServices services, Func<Window?> owner)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(owner);
        _services = services;
        _owner = owner;
    }

    public bool IsOpen => _sheet is not null;

    // 宿主覆盖层就绪才返回 true；已有展示中的面板时只把主窗口顶到前台、返回 false。
    public bool TryOpen(ParsedShare parsed)
    {
        if (_sheet is not null)
        {
            _owner()?.Activate();
            return false;
        }

        var host = ResolveHost();
        if (host is null)
        {
            return false;
        }

        var viewModel = new ShareReceiveViewModel(
            _services,
            new ShareReceiveService(_services.ApiClient),
            parsed.ShareCode,
            parsed.ReceiveCode,
            default,
            default,
            _services.Messenger,
            default,
            default,
            _services.CopyText,
            default)
        {
            FolderPickerFactory = () => new FolderPickerViewModel(
                new Zalbelor.Net.Files.FileService(_services.ApiClient),
                new HashSet<string>(StringComparer.Ordinal),
                null,
                null,
                new FolderPickerPreferences(
                    new SettingsRecentTargetStorage(_services.Settings)),
                _services.SessionStore.Session?.UserId),
            RecentTargets = new RecentTargetFolders(new SettingsRecentTargetStorage(_services.Settings)),
        };

        // OnClose points at Close, so closing from inside the view follows the same teardown path
        // as Dispose.
        var view = new ShareReceiveView { DataContext = viewModel, OnClose = Close };
        _viewModel = viewModel;
        _host = host;
        _sheet = Mount(host, view);
        return true;
    }

    public void Close()
    {
        // Repeated calls do nothing further: after the first call _sheet and _viewModel are null,
        // so nothing is removed or disposed twice.
        if (_sheet is { } sheet)
        {
            _host?.Children.Remove(sheet);
        }

        _sheet = null;
        _host = null;
        _viewModel?.Dispose();
        _viewModel = null;
    }

    public void Dispose() => Close();

    private Panel? ResolveHost()
    {
        var owner = _owner();
        if (owner is null)
        {
            return null;
        }

        // Prefers AppOverlay's lookup and falls back to a Panel named AppOverlayHost in the owner
        // window. Null when neither is found, which makes TryOpen return false.
        return AppOverlay.FindHost(owner) ?? owner.FindControl<Panel>("AppOverlayHost");
    }

    // 套一层 Border 挂到宿主上；底色取主题里的遮罩画刷（取不到时透明），主题切换时跟着更新。
    private static Border Mount(Panel host, ShareReceiveView view)
    {
        // ZIndex 100 draws the sheet above host children with a lower ZIndex.
        var sheet = new Border { Child = view, ZIndex = 100 };
        void Style(object? _ = null, EventArgs? __ = null)
        {
            sheet.Background = view.TryFindResource(ScrimKey, view.ActualThemeVariant, out var value) && value is IBrush brush
                ? brush
                : Brushes.Transparent;
        }

        Style();
        view.ActualThemeVariantChanged += Style;
        host.Children.Add(sheet);
        return sheet;
    }
}
