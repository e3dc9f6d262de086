/*
 * Builds a round avatar control. The constructor sizes and clips a Border to a circle of the given
 * diameter and hosts a CachedThumbImage that loads the face URI, with a colored initial disk as
 * its placeholder. BuildInitialBlock takes the first character and derives a hue from its code,
 * which HsvToColor turns into an RGB color.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.FamilyShare;

/// <summary>
/// Round avatar icon for a family share — shows the user's face image once loaded,
/// otherwise a colored circle with the user's initial.
/// </summary>
public sealed class ShareAvatarView : Border
{
    private readonly CachedThumbImage _image;

    public ShareAvatarView(string userName, Uri face, double size)
    {
        UserName = userName;
        Face = face;
        Width = size;
        Height = size;
        CornerRadius = new CornerRadius(size / 2.0);
        ClipToBounds = true;
        // The ellipse clip matches the circle, so the hosted image is cut to a round shape.
        Clip = new EllipseGeometry(new Rect(0, 0, size, size));
        VerticalAlignment = VerticalAlignment.Center;

        _image = new CachedThumbImage
        {
            Source = face,
            Placeholder = BuildInitialBlock(userName, size),
        };
        Child = _image;
    }

    public string UserName { get; }
    public Uri Face { get; }

    internal bool HasBitmap => _image.HasBitmap;

    internal static Border BuildInitialBlock(string userName, double size)
    {
        var letter = userName.Length > 0 ? userName.Substring(0, 1) : "?";
        // The same first character always gives the same color, and an empty name falls back to
        // hue 0.
        var hash = userName.Length > 0 ? (int)userName[0] : 0;
        // For example, 'A' is 65, and 65 * 137.5 = 8937.5, which gives 297.5 after % 360.
        var hue = hash * 137.5 % 360;

        var block = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2.0),
            Background = new SolidColorBrush(HsvToColor(hue, 0.55, 0.75)),
            Child = new TextBlock
            {
                Text = letter,
                FontSize = size * 0.45,
                FontWeight = FontWeight.Medium,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        return block;
    }

    internal static Color HsvToColor(double hue, double sat, double val)
    {
        var h = hue / 60.0;
        // For hue 297.5, h is about 4.96, so i is 4 and f is about 0.96, which selects (t, p,
        // val).
        var i = (int)Math.Floor(h) % 6;
        var f = h - Math.Floor(h);
        var p = val * (1.0 - sat);
        var q = val * (1.0 - sat * f);
        var t = val * (1.0 - sat * (1.0 - f));

        var (r, g, b) = i switch
        {
            0 => (val, t, p),
            1 => (q, val, p),
            2 => (p, val, t),
            3 => (p, q, val),
            4 => (t, p, val),
            _ => (val, p, q),
        };
        // With sat and val in 0 to 1, each channel stays within 0 to 255 before it is truncated to
        // a byte.
        return Color.FromRgb((byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
    }
}
