namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// One vertical bar in a transfer's progress sparkline, coloured by
/// <see cref="State"/> and sized by <see cref="Fraction"/>.
/// </summary>
public sealed record TransferBarBucket(int Id, double Fraction, TransferBlockState State);
