/*
 * Builds the quality picker overlay for a VideoPlayerViewModel from code rather than markup. The
 * control follows its DataContext and listens for a few view-model properties. Each change runs
 * Rebuild, which replaces the whole card tree. Each card works out its selected and dimmed state
 * once, when it is built. A click on a playable card calls SwitchDefinition and then Dismissed. A
 * click on a dimmed card shows a tip or toast instead and leaves the menu open.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Zalbelor.Net.Video;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 清晰度菜单：
/// - 卡片全集由已解析的 Definitions 决定；切换清晰度走
///   <see cref="VideoPlayerViewModel.SwitchDefinition"/>，
///   已选中链路由 <see cref="VideoPlayerViewModel.CurrentDefinition"/> 渲染。
/// - 「原文件」独立卡与转码档位卡片同排，中间以竖线分隔；禁用时点击展示原因提示。
/// - 点击遮罩层时报告 Dismissed。
/// </summary>
public partial class DefinitionMenu : UserControl
{
    /// <summary>
    /// Keeps the view model that currently holds our handler, so the handler can be detached when
    /// the DataContext changes.
    /// </summary>
    private VideoPlayerViewModel? _vm;

    public DefinitionMenu()
    {
        InitializeComponent();
    }

    public Action? Dismissed { get; set; }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the old view model before replacing it; otherwise its PropertyChanged would
        // keep calling Rebuild on this control and keep a reference to it.
        if (_vm is not null) _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = DataContext as VideoPlayerViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnViewModelPropertyChanged;
        // Runs even when the new DataContext is not a VideoPlayerViewModel; in that case the card
        // content is cleared to null.
        Rebuild();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Definitions / CurrentDefinition / SupportsOriginFile / QualityAccess 变化时重建卡片并重绘选中态
        if (e.PropertyName is nameof(VideoPlayerViewModel.Definitions)
            or nameof(VideoPlayerViewModel.CurrentDefinition)
            or nameof(VideoPlayerViewModel.SupportsOriginFile)
            or nameof(VideoPlayerViewModel.QualityAccess))
        {
            // The card is rebuilt from scratch rather than patched, because the selection and lock
            // state are baked into each button when it is created.
            Rebuild();
        }
    }

    private void Rebuild()
    {
        // Each host is skipped when null. Removing the handler before adding it keeps exactly one
        // subscription, even though Rebuild runs many times.
        if (ScrimHost is not null)
        {
            ScrimHost.PointerPressed -= OnScrimPressed;
            ScrimHost.PointerPressed += OnScrimPressed;
        }
        if (CardHost is not null)
        {
            // Replacing Child drops the previous buttons together with their click closures, which
            // captured the view model state of the moment they were built.
            CardHost.Child = _vm is null ? null : BuildCard(_vm);
            CardHost.PointerPressed -= OnCardPressed;
            CardHost.PointerPressed += OnCardPressed;
        }
    }

    /// <summary>点击半透明遮罩层 → 关闭。</summary>
    private void OnScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        Dismissed?.Invoke();
    }

    /// <summary>点击卡片本体 → 吞掉事件不冒泡到遮罩关闭。</summary>
    private static void OnCardPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
    }

    // 标题 + (「原文件」独立卡 | 竖线 | 转码档位卡片)，一行展示
    private StackPanel BuildCard(VideoPlayerViewModel vm)
    {
        // Sorted by bitrate, highest first. For example, bitrates 2000, 8000 and 4000 appear left
        // to right as 8000, 4000, 2000; equal bitrates keep their source order.
        var normals = vm.Definitions.OrderByDescending(d => d.Bitrate).ToList();
        var card = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 18,
            Children =
            {
                Talrovik.Desktop.Localization.LocBindings.LocText(new TextBlock
                {
                    Foreground = PlayerPanelKit.White(0.9),
                    FontSize = 15,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                }, "清晰度"),
            },
        };

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            VerticalAlignment = VerticalAlignment.Top,
        };
        // The origin card is added even when the origin file is unsupported; it then appears
        // dimmed instead of being hidden.
        row.Children.Add(OriginFileCard(vm));
        // With no transcoded definitions, the divider and the card group are omitted, so the row
        // holds only the origin card.
        if (normals.Count > 0)
        {
            // A 1-pixel divider whose 68-pixel height matches the card height.
            row.Children.Add(new Avalonia.Controls.Shapes.Rectangle
            {
                Width = 1, Height = 68,
                Fill = PlayerPanelKit.White(0.14),
                VerticalAlignment = VerticalAlignment.Top,
            });
            var grid = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Top };
            foreach (var def in normals) grid.Children.Add(NormalCard(vm, def));
            row.Children.Add(grid);
        }
        card.Children.Add(row);
        return card;
    }

    /// <summary>「原文件」独立卡：选中态 = 金色背景；
    /// 禁用态（OriginQualityAccess 不允许或暂不可用）保留并变暗，点击展示原因提示而不切换。</summary>
    private Button OriginFileCard(VideoPlayerViewModel vm)
    {
        var isSelected = vm.CurrentDefinition is DefinitionChoice.Origin;
        var access = vm.OriginQualityAccess;
        // A null access means no restriction; only a non-null access with Allowed false counts as
        // locked.
        var locked = access is not null && !access.Allowed;
        // Example: if SupportsOriginFile is true but access.Allowed is false, canPlay is false and
        // a click shows access.Tip. If SupportsOriginFile is false and access is null, canPlay is
        // false and a click shows the toast.
        var canPlay = vm.SupportsOriginFile && !locked;
        return VipDefinitionCard(
            name: () => L.T("原文件"),
            subtitle: () => L.T("无损原始画质"),
            isSelected: isSelected,
            dimmed: !canPlay,
            onClick: () =>
            {
                if (canPlay) { vm.SwitchDefinition(new DefinitionChoice.Origin()); Dismissed?.Invoke(); return; }
                // access is non-null here, because locked can only be true when it is.
                if (locked) vm.PresentQualityTip(access!.Tip);
                else vm.ShowToast(L.T("原文件暂不可用，请切换其他清晰度"));
            });
    }

    /// <summary>转码档位卡片：颜色按档位区分，选中态 = 档位色背景；
    /// 禁用态变暗，点击展示原因提示而不切换。</summary>
    private Button NormalCard(VideoPlayerViewModel vm, VideoDefinition def)
    {
        var current = vm.CurrentDefinition as DefinitionChoice.Transcoded;
        // Selection is matched by bitrate, not by name; this is the same key that SwitchDefinition
        // receives below.
        var isSelected = current is not null && current.Bitrate == def.Bitrate;
        // Access is looked up per definition, so each tier can be locked on its own.
        var access = vm.QualityAccessFor(def);
        var locked = access is not null && !access.Allowed;
        return DefinitionCard(
            name: def.Name,
            subtitle: null,
            tint: DefinitionTierColor(def.Name),
            isSelected: isSelected,
            dimmed: locked,
            onClick: () =>
            {
                // A locked tier returns before switching, so the menu is not dismissed and the tip
                // is shown over it.
                if (locked) { vm.PresentQualityTip(access!.Tip); return; }
                vm.SwitchDefinition(new DefinitionChoice.Transcoded(def.Bitrate));
                Dismissed?.Invoke();
            });
    }

    /// <summary>VIP 标识卡片：选中态 = 金色背景 + 白色 VIP 图标与白字；
    /// 禁用态 = 暗金色（不透明度 0.45）。</summary>
    private static Button VipDefinitionCard(
        Func<string> name, Func<string> subtitle, bool isSelected, bool dimmed, Action onClick)
    {
        // Colours follow a fixed precedence: selected gives white, else dimmed gives gold at 0.45,
        // else normal gold. The subtitle and border follow the same order with their own alpha
        // values.
        var icon = new ClientIcon
        {
            Asset = ClientIconAsset.Vip, Size = 15,
            Foreground = isSelected ? Brushes.White : PlayerPanelKit.GoldAlpha(dimmed ? 0.45 : 0.9),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var text = new TextBlock
        {
            FontSize = 16, FontWeight = FontWeight.SemiBold,
            Foreground = isSelected ? Brushes.White : PlayerPanelKit.GoldAlpha(dimmed ? 0.45 : 1),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // name and subtitle are passed to LocText as delegates rather than fixed strings.
        Talrovik.Desktop.Localization.LocBindings.LocText(text, name);
        var inner = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { icon, text },
        };
        var button = new Button
        {
            Content = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 4,
                Children =
                {
                    inner,
                    Talrovik.Desktop.Localization.LocBindings.LocText(new TextBlock
                    {
                        FontSize = 11,
                        Foreground = isSelected ? PlayerPanelKit.White(0.85) : PlayerPanelKit.GoldAlpha(dimmed ? 0.3 : 0.6),
                        HorizontalAlignment = HorizontalAlignment.Center,
                    }, subtitle),
                },
            },
            Width = 132, Height = 68,
            Background = isSelected ? PlayerPanelKit.GoldAlpha(0.85) : PlayerPanelKit.GoldAlpha(0.06),
            BorderBrush = PlayerPanelKit.GoldAlpha(isSelected ? 1 : dimmed ? 0.3 : 0.55),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = default,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Dimming is purely visual and IsEnabled is never cleared, so dimmed cards still raise
        // Click; this is what lets onClick show the reason instead of switching.
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>转码档位卡片：选中态 = 背景与档位颜色相同。未选中维持原档位配色。</summary>
    private static Button DefinitionCard(
        string name, string? subtitle, Color tint, bool isSelected, bool dimmed, Action onClick)
    {
        // The full-opacity tint serves as the normal text colour and the selected border. Dimmed
        // text and the selected background use the same tint at 0.45 and 0.85.
        var tintBrush = new SolidColorBrush(tint, 1);
        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
        };
        stack.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = isSelected ? Brushes.White : (dimmed ? new SolidColorBrush(tint, 0.45) : tintBrush),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // The subtitle line is only added when one is supplied; NormalCard passes null, so
        // transcoded cards show just the name.
        if (subtitle is not null)
        {
            stack.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 11,
                Foreground = isSelected ? PlayerPanelKit.White(0.85) : PlayerPanelKit.White(dimmed ? 0.25 : 0.5),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }
        var button = new Button
        {
            Content = stack,
            Width = 116,
            Height = 68,
            Background = isSelected ? new SolidColorBrush(tint, 0.85) : PlayerPanelKit.White(0.07),
            BorderBrush = isSelected ? tintBrush : PlayerPanelKit.White(0.12),
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = default,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // As with the VIP card, the button stays clickable when dimmed, and onClick decides what
        // happens.
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>清晰度档位标识色：原文件/原画/4K/1080P = 金色，超清 = 蓝色，高清 = 绿色，标清 = 灰蓝色。</summary>
    internal static Color DefinitionTierColor(string name) => name switch
    {
        "原文件" or "原画" or "4K" or "1080P" => Color.FromRgb(0xE7, 0xBF, 0x3E),   // 金色
        "超清" => Color.FromRgb(0x1E, 0x88, 0xE5),                                  // 蓝色
        "高清" => Color.FromRgb(0x00, 0xBF, 0xA5),                                 // 绿色
        "标清" => Color.FromRgb(0x69, 0x92, 0xA6),                                  // 灰蓝色
        _ => Color.FromRgb(0xE7, 0xBF, 0x3E),                                      // 金色
    };
}
