/*
 * A value-typed pair of start and length, compared by value.
 */
namespace Talrovik.Desktop.Features.Transfer;

public readonly record struct TransferHighlightRange(int Start, int Length);
