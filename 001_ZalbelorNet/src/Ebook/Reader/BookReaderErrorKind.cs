/*
 * One enum naming four categories of reader failure.
 */
namespace Zalbelor.Net.Ebook.Reader;

public enum BookReaderErrorKind { Api, VerifyRequired, Appealable, Decode }
