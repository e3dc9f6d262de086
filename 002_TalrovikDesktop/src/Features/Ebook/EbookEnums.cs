/*
 * Declares the reader's option and state enumerations, including a bit-flag set for scroll phases,
 * plus the string keys under which reader settings are stored.
 */
using System;

namespace Talrovik.Desktop.Features.Ebook;

public enum EbookPageMode
{
    Flip,
    Slide,
    Scroll
}

public enum EbookTheme
{
    White,
    Warm,
    Green,
    Sepia,
    Dark
}

public enum EbookFontFamily
{
    System,
    Songti,
    Kaiti,
    Heiti,
    Fangsong
}

public enum EbookLineSpacing
{
    Compact,
    Normal,
    Relaxed
}

public enum EbookMargin
{
    Small,
    Medium,
    Large
}

public enum EbookReaderPanel
{
    Toc,
    Bookmarks,
    Highlights,
    Notes,
    Search
}

/// <summary>
/// Keys share the ebook. prefix, and the speech ones nest one level deeper under ebook.speech, with
/// separate zh and en voice keys.
/// </summary>
public static class EbookSettingsKeys
{
    public const string FontSize = "ebook.fontSize";
    public const string FontFamily = "ebook.fontFamily";
    public const string LineSpacing = "ebook.lineSpacing";
    public const string Margin = "ebook.margin";
    public const string Theme = "ebook.theme";
    public const string PageMode = "ebook.pageMode";
    public const string Columns = "ebook.columns";
    public const string ChineseVariant = "ebook.chineseVariant";
    public const string Brightness = "ebook.brightness";
    public const string SpeechRate = "ebook.speech.rate";
    public const string SpeechZhVoice = "ebook.speech.voice.zh";
    public const string SpeechEnVoice = "ebook.speech.voice.en";
}

public enum EbookScrollAnchor
{
    None,
    Top,
    Bottom
}

[Flags]
public enum EbookScrollPhase
{
    /// <summary>
    /// Each phase is its own bit so phases can be combined, for example Began | Ended is 5; None is
    /// zero, so HasFlag(None) is true for every value.
    /// </summary>
    None = 0,
    Began = 1 << 0,
    Changed = 1 << 1,
    Ended = 1 << 2,
    Cancelled = 1 << 3
}

public enum EbookReaderKey
{
    Left,
    Up,
    Right,
    Down,
    Space,
    Escape,
    F,
    T,
    Other
}

public enum EbookKeyOutcome
{
    PassThrough,
    Handled,
    RequestZoom,
    RequestClose
}

public enum EbookSpeechState
{
    Idle,
    Speaking,
    Paused
}

public enum EbookSpeechEngine
{
    Primary,
    Fallback
}

public enum EbookSpeechHighlightBase
{
    White,
    SystemYellow
}

/// <summary>
/// Members have implicit values 0 to 8 in ascending rate order, so inserting or reordering members
/// shifts their numeric values.
/// </summary>
public enum EbookSpeechRate
{
    Half,
    ThreeQuarter,
    Normal,
    OneAndQuarter,
    OneAndHalf,
    OneAndThreeQuarter,
    Twice,
    TwoAndHalf,
    Triple
}
