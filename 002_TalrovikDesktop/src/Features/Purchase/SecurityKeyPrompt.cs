using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>The security-key overlay shown over the confirm sheet before the balance or coins are used.</summary>
public sealed class SecurityKeyPrompt : PurchaseSection
{
    private readonly TextBox _key = new() { Name = "purchase.key.input", PasswordChar = '•', Width = 240, FontSize = 14 };
    private readonly Panel _root = new();

    public SecurityKeyPrompt(PurchaseCenterViewModel vm) : base(vm)
    {
        var title = LocText(vm.KeyPrompt == KeyPromptKind.Fengbi ? "使用枫币需验证安全密钥" : "使用余额需验证安全密钥", 15, VipTheme.TextMain, FontWeight.SemiBold);
        var cancel = BorderedButton(L.T("取消"), false);
        cancel.Click += (_, _) => Vm.CancelKeyPrompt();
        var confirm = BorderedButton(L.T("确定"), true);
        confirm.Name = "purchase.key.confirm";
        confirm.Click += (_, _) => Vm.SubmitKey(_key.Text ?? "");
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, confirm } };
        _status = new Panel();
        var card = new Border
        {
            Width = 360, Padding = new Thickness(24), CornerRadius = new CornerRadius(12), Background = Brush(VipTheme.SurfaceElevated),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel { Spacing = 16, Children = { title, _key, _status, buttons } },
        };
        _root.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(0x47, 0, 0, 0)) });
        _root.Children.Add(card);
    }

    private readonly Panel _status;

    protected override bool AffectedBy(string propertyName) => propertyName is nameof(PurchaseCenterViewModel.KeyVerifying) or nameof(PurchaseCenterViewModel.KeyPromptError);

    protected override Control Build()
    {
        _status.Children.Clear();
        if (Vm.KeyVerifying) _status.Children.Add(LocText("正在验证…", 12, VipTheme.TextSub));
        else if (Vm.KeyPromptError is { } error) _status.Children.Add(Text(error, 12, VipTheme.Danger));
        _key.IsEnabled = !Vm.KeyVerifying;
        return _root;
    }
}
