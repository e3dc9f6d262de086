/*
 * Shows a fixed-size sheet for choosing a coupon from the purchase view model. Build lays out a
 * header with a close glyph, a scrolling list of the view model's usable coupons, and cancel and
 * confirm buttons. Clicking a row only stores its Id in _pendingId and rebuilds the sheet, so the
 * radio marks and the confirm button are redrawn from that field. The view model hears of the
 * choice only through PickCoupon on confirm. _seeded makes the initial choice from the view model
 * happen once per instance, so later rebuilds keep the user's pending pick.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Zalbelor.Net.Purchase;
using Talrovik.Desktop.Localization;
using Avalonia.Interactivity;
using System;
using System.Linq;

using System.Globalization;
using Avalonia.Controls.Shapes;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>
/// 选优惠券弹窗：候选单选不立即生效，直到底部“确定”才把选择传回。
/// </summary>
public sealed class CouponPickerSheet : PurchaseSection
{
    /// <summary>
    /// Dismissal action supplied by the caller and shared by the close glyph, cancel and confirm.
    /// </summary>
    private readonly Action _close;
    /// <summary>
    /// Id of the coupon marked in the sheet but not yet applied; null means nothing is marked and
    /// confirm is disabled.
    /// </summary>
    private string? _pendingId;
    /// <summary>
    /// Set by the first Build, so seeding from the view model runs once; later builds only check
    /// that _pendingId is still usable.
    /// </summary>
    private bool _seeded;

    public CouponPickerSheet(PurchaseCenterViewModel vm, Action close) : base(vm)
    {
        // Rejected at construction because every exit from the sheet invokes _close.
        ArgumentNullException.ThrowIfNull(close);

        _close = close;
        Width = 580;
        Height = 460;
        Background = PurchaseSection.Brush(VipTheme.SurfaceElevated);
    }

    /// <summary>当前候选的优惠券 Id。</summary>
    internal string? PendingId => _pendingId;

    /// <summary>
    /// View-model property names this sheet reports as affecting its content; after the coupon list
    /// changes, the next Build drops a pending Id that is no longer usable.
    /// </summary>
    protected override bool AffectedBy(string propertyName) =>
        propertyName is "Coupons" or "SelectedCoupon" or "SelectedProduct" or "Count" or "ActiveTab";

    protected override Control Build()
    {
        // Read once per build; the seeding, the empty state and the rows all use this same
        // snapshot.
        var usable = Vm.UsableCoupons;

        // 开窗种单选：初次开窗种上级传下来的那张；若它已不在候选里种首张。
        // 之后候选消失则清空单选；取消 / 关闭不改动上级的选择。
        if (!_seeded)
        {
            _seeded = true;
            var current = Vm.SelectedCoupon is not null
                ? usable.FirstOrDefault(c => c.Id == Vm.SelectedCoupon.Id) : null;
            // Example: if the parent selected coupon B and the usable list is [A, B], B is marked;
            // if B is absent, A is marked; with an empty list the mark stays null.
            _pendingId = (current ?? usable.FirstOrDefault())?.Id;
        }
        else if (_pendingId is not null && usable.All(c => c.Id != _pendingId))
        {
            _pendingId = null;
        }

        // Rows are a 48px header, a 1px divider, a scrolling body that takes the remaining height,
        // another divider, and an auto-sized action bar.
        var root = new Grid { RowDefinitions = new RowDefinitions("48,1,*,1,Auto") };

        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(20, 0) };
        var title = PurchaseSection.LocText("选择优惠券", 15, VipTheme.TextMain, FontWeight.SemiBold);
        Grid.SetColumn(title, 0);
        head.Children.Add(title);
        var closeText = PurchaseSection.Text("✕", 12, VipTheme.TextSub, FontWeight.SemiBold);
        closeText.HorizontalAlignment = HorizontalAlignment.Center;
        var close = PurchaseSection.PlainButton(new Border
        {
            Width = 28,
            Height = 28,
            Child = closeText,
        });
        close.Name = "purchase.coupon.close";
        close.VerticalAlignment = VerticalAlignment.Center;
        close.Click += (_, _) => _close();
        Grid.SetColumn(close, 1);
        head.Children.Add(close);
        Grid.SetRow(head, 0);
        root.Children.Add(head);

        var divider1 = new Border { Height = 1, Background = PurchaseSection.Brush(VipTheme.Divider) };
        Grid.SetRow(divider1, 1);
        root.Children.Add(divider1);

        Control body;
        // With no usable coupons a centered message replaces the list, and because _pendingId is
        // then null the confirm button is disabled.
        if (usable.Count == 0)
        {
            var empty = PurchaseSection.LocText("当前没有可用于该商品的优惠券", 13, VipTheme.TextSub);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            body = new Panel { MinHeight = 160, Children = { empty } };
        }
        else
        {
            // 只给首张标“最划算”。
            var list = new StackPanel { Orientation = Orientation.Vertical, Spacing = 10, Margin = new Thickness(16) };
            for (int i = 0; i < usable.Count; i++)
            {
                // Only index 0 gets the badge; a row counts as selected when its Id equals
                // _pendingId, so at most one radio is filled when the Ids are distinct.
                list.Children.Add(CouponRow(usable[i], best: i == 0, selected: _pendingId == usable[i].Id));
            }
            body = list;
        }

        // Horizontal scrolling is off, so rows are sized to the sheet width and long descriptions
        // are trimmed instead of widening the list.
        var scroller = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = body };
        Grid.SetRow(scroller, 2);
        root.Children.Add(scroller);

        var divider2 = new Border { Height = 1, Background = PurchaseSection.Brush(VipTheme.Divider) };
        Grid.SetRow(divider2, 3);
        root.Children.Add(divider2);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(20, 12)
        };

        var cancel = PurchaseSection.BorderedButton(L.T("取消"), false);
        cancel.Name = "purchase.coupon.cancel";
        cancel.Click += (_, _) => _close();
        actions.Children.Add(cancel);

        var confirm = PurchaseSection.BorderedButton(L.T("确定使用"), true);
        confirm.Name = "purchase.coupon.confirm";
        // Evaluated at build time; each row click rebuilds the sheet, so the enabled state follows
        // the latest pending Id.
        confirm.IsEnabled = _pendingId is not null;
        confirm.Click += (_, _) =>
        {
            var id = _pendingId;
            if (id is not null)
            {
                // The Id is looked up again at click time, so a coupon that left the list between
                // build and click is not applied, though the sheet still closes.
                var pick = Vm.UsableCoupons.FirstOrDefault(c => c.Id == id);
                if (pick is not null) Vm.PickCoupon(pick);
            }
            _close();
        };
        actions.Children.Add(confirm);

        Grid.SetRow(actions, 4);
        root.Children.Add(actions);

        return root;
    }

    /// <summary>
    /// Builds one clickable card with the amount on the left, the name, badge and conditions in the
    /// middle, and a radio mark on the right; the 14px columns act as gutters.
    /// </summary>
    private Button CouponRow(Coupon c, bool best, bool selected)
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("84,14,*,14,Auto") };

        var disVal = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var number = PurchaseSection.Text(PurchaseSection.Compact(c.CashMoney), 24, VipTheme.CouponText, FontWeight.Bold);
        number.VerticalAlignment = VerticalAlignment.Bottom;
        disVal.Children.Add(number);
        var unit = PurchaseSection.LocText("元", 12, VipTheme.CouponText);
        unit.VerticalAlignment = VerticalAlignment.Bottom;
        unit.Margin = new Thickness(0, 0, 0, 4);
        disVal.Children.Add(unit);
        Grid.SetColumn(disVal, 0);
        row.Children.Add(disVal);

        var info = new StackPanel { Orientation = Orientation.Vertical, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        var titleLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // An empty name falls back to a localized label built from the cash amount.
        var cname = c.Name != "" ? c.Name : L.F("{0}元VIP升级优惠券", PurchaseSection.Compact(c.CashMoney));
        titleLine.Children.Add(PurchaseSection.Text(cname, 13, VipTheme.TextMain, FontWeight.SemiBold));
        if (best)
        {
            var bestText = PurchaseSection.LocText("最划算", 10, Colors.White, FontWeight.SemiBold);
            titleLine.Children.Add(new Border
            {
                Padding = new Thickness(6, 2),
                CornerRadius = new CornerRadius(999),
                Background = VipTheme.CouponGradient,
                VerticalAlignment = VerticalAlignment.Center,
                Child = bestText,
            });
        }
        info.Children.Add(titleLine);
        // The threshold line appears only for a positive minimum spend; a zero value hides it.
        if (c.MinSpend > 0) info.Children.Add(PurchaseSection.Text(L.F("满{0}元可用", PurchaseSection.Compact(c.MinSpend)), 11, VipTheme.TextSub));
        if (!string.IsNullOrEmpty(c.Description))
        {
            var desc = PurchaseSection.Text(c.Description, 11, VipTheme.TextMuted);
            desc.TextTrimming = TextTrimming.CharacterEllipsis;
            info.Children.Add(desc);
        }
        if (c.ValidEnd is { } end)
        {
            // UTC values are converted to local time; Local or Unspecified values are printed as
            // stored.
            var local = end.Kind == DateTimeKind.Utc ? end.ToLocalTime() : end;
            // Invariant culture keeps the digits and separators the same whatever the user's
            // locale is.
            info.Children.Add(PurchaseSection.Text(L.F("到期日期：{0}", local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)), 11, VipTheme.TextMuted));
        }
        Grid.SetColumn(info, 2);
        row.Children.Add(info);

        var radio = new Panel { Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Center };
        // A selected row shows a filled accent circle with a white check stroke; any other row
        // shows an empty muted ring.
        if (selected)
        {
            radio.Children.Add(new Ellipse { Width = 18, Height = 18, Fill = PurchaseSection.Brush(VipTheme.Accent) });
            radio.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse("M4.5,9.2 L7.8,12.3 L13.5,6.2"),
                Stroke = Brushes.White,
                StrokeThickness = 1.8,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round
            });
        }
        else
        {
            radio.Children.Add(new Ellipse { Width = 18, Height = 18, Stroke = PurchaseSection.Brush(VipTheme.TextMuted), StrokeThickness = 1 });
        }
        Grid.SetColumn(radio, 4);
        row.Children.Add(radio);

        // The card's fill and border also change with selection, giving a second cue besides the
        // radio.
        var item = PurchaseSection.PlainButton(new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(10),
            Background = PurchaseSection.Brush(selected ? VipTheme.PrivPillBg : VipTheme.Surface),
            BorderBrush = PurchaseSection.Brush(selected ? VipTheme.CardBorderSelected : VipTheme.Hairline),
            BorderThickness = new Thickness(1),
            Child = row
        });
        // The name is built from the coupon Id, so each row carries its own name when the Ids are
        // distinct.
        item.Name = "purchase.coupon.item." + c.Id;
        item.HorizontalAlignment = HorizontalAlignment.Stretch;
        item.Click += (_, _) =>
        {
            // Only the pending mark changes here; Rebuild redraws the sheet from _pendingId, which
            // updates this row, the previously marked row and the confirm button.
            _pendingId = c.Id;
            Rebuild();
        };
        return item;
    }
}
