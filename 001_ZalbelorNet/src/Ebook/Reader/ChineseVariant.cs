namespace Zalbelor.Net.Ebook.Reader;

/// <summary>
/// Original (also None) means the text is shown without conversion.
/// </summary>
public enum ChineseVariant { Original, Simplified, Traditional, None = Original }
