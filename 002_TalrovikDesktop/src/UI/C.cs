namespace Talrovik.Desktop.UI;

/// <summary>Theme resource keys (Themes/Colors.axaml).</summary>
public static class C
{
    public const string OnBrand = "X115.OnBrand";
    public const string IconBtn = "X115.IconBtn";
    public const string TextMuted = "X115.TextMuted";
    public const string TextMain = "X115.TextMain";
    public const string Hairline = "X115.Hairline";
    public const string Danger = "X115.Danger";
}
