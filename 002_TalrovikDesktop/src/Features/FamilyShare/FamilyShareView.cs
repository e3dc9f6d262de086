using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Messaging;
using Zalbelor.Net.Sharing;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Features.Share;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.FamilyShare;

/// <summary>
/// 家庭共享页（<see cref="FamilyShareViewModel"/>）：全部 / 我的 / 别人的共享，新建共享文件夹，逐条打开、管理、
/// 取消或退出、转存到所选文件夹；管理面板列出成员与动态并可邀请（老乡选择与微信二维码在本页浮层）；共享警告与安全密钥提示。
/// 打开的共享由 <see cref="FamilyShareDetailViewModel"/> 的视图显示。界面在视图模型属性变化时重建。
/// </summary>
public sealed class FamilyShareView : UserControl
{
    private FamilyShareViewModel? _vm;
    private string _newName = "";
    private string _safePwd = "";
    private FamilyShareItem? _shownShare;
    private FamilyShareDetailViewModel? _shownDetail;
    private Control? _dialog;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as FamilyShareViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmChanged;
            _ = _vm.ReloadAsync();
        }
        Rebuild();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(FamilyShareViewModel.Search) or nameof(FamilyShareViewModel.IsLoading))) Rebuild();
    }

    private IBrush Brush(string key) => this.ResourceBrush(key);

    private TextBlock Text(string text, double size, string colorKey, FontWeight weight = FontWeight.Normal) =>
        this.TrimmedText(text, size, colorKey, weight);

    private static Button Button(string text, Action click, bool enabled = true) => PanelUi.TextButton(text, click, enabled);

    private void Rebuild()
    {
        if (_vm is not { } vm)
        {
            Content = null;
            return;
        }
        if (vm.OpenedShare is { } opened)
        {
            // The open share keeps its detail model through later rebuilds (a toast, a reload) and while the page is off screen,
            // so its folder and ticks stay; the page disposes it when it drops it (返回, another share, sign-out).
            if (ReferenceEquals(opened, _shownShare)) return;
            DropDetail();
            _shownShare = opened;
            _shownDetail = vm.CreateDetailViewModel(opened);
            if (!_shownDetail.Env.Messenger.IsRegistered<UserDidLogoutMessage>(this))
                _shownDetail.Env.Messenger.Register<FamilyShareView, UserDidLogoutMessage>(this, (view, _) => view.DropDetail());
            var back = Button(L.T("返回"), () => vm.OpenedShare = null);
            var detail = new DockPanel();
            DockPanel.SetDock(back, Dock.Top);
            back.HorizontalAlignment = HorizontalAlignment.Left;
            detail.Children.Add(back);
            detail.Children.Add(new ContentControl { Content = _shownDetail });
            Content = detail;
            return;
        }
        DropDetail();
        var root = new DockPanel { Margin = new Thickness(16) };
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var (tab, label) in new[] { (ShareTypeTab.All, "全部"), (ShareTypeTab.Mine, "我的共享"), (ShareTypeTab.Others, "加入的共享") })
        {
            var button = Button(L.T(label), () => vm.SwitchTab(tab));
            button.FontWeight = vm.TypeFilter == tab ? FontWeight.SemiBold : FontWeight.Normal;
            tabs.Children.Add(button);
        }
        var search = new TextBox { Text = vm.Search, Width = 180, PlaceholderText = L.T("搜索共享") };
        search.TextChanged += (_, _) => vm.Search = search.Text ?? "";
        var name = new TextBox { Text = _newName, Width = 160, PlaceholderText = L.T("新文件夹名称") };
        name.TextChanged += (_, _) => _newName = name.Text ?? "";
        var create = Button(L.T("新建共享文件夹"), () => _ = vm.CreateSharedFolderAsync(_newName));
        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { search, name, create, Button(L.T("刷新"), () => _ = vm.ReloadAsync()) } };
        DockPanel.SetDock(right, Dock.Right);
        toolbar.Children.Add(right);
        toolbar.Children.Add(tabs);
        DockPanel.SetDock(toolbar, Dock.Top);
        root.Children.Add(toolbar);

        foreach (var banner in Banners(vm))
        {
            DockPanel.SetDock(banner, Dock.Top);
            root.Children.Add(banner);
        }
        if (vm.Managing is not null)
        {
            var panel = new ShareManageView { DataContext = vm, OnDismiss = vm.CloseManage, Width = 312 };
            DockPanel.SetDock(panel, Dock.Right);
            root.Children.Add(panel);
        }
        var pager = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                Button(L.T("上一页"), () => vm.SetPage(vm.CurrentPage - 1), vm.CurrentPage > 1),
                Text($"{vm.CurrentPage}/{vm.TotalPages}", 12, "X115.TextSub"),
                Button(L.T("下一页"), () => vm.SetPage(vm.CurrentPage + 1), vm.CurrentPage < vm.TotalPages),
            },
        };
        DockPanel.SetDock(pager, Dock.Bottom);
        root.Children.Add(pager);
        var list = new StackPanel();
        foreach (var item in vm.PageItems) list.Children.Add(BuildRow(vm, item));
        if (vm.PageItems.Count == 0) list.Children.Add(Text(L.T("暂无共享"), 13, "X115.TextMuted").Also(t => t.Margin = new Thickness(0, 40)));
        root.Children.Add(new ScrollViewer { Content = list });
        var layers = new Panel { Children = { root } };
        if (vm.ShowFellowPicker)
            layers.Children.Add(new ContactPickerSheetView
            {
                Service = vm.ContactService, Title = L.T("邀请老乡"), ConfirmTitle = L.T("发送邀请"),
                OnCancel = () => vm.ShowFellowPicker = false, OnConfirm = vm.InviteFellows,
            });
        if (vm.ShowWechatQR && vm.InviteInfo is { } invite)
            layers.Children.Add(new WechatQrShareSheetView { ShareUrl = invite.InviteUrl, OnClose = () => vm.ShowWechatQR = false });
        if (_dialog is not null)
        {
            (_dialog.Parent as Panel)?.Children.Remove(_dialog);
            layers.Children.Add(_dialog);
        }
        Content = layers;
    }

    private void DropDetail()
    {
        _shownShare = null;
        _shownDetail?.Dispose();
        _shownDetail = null;
    }

    private IEnumerable<Control> Banners(FamilyShareViewModel vm)
    {
        if (vm.Toast is { } toast) yield return Text(toast, 12, vm.ToastIsError ? "X115.Danger" : "X115.Brand");
        if (vm.ErrorMessage is { } error) yield return Text(error, 12, "X115.Danger");
        if (vm.ShareWarn is { } warn)
            yield return new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children = { Text(warn.Message, 12, "X115.TextMain"), Button(L.T("继续共享"), () => _ = vm.ConfirmShareWarnAsync()), Button(L.T("取消"), vm.DismissShareWarn) },
            };
        if (vm.ShareSafePwd is not null)
        {
            var box = new TextBox { Text = _safePwd, Width = 140, PasswordChar = '•', PlaceholderText = L.T("安全密钥") };
            box.TextChanged += (_, _) => _safePwd = box.Text ?? "";
            yield return new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children =
                {
                    Text(L.T("文件夹内含加密文件，请输入安全密钥"), 12, "X115.TextMain"), box,
                    Button(L.T("确定"), async () => { if (await vm.VerifySharePwdAsync(_safePwd) is { } message) vm.ErrorMessage = message; }),
                    Button(L.T("忘记密钥"), vm.ForgotSharePwd), Button(L.T("取消"), vm.DismissShareWarn),
                },
            };
        }
    }

    private Control BuildRow(FamilyShareViewModel vm, FamilyShareItem item)
    {
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(Button(L.T("打开"), () => vm.OpenedShare = item));
        actions.Children.Add(Button(L.T("管理"), () => vm.OpenManage(item)));
        actions.Children.Add(Button(L.T("转存"), () => ShowTransferPicker(vm, item)));
        actions.Children.Add(item.IsCreator ? Button(L.T("取消共享"), () => vm.CancelShare(item)) : Button(L.T("退出"), () => vm.QuitShare(item, false)));
        var names = new StackPanel
        {
            Spacing = 2, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Text("📁 " + item.FileName, 13, "X115.TextMain"),
                Text(L.F("{0} · {1}个文件 · {2}", item.ShareUserName, item.FileCount, Formatters.FormatBytesAllowZero(item.TotalSize)), 11, "X115.TextMuted"),
            },
        };
        var row = new DockPanel { Height = 56, Background = Brushes.Transparent };
        DockPanel.SetDock(actions, Dock.Right);
        row.Children.Add(actions);
        row.Children.Add(names);
        row.DoubleTapped += (_, _) => vm.OpenedShare = item;
        return row;
    }

    /// <summary>转存目标文件夹选择（同共享详情页的转存）。</summary>
    private void ShowTransferPicker(FamilyShareViewModel vm, FamilyShareItem item)
    {
        var picker = new FolderPickerView
        {
            DataContext = vm.CreateTransferPickerViewModel(),
            PickerMode = FolderPickerView.Mode.Copy,
            SelectedItemCount = 1,
            OnDismiss = HideDialog,
            OnPick = cid => { HideDialog(); vm.CopyToMyDisk(item, cid); },
        };
        _dialog = new Border
        {
            Background = Brush("X115.SurfaceElevated"), CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new Border { Width = 560, Height = 540, Padding = new Thickness(16), Child = picker },
        };
        Rebuild();
    }

    private void HideDialog()
    {
        _dialog = null;
        Rebuild();
    }
}
