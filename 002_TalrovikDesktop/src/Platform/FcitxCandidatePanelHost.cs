using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.TextInput;

namespace Talrovik.Desktop.Platform;

/// <summary>
/// Renders Fcitx's client-side input panel into the window's overlay layer,
/// anchored just below the text caret.
/// </summary>
internal sealed class FcitxCandidatePanelHost
{
    private const double CaretGap = 4; // Distance below the text caret.

    /// <summary>
    /// The panel outlives Hide and is remounted later. _layer is non-null only while the panel is
    /// mounted in it.
    /// </summary>
    private FcitxCandidatePanel? _panel;
    private OverlayLayer? _layer;

    /// <summary>True while a panel is mounted in an overlay layer.</summary>
    public bool IsVisible => _panel is not null && _layer is not null;

    /// <summary>The panel, or null before the first non-empty update — test seam.</summary>
    internal FcitxCandidatePanel? Panel => _panel;

    /// <summary>Renders <paramref name="state"/>; hides when it is empty.</summary>
    public void Update(TextInputMethodClient? client, FcitxClientSidePanelState state)
    {
        if (client is null || state.IsEmpty)
        {
            Hide();
            return;
        }

        var visual = client.TextViewVisual;

        // Without a text view or an overlay layer there is nowhere to draw.
        var layer = visual is null ? null : OverlayLayer.GetOverlayLayer(visual);
        if (visual is null || layer is null)
        {
            Hide();
            return;
        }

        // The TextView can be re-parented; follow it into its new layer.
        if (!ReferenceEquals(layer, _layer))
        {
            // Unmounts from the old layer before switching, so the reused panel is never a child
            // of two layers.
            Hide();
            _layer = layer;
        }

        // Created on the first non-empty update and reused afterwards.
        _panel ??= new FcitxCandidatePanel();
        // The Contains check keeps repeated updates in the same layer from adding the panel twice.
        if (!layer.Children.Contains(_panel)) layer.Children.Add(_panel);

        // Applied before Place so Measure sees the new rows.
        _panel.Apply(state);
        Place(visual, client.CursorRectangle);
    }

    /// <summary>Re-anchors the panel; no-op while there is none.</summary>
    public void Reposition(TextInputMethodClient? client)
    {
        // Once hidden, _layer is null, and Place returns without moving anything.
        if (_panel is null || client?.TextViewVisual is not { } visual) return;
        Place(visual, client.CursorRectangle);
    }

    /// <summary>Unmounts the panel from the layer; no-op while hidden.</summary>
    public void Hide()
    {
        if (_panel is not null) _layer?.Children.Remove(_panel);
        _layer = null; // Forget; Update() re-resolves the layer on next use.
    }

    /// <summary>
    /// Positions <see cref="_panel"/>, which is always a child of <see cref="_layer"/>.
    /// </summary>
    /// <remarks>
    /// After the caret rectangle (in <paramref name="visual"/> coordinates),
    /// below it, or flips above when there is no room; clamped to the area so
    /// the panel never leaves the window.
    /// </remarks>
    private void Place(Visual visual, Rect caret)
    {
        if (_panel is null || _layer is null) return;

        var available = AvailableArea(visual);
        // With no known area, the panel is measured at its natural size.
        _panel.Measure(available is { Width: > 0, Height: > 0 } ? available : Size.Infinity);
        var size = _panel.DesiredSize;

        // Layer coordinates may differ from the view's; when the chain breaks,
        // the top falls back to the origin and the bottom to the top.
        var layer = _layer;
        var at = visual.TranslatePoint(caret.TopLeft, layer) ?? default;
        var belowValue = visual.TranslatePoint(caret.BottomLeft, layer) ?? at;

        // Example: width 800, panel 200, caret X 700 gives x = 600. A panel wider than the area is
        // only kept off the left edge.
        var x = available.Width > size.Width
            ? Math.Clamp(at.X, 0, available.Width - size.Width)
            : Math.Max(0, at.X);
        var y = belowValue.Y + CaretGap;

        // Example: height 600, caret 560–580, panel 100. Below would be 584, ending at 684, so it
        // flips to 560 − 4 − 100 = 456.
        if (available.Height > 0 && y + size.Height > available.Height)
            y = Math.Max(0, at.Y - CaretGap - size.Height);

        Canvas.SetLeft(_panel, x);
        Canvas.SetTop(_panel, y);
    }

    private Size AvailableArea(Visual visual)
    {
        // Prefer the layer's live bounds.
        if (_layer is { Bounds: { Width: > 0, Height: > 0 } bounds })
            return bounds.Size;

        // Before its first layout the layer has no bounds yet; its available
        // size may already be known.
        if (_layer?.AvailableSize is { Width: > 0, Height: > 0 } available)
            return available;

        // With no top level the size is zero. Then Measure uses Infinity and neither the clamp nor
        // the flip applies.
        return TopLevel.GetTopLevel(visual)?.ClientSize ?? default;
    }
}
