/*
 * Two enums: reading layout mode and inline text style tags.
 */
namespace Zalbelor.Net.Ebook.Reader;

public enum ReadingMode { Paged, Scroll }

public enum StyleKindTag { Bold, Italic, Underline, Strike, Monospace, Heading, ListItem, Blockquote }
