/*
 * Maps a key and its modifiers to a player shortcut action, adding a digit for seek-to-percent,
 * and steps a playback rate along a given ladder. Both are static and keep no state; they return a
 * no-op resolution or the unchanged rate when nothing applies.
 */
using Avalonia.Input;

namespace Talrovik.Desktop.Features.Player;

public readonly record struct VideoKeyResolution(VideoShortcutAction Action, int Digit = -1)
{
    /// <summary>
    /// Only the None action counts as unhandled, so the caller can let the key through.
    /// </summary>
    public bool Handled => Action != VideoShortcutAction.None;
}

// Pure tables for the player window's keyboard map and playback-rate stepping.
public static class VideoPlayerKeyBindings
{
    // Plain (or Shift-only) keys, so app-level chords such as Cmd+R refresh stay
    // with the window, and typing in a text box is left alone.
    public static VideoKeyResolution Resolve(Key key, KeyModifiers modifiers, bool textEditing = false)
    {
        if (textEditing)
            return Pass;

        // Shift alone still resolves, selecting 10-second seeks and the help key, while any
        // Control, Alt or Meta returns Pass.
        var shift = (modifiers & KeyModifiers.Shift) != 0;
        var withNonShiftModifier = (modifiers
            & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0;
        if (withNonShiftModifier)
            return Pass;

        switch (key)
        {
            case Key.Space: return new VideoKeyResolution(VideoShortcutAction.TogglePlay);
            case Key.Escape: return new VideoKeyResolution(VideoShortcutAction.EscapeStep);
            case Key.Left:
                return new VideoKeyResolution(shift
                    ? VideoShortcutAction.SeekBackward10
                    : VideoShortcutAction.SeekBackward5);
            case Key.Right:
                return new VideoKeyResolution(shift
                    ? VideoShortcutAction.SeekForward10
                    : VideoShortcutAction.SeekForward5);
            case Key.Up: return new VideoKeyResolution(VideoShortcutAction.VolumeUp);
            case Key.Down: return new VideoKeyResolution(VideoShortcutAction.VolumeDown);
            case Key.Home: return new VideoKeyResolution(VideoShortcutAction.PlayFirst);
            case Key.End: return new VideoKeyResolution(VideoShortcutAction.PlayLast);
            case Key.OemComma: return new VideoKeyResolution(VideoShortcutAction.StepFramePrevious);
            case Key.OemPeriod: return new VideoKeyResolution(VideoShortcutAction.StepFrameNext);
            // Unshifted OemQuestion falls through and ends as Pass.
            case Key.OemQuestion when shift:
                return new VideoKeyResolution(VideoShortcutAction.ToggleShortcutHelp);
        }

        // D0..D9 and NumPad0..NumPad9 give 0..9 as Digit; Shift plus a digit reaches the letter
        // switch and passes.
        if (!shift && DigitOf(key) is { } percent)
            return new VideoKeyResolution(VideoShortcutAction.SeekToPercent, percent);

        // Letters ignore Shift, so Shift+K also toggles play.
        return key switch
        {
            // K toggles play; J/L seek 10 seconds.
            Key.K => new VideoKeyResolution(VideoShortcutAction.TogglePlay),
            Key.J => new VideoKeyResolution(VideoShortcutAction.SeekBackward10),
            Key.L => new VideoKeyResolution(VideoShortcutAction.SeekForward10),
            Key.F => new VideoKeyResolution(VideoShortcutAction.ToggleFullScreen),
            Key.M => new VideoKeyResolution(VideoShortcutAction.ToggleMute),
            Key.N => new VideoKeyResolution(VideoShortcutAction.PlayNext),
            Key.P => new VideoKeyResolution(VideoShortcutAction.PlayPrevious),
            // C toggles subtitles.
            Key.C => new VideoKeyResolution(VideoShortcutAction.ToggleSubtitle),
            _ => Pass
        };
    }

    // Top-row digits and the number pad.
    private static int? DigitOf(Key key) => key switch
    {
        >= Key.D0 and <= Key.D9 => key - Key.D0,
        >= Key.NumPad0 and <= Key.NumPad9 => key - Key.NumPad0,
        _ => null
    };

    /// <summary>
    /// Steps to the next higher (+1) or lower (-1) rate in the ladder,
    /// clamped at both ends; an off-ladder rate steps from 1x.
    /// </summary>
    public static float StepRate(IReadOnlyList<float> rates, float current, int direction)
    {
        // Example with the ladder 0.5, 1, 1.5, 2: current 1.5 stepped up gives 2, current 2
        // stepped up stays 2, and an off-ladder 1.25 stepped up starts from 1 and gives 1.5.
        ArgumentNullException.ThrowIfNull(rates);
        // An empty ladder returns the current rate unchanged.
        if (rates.Count == 0) return current;
        var index = -1;
        for (var i = 0; i < rates.Count; i++)
            if (MathF.Abs(rates[i] - current) < 0.001f) { index = i; break; }
        if (index < 0)
        {
            for (var i = 0; i < rates.Count; i++)
                if (MathF.Abs(rates[i] - 1f) < 0.001f) { index = i; break; }
            // If 1x is also missing, stepping starts from the first entry.
            if (index < 0) index = 0;
        }
        // Because both ends are clamped, a direction other than +1 or -1 moves by its own size but
        // never leaves the list.
        var next = Math.Min(Math.Max(0, index + direction), rates.Count - 1);
        return rates[next];
    }

    /// <summary>
    /// Default resolution: action None, Digit -1, Handled false.
    /// </summary>
    private static readonly VideoKeyResolution Pass = new(VideoShortcutAction.None);
}
