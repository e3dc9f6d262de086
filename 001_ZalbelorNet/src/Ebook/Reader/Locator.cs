/*
 * Enums for locator format, kind, scope and validation errors; each uses implicit values starting
 * at zero in declaration order.
 */
namespace Zalbelor.Net.Ebook.Reader;

public enum LocatorFormat { Epub, Txt, Mobi, Azw, Azw3, Fb2, Pdf, Cbz }
public enum LocatorKind { Point, Page, Range }
public enum LocatorScopeKind { Whole, Spine, Stream, Page, ImagePage }

public enum LocatorErrorKind
{
    NegativeValue, EmptyRange, RangeTooLarge, PayloadTooLarge, Malformed, FieldMismatch
}
