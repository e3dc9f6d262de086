/*
 * Five stars, filled orange up to Score and gray outlines after it, rebuilt whenever Score
 * (clamped to 0–5) or StarSize is set; a click only raises Rated, so the owner must set Score to
 * show it.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Talrovik.Desktop.UI;

/// <summary>Five stars; a click raises <see cref="Rated"/> with 1–5, clicking the current score again gives 0.</summary>
public sealed class StarRatingControl : StackPanel
{
    private int _score;
    private double _starSize = 20;

    public event Action<int>? Rated;

    public int Score { get => _score; set { _score = Math.Clamp(value, 0, 5); Rebuild(); } }

    public double StarSize { get => _starSize; set { _starSize = value; Rebuild(); } }

    public StarRatingControl()
    {
        Orientation = Orientation.Horizontal;
        Spacing = 4;
        Rebuild();
    }

    private void Rebuild()
    {
        Children.Clear();
        for (int i = 1; i <= 5; i++)
        {
            // A per-iteration copy; the handler capturing i itself would see 6 after the loop.
            int value = i;
            var star = new ClientIcon
            {
                Asset = i <= _score ? ClientIconAsset.StarSolid : ClientIconAsset.StarOutline,
                Size = _starSize,
                Foreground = i <= _score ? Brushes.Orange : Brushes.Gray,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // Clicking star 3 reports 0 at Score 3 and 3 at Score 2.
            star.PointerPressed += (_, e) => { e.Handled = true; Rated?.Invoke(value == _score ? 0 : value); };
            Children.Add(star);
        }
    }
}
