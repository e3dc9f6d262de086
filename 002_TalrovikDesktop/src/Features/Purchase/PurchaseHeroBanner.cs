/*
 * Draws a 132-unit banner that clips its content. A theme gem image is anchored right and pushed
 * partly past the edge, and a two-line text block is layered on top of it. The whole banner is
 * rebuilt from Vm.Theme, and only ActiveTab and Theme count as relevant changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>横幅：高 132；32px 标题行（关键词按标签色着色 + 后缀）+ 14px 副标题，右侧为主题 gem 位图。</summary>
public sealed class PurchaseHeroBanner : PurchaseSection
{
    public const double Height132 = 132;

    public PurchaseHeroBanner(PurchaseCenterViewModel vm) : base(vm) { }

    protected override bool AffectedBy(string propertyName) => propertyName is "ActiveTab" or "Theme";

    protected override Control Build()
    {
        var theme = Vm.Theme;
        // ClipToBounds hides the part of the gem that the negative margin pushes outside the
        // stage.
        var stage = new Panel { Height = Height132, ClipToBounds = true };
        var gem = PurchaseSection.Png(theme.GemImage, 560);
        gem.HorizontalAlignment = HorizontalAlignment.Right;
        gem.VerticalAlignment = VerticalAlignment.Center;
        // A right margin of -120 shifts the 560-wide image 120 units past the right edge.
        gem.Margin = new Thickness(0, 0, -120, 0);
        stage.Children.Add(gem);

        var texts = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch };
        // 第一行是「关键词」+ 后缀两段 Run：关键词用标签色，后缀用正文色；右侧留 280 避让 gem。
        var line1 = new TextBlock { FontSize = 32, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 280, 0), Name = "purchase.hero.line1" };
        // Inlines may start null, so a collection is created before the runs are added.
        line1.Inlines ??= new InlineCollection();
        // The keyword and suffix are translated separately, so each keeps its own color after
        // localization.
        line1.Inlines.Add(new Run(Talrovik.Desktop.Localization.L.T(theme.Keyword)) { Foreground = PurchaseSection.Brush(theme.KeywordColor) });
        line1.Inlines.Add(new Run(Talrovik.Desktop.Localization.L.T(theme.Line1Suffix)) { Foreground = PurchaseSection.Brush(VipTheme.TextMain) });
        texts.Children.Add(line1);
        texts.Children.Add(PurchaseSection.LocText(theme.Line2, 14, VipTheme.WithOpacity(VipTheme.TextMain, 0.6)));
        stage.Children.Add(texts);
        return stage;
    }
}
