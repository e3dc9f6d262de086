/*
 * Holds one cell of a transfer's progress grid. Its progress is the received share of the total,
 * computed on demand.
 */
using System;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// One cell in a transfer's progress grid.
/// </summary>
public sealed record TransferBlock
{
    public required int Id { get; init; }
    public required string Label { get; init; }
    public required long Speed { get; init; }
    public required long Received { get; init; }
    public required long Total { get; init; }
    public required TransferBlockState State { get; init; }
    public bool IsDownloadBlock { get; init; }

    /// <summary>
    /// Progress is clamped to 0..1 and gives 0 when Total is zero or negative, so 1500 of 1000
    /// gives 1.0.
    /// </summary>
    public double Progress => Total <= 0 ? 0 : Math.Min(1.0, (double)Received / Total);
}
