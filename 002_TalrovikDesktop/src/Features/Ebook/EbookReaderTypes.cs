namespace Talrovik.Desktop.Features.Ebook;

/// <summary>One page or a two-page spread.</summary>
public enum EbookColumns { One, Two }

/// <summary>How a decoration is drawn under or behind its text.</summary>
public enum EbookDecorationStyle { Background, Underline, Wavy, Highlight, Note }

/// <summary>A paginator that may run off the UI thread.</summary>
public interface IBackgroundEbookPaginator : IEbookPaginator;

/// <summary>An image decoder that may run off the UI thread.</summary>
public interface IBackgroundEbookImageDecoder : IEbookImageDecoder;
