/*
 * Enums classifying annotations and the colour and drawing style of highlights.
 */
namespace Zalbelor.Net.Ebook.Reader;

public enum AnnotationType { Bookmark, Highlight, Note }
public enum HighlightColor { Red, Orange, Yellow, Green, Blue, Purple }
public enum HighlightStyle { Background, Underline, Wavy }
