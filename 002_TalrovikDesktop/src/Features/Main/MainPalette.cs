using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Talrovik.Desktop.Features.Main;

/// <summary>
/// Resource keys of the shell's semantic colors.
/// </summary>
public static class MainPalette
{
    /// <summary>
    /// Theme resource keys; renaming one breaks every lookup of that key.
    /// </summary>
    public const string DangerKey = "X115.Danger"; // red dot / red page title

    // --- Membership purchase label ---

    public const string VipGoldKey = "X115.VipGold";          // gold crown/text
    /// <summary>
    /// Background of the membership capsule.
    /// </summary>
    public const string VipCapsuleKey = "X115.VipCapsule";     // capsule background
    /// <summary>
    /// Foreground used on top of a brand-coloured fill.
    /// </summary>
    public const string OnBrandKey = "X115.OnBrand";          // text on a brand fill
}
