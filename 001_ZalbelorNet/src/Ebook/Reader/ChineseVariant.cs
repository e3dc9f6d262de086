namespace Zalbelor.Net.Ebook.Reader;

/// <summary>
/// Original means the text is shown without conversion.
/// </summary>
public enum ChineseVariant { Original, Simplified, Traditional }
