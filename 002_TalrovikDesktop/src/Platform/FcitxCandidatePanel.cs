using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Platform;

/// <summary>
/// The floating panel <see cref="FcitxCandidatePanelHost"/> renders Fcitx's
/// client-side panel into: preedit in <c>AuxUp</c>, candidates, the auxiliary
/// line in <c>AuxDown</c>.
/// </summary>
/// <remarks>
/// <para>
/// The panel lives in an overlay layer above the text view, so
/// <see cref="Visual.IsHitTestVisible"/> is hard-wired to false: the panel
/// paints, hit-testing flows straight through. Do not make it interactive.
/// </para>
/// <para>Colors come from <see cref="ThemeBrush"/>, refetched on every theme change.</para>
/// </remarks>
internal sealed class FcitxCandidatePanel : Border
{
    /// <summary>
    /// Serves as both the horizontal padding and the spacing between horizontal candidates.
    /// </summary>
    private const double Gap = 10; // Space between candidates.

    private readonly ThemeBrush _brush;
    private readonly StackPanel _rows;
    private FcitxClientSidePanelState _state = FcitxClientSidePanelState.Empty;

    /// <summary>Creates the themed, non-interactive panel border.</summary>
    public FcitxCandidatePanel()
    {
        _rows = new StackPanel { Spacing = 2 };
        _brush = new ThemeBrush(this, null);
        // See the class remarks: the panel must never intercept hit-testing.
        IsHitTestVisible = false;
        CornerRadius = new CornerRadius(6);
        BorderThickness = new Thickness(1);
        Padding = new Thickness(Gap, 6);
        Child = _rows;
        BoxShadow = BoxShadows.Parse("0 4 16 0 #22000000");
        // Text blocks keep the brushes fetched when they were built. Rebuilding on attach and on
        // theme change re-reads every brush.
        AttachedToVisualTree += (_, _) => Rebuild();
        ActualThemeVariantChanged += (_, _) => Rebuild();
    }

    /// <summary>Shows <paramref name="state"/>, rebuilding its rows.</summary>
    public void Apply(FcitxClientSidePanelState state)
    {
        _state = state;
        Rebuild();
    }

    /// <summary>
    /// Rebuilds the panel rows from the current state.
    /// </summary>
    /// <remarks>
    /// Children are re-created as brushes update.
    /// </remarks>
    private void Rebuild()
    {
        // Set here rather than in the constructor so a theme change also reaches the border.
        Background = _brush["SurfaceElevated"];
        BorderBrush = _brush["CardBorder"];

        // Rows are discarded and recreated on every rebuild; nothing is reused.
        _rows.Children.Clear();

        // Row order is AuxUp, then candidates, then AuxDown. Empty parts add no row, so an empty
        // state leaves only the bordered box.
        if (_state.AuxUp.Length > 0)
            _rows.Children.Add(Line(_state.AuxUp, _brush["TextSub"]));

        if (_state.Candidates.Count > 0)
            _rows.Children.Add(BuildCandidates());

        if (_state.AuxDown.Length > 0)
            _rows.Children.Add(Line(_state.AuxDown, _brush["TextSub"]));
    }

    private StackPanel BuildCandidates()
    {
        // Vertical lists use the same tight spacing as the rows; horizontal ones separate
        // candidates by Gap.
        var column = new StackPanel
        {
            Orientation = _state.IsVertical ? Orientation.Vertical : Orientation.Horizontal,
            Spacing = _state.IsVertical ? 2 : Gap
        };

        // Page markers are plain glyphs, since the panel takes no input.
        if (_state.HasPrevPage) column.Children.Add(Line("‹", _brush["TextMuted"]));

        for (var i = 0; i < _state.Candidates.Count; i++)
        {
            var candidate = _state.Candidates[i];
            // A HighlightIndex outside the list, such as -1, highlights nothing.
            var highlighted = i == _state.HighlightIndex;

            var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            if (candidate.Label.Length > 0)
                item.Children.Add(Line(candidate.Label,
                    _brush[highlighted ? "Brand" : "TextMuted"]));
            item.Children.Add(Line(candidate.Text,
                _brush[highlighted ? "Brand" : "TextMain"]));

            // The -4 margin cancels the 4px horizontal padding, so highlighted text stays aligned
            // with its unhighlighted neighbours.
            column.Children.Add(!highlighted
                ? item
                : new Border
                {
                    Background = _brush["ActiveBg"],
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(4, 1),
                    Margin = new Thickness(-4, 0),
                    Child = item
                });
        }

        if (_state.HasNextPage) column.Children.Add(Line("›", _brush["TextMuted"]));
        return column;
    }

    private static TextBlock Line(string text, IBrush foreground) =>
        new() { Text = text, Foreground = foreground, VerticalAlignment = VerticalAlignment.Center };
}
