/*
 * Represents a failure in reader locator handling as a `LocatorErrorKind` plus a fixed localized
 * message. Instances come only from the static factories, because the constructor is private.
 */
using System;

namespace Zalbelor.Net.Ebook.Reader;

/// <summary>
/// message 本地化文案，detail 定位结构电文 —— 保留分流。
/// </summary>
public sealed class LocatorException : Exception
{
    public LocatorErrorKind Kind { get; }

    /// <summary>
    /// Null for every kind except `Malformed` and `FieldMismatch`, whose factories take a
    /// caller-supplied detail string.
    /// </summary>
    public string? Detail { get; }

    private LocatorException(LocatorErrorKind kind, string message, string? detail)
        : base(message)
    {
        Kind = kind;
        Detail = detail;
    }

    /// <summary>
    /// Each parameterless factory pairs one kind with one fixed message and leaves `Detail` null.
    /// </summary>
    public static LocatorException NegativeValue() => new(LocatorErrorKind.NegativeValue, "阅读位置不能为负数", null);

    public static LocatorException EmptyRange() => new(LocatorErrorKind.EmptyRange, "选区为空", null);

    public static LocatorException RangeTooLarge() => new(LocatorErrorKind.RangeTooLarge, "选区超出 1 MiB 上限", null);

    public static LocatorException PayloadTooLarge() => new(LocatorErrorKind.PayloadTooLarge, "定位数据超出 4096 字节上限", null);

    public static LocatorException Malformed(string detail) => new(LocatorErrorKind.Malformed, "定位数据格式错误", detail);

    public static LocatorException FieldMismatch(string detail) => new(LocatorErrorKind.FieldMismatch, "定位数据字段不符", detail);
}
