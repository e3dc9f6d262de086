/*
 * An exception whose Kind tells which safe-pay check stopped the form from being built.
 */
namespace Zalbelor.Net.Purchase;

public sealed class SafepayException : Exception
{
    public SafepayErrorKind Kind { get; }

    public SafepayException(SafepayErrorKind kind) => Kind = kind;
}
