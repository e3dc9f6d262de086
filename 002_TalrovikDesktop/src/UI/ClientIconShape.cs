using Avalonia.Media;

namespace Talrovik.Desktop.UI;

/// <summary>One drawn shape of a parsed SVG icon.</summary>
public sealed record ClientIconShape(Geometry Geometry, bool Filled, bool Stroked, double StrokeThickness)
{
    public Color? FillColor { get; init; }
    public Color? StrokeColor { get; init; }
    public IBrush? FillBrush { get; init; }
    public IBrush? StrokeBrush { get; init; }
    public ClientIconTextRun? TextRun { get; init; }
}

/// <summary>Asset names of the icon enums under Assets/Icons.</summary>
public static class ClientIconAssetNames
{
    public static string AssetPath(this ClientIconAsset asset) => "Client/public/" + Snake(asset.ToString());

    public static string AssetName(this ShelfIconAsset asset) => "Client/video_shelf/" + Snake(asset.ToString());

    private static string Snake(string name)
    {
        var sb = new System.Text.StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            if (char.IsUpper(name[i]) && i > 0) sb.Append('_');
            sb.Append(char.ToLowerInvariant(name[i]));
        }
        return sb.ToString();
    }
}

/// <summary>Typefaces for SVG text elements.</summary>
public static class SvgFonts
{
    public static Typeface Resolve(string? family, string? weight, string? style)
    {
        var w = weight switch
        {
            "bold" or "bolder" => FontWeight.Bold,
            _ when int.TryParse(weight, out var n) => (FontWeight)n,
            _ => FontWeight.Normal,
        };
        var s = style is "italic" or "oblique" ? FontStyle.Italic : FontStyle.Normal;
        var name = string.IsNullOrWhiteSpace(family) ? FontFamily.Default.Name : family.Split(',')[0].Trim(' ', '\'', '"');
        return new Typeface(name, s, w);
    }
}
