/*
 * Converts one set of speech speed choices into each form the speech code uses (a multiplier, a
 * stored string, a 0 to 1 engine rate and a words-per-minute figure) and defines the immutable
 * utterance and event argument objects handed to backends. Saved settings come back through
 * Restored, which accepts older word labels as well as the raw strings written by ToRawValue.
 */
using System;
using System.Collections.Generic;

namespace Talrovik.Desktop.Features.Ebook;

public static class EbookSpeechRateValues
{
    public const float AvDefaultSpeechRate = 0.5f;
    public const float AvMinimumSpeechRate = 0f;
    public const float AvMaximumSpeechRate = 1f;

    /// <summary>
    /// Words per minute at the 1x multiplier; LegacyWordsPerMinute scales it, so 1.5x gives 180 *
    /// 1.5 = 270.
    /// </summary>
    private const float LegacyBaseWordsPerMinute = 180f;

    public static float Multiplier(this EbookSpeechRate value) => value switch
    {
        EbookSpeechRate.Half => 0.5f,
        EbookSpeechRate.ThreeQuarter => 0.75f,
        EbookSpeechRate.Normal => 1f,
        EbookSpeechRate.OneAndQuarter => 1.25f,
        EbookSpeechRate.OneAndHalf => 1.5f,
        EbookSpeechRate.OneAndThreeQuarter => 1.75f,
        EbookSpeechRate.Twice => 2f,
        EbookSpeechRate.TwoAndHalf => 2.5f,
        EbookSpeechRate.Triple => 3f,
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// These strings and those matched in FromRawValue must stay identical so a stored value
    /// round-trips; matching is on exact text, so "1" instead of "1.0" comes back as null.
    /// </summary>
    public static string ToRawValue(this EbookSpeechRate value) => value switch
    {
        EbookSpeechRate.Half => "0.5",
        EbookSpeechRate.ThreeQuarter => "0.75",
        EbookSpeechRate.Normal => "1.0",
        EbookSpeechRate.OneAndQuarter => "1.25",
        EbookSpeechRate.OneAndHalf => "1.5",
        EbookSpeechRate.OneAndThreeQuarter => "1.75",
        EbookSpeechRate.Twice => "2.0",
        EbookSpeechRate.TwoAndHalf => "2.5",
        EbookSpeechRate.Triple => "3.0",
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    public static EbookSpeechRate? FromRawValue(string raw) => raw switch
    {
        "0.5" => EbookSpeechRate.Half,
        "0.75" => EbookSpeechRate.ThreeQuarter,
        "1.0" => EbookSpeechRate.Normal,
        "1.25" => EbookSpeechRate.OneAndQuarter,
        "1.5" => EbookSpeechRate.OneAndHalf,
        "1.75" => EbookSpeechRate.OneAndThreeQuarter,
        "2.0" => EbookSpeechRate.Twice,
        "2.5" => EbookSpeechRate.TwoAndHalf,
        "3.0" => EbookSpeechRate.Triple,
        _ => null,
    };

    /// <summary>
    /// Null and any unrecognised string fall back to Normal, and the three word labels map to
    /// nearby multipliers; null never reaches the last arm because the second arm already matches
    /// it.
    /// </summary>
    public static EbookSpeechRate Restored(string? storedValue) => storedValue switch
    {
        "slow" => EbookSpeechRate.ThreeQuarter,
        "normal" or null => EbookSpeechRate.Normal,
        "fast" => EbookSpeechRate.OneAndQuarter,
        _ => FromRawValue(storedValue!) ?? EbookSpeechRate.Normal,
    };

    public static string DisplayName(this EbookSpeechRate value) =>
        Localization.L.F("{0}倍", value.ToRawValue());

    /// <summary>
    /// Maps the multiplier onto the 0 to 1 scale in two linear pieces with 1x at 0.5: up to 1x the
    /// multiplier is halved, so 0.5x gives 0.25; above it, 1x to 3x spreads over 0.5 to 1, so 2x
    /// gives (2 - 1) / 2 = 0.5, then 0.5 + 0.25 = 0.75, and 3x gives exactly 1.
    /// </summary>
    public static float Value(this EbookSpeechRate value)
    {
        var multiplier = value.Multiplier();
        if (multiplier <= 1f)
        {
            return Math.Max(AvMinimumSpeechRate, 0.5f * multiplier);
        }

        var normalized = (multiplier - 1f) / 2f;
        return Math.Min(AvMaximumSpeechRate, 0.5f + 0.5f * normalized);
    }

    public static float LegacyWordsPerMinute(this EbookSpeechRate value) =>
        LegacyBaseWordsPerMinute * value.Multiplier();

    /// <summary>
    /// Ordered from slowest to fastest.
    /// </summary>
    public static IReadOnlyList<EbookSpeechRate> AllCases { get; } =
    [
        EbookSpeechRate.Half,
        EbookSpeechRate.ThreeQuarter,
        EbookSpeechRate.Normal,
        EbookSpeechRate.OneAndQuarter,
        EbookSpeechRate.OneAndHalf,
        EbookSpeechRate.OneAndThreeQuarter,
        EbookSpeechRate.Twice,
        EbookSpeechRate.TwoAndHalf,
        EbookSpeechRate.Triple,
    ];
}

/// <summary>
/// Carries the rate in both forms, the 0 to 1 value and words per minute, so each backend can read
/// the one it needs; Text and Language reject null while Voice may be null.
/// </summary>
public sealed class EbookSpeechUtterance(
    string text,
    float rate,
    float legacyWordsPerMinute,
    EbookSpeechVoice? voice,
    string language)
{
    public string Text { get; } = text ?? throw new ArgumentNullException(nameof(text));

    public float Rate { get; } = rate;

    public float LegacyWordsPerMinute { get; } = legacyWordsPerMinute;

    public EbookSpeechVoice? Voice { get; } = voice;

    public string Language { get; } = language ?? throw new ArgumentNullException(nameof(language));
}

public sealed class EbookSpeechRangeEventArgs(
    EbookSpeechUtterance utterance,
    EbookTextRange characterRange) : EventArgs
{
    public EbookSpeechUtterance Utterance { get; } =
        utterance ?? throw new ArgumentNullException(nameof(utterance));

    public EbookTextRange CharacterRange { get; } = characterRange;
}

public sealed class EbookSpeechFinishedEventArgs(
    EbookSpeechUtterance utterance,
    bool finishedSpeaking) : EventArgs
{
    public EbookSpeechUtterance Utterance { get; } =
        utterance ?? throw new ArgumentNullException(nameof(utterance));

    public bool FinishedSpeaking { get; } = finishedSpeaking;
}
