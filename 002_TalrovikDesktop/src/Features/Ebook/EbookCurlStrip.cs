using System;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>One vertical slice of the curling-page mesh.</summary>
/// <remarks>
/// Each strip maps a band of the unrolled (source) page onto a band of the folded
/// (destination) surface, together with the <see cref="Shade"/> and the
/// front/<see cref="Backside"/> flag used when drawing it.
/// </remarks>
/// <param name="SourceStart">Left edge of the sampled band on the unrolled page.</param>
/// <param name="SourceEnd">Right edge of the sampled band on the unrolled page.</param>
/// <param name="DestStart">Left corner landing on the folded surface.</param>
/// <param name="DestEnd">Right corner landing on the folded surface.</param>
/// <param name="Shade">Relative light level of this strip.</param>
/// <param name="Backside">True when the back of the page is shown by this strip.</param>
public readonly record struct EbookCurlStrip(
	double SourceStart,
	double SourceEnd,
	double DestStart,
	double DestEnd,
	double Shade,
	bool Backside)
{
	/// <summary>Lower of the two destination corners.</summary>
	public double DestMin => Math.Min(DestStart, DestEnd);

	/// <summary>Higher of the two destination corners.</summary>
	public double DestMax => Math.Max(DestStart, DestEnd);

	/// <summary>Horizontal extent of the drawn quadrilateral (always positive).</summary>
	public double DestWidth => Math.Abs(DestEnd - DestStart);
}
