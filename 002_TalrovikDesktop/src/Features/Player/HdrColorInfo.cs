namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 一帧 HDR 色彩信息的只读快照，供 <see cref="HdrToneMapMath.MapPixel"/> 使用。
/// </summary>
public sealed class HdrColorInfo
{
    /// <summary>
    /// 共享的不可变 SDR 实例（<c>Mode</c> = 0）。
    /// </summary>
    public static HdrColorInfo Sdr { get; } = new();

    /// <summary>0 = 不做色彩映射；1 = HDR10 / HLG 色调映射；2 = Dolby Vision。</summary>
    public int Mode { get; init; }
    /// <summary>
    /// 源传递特性编号；Mode 1 下 18 表示 HLG。
    /// </summary>
    public int Trc { get; init; }
    /// <summary>源峰值亮度（PQ 域；≤ 0 时使用默认 1000 nits）。</summary>
    public float SrcPeakPq { get; init; }
    /// <summary>
    /// Source black in PQ. MapPixel clamps it to between 0 and half the peak.
    /// </summary>
    public float SrcMinPq { get; init; }
    /// <summary>
    /// Multiplier applied to the three input code values before decoding. The default of 1 leaves
    /// them unchanged.
    /// </summary>
    public float SigScale { get; init; } = 1f;

    // Dolby Vision L2 修剪参数。
    public float L2Slope { get; init; } = 1f;
    /// <summary>
    /// The L2 defaults form an identity trim, and MapPixel skips the trim at exactly these values.
    /// </summary>
    public float L2Offset { get; init; }
    public float L2Power { get; init; } = 1f;

    // Dolby Vision 矩阵与整形曲线。
    // Nonlinear/Lms2Rgb: row-major 3×3；NlOffset: 3 个分量偏移。
    // Curves: 每个分量一条整形曲线。
    public double[] Nonlinear { get; init; } = new double[9];
    public double[] NlOffset { get; init; } = new double[3];
    public double[] Lms2Rgb { get; init; } = new double[9];
    /// <summary>
    /// By default every component uses the shared Identity curve, which passes values through
    /// unreshaped.
    /// </summary>
    public ReshapeCurveInfo[] Curves { get; init; } =
    {
        ReshapeCurveInfo.Identity, ReshapeCurveInfo.Identity, ReshapeCurveInfo.Identity,
    };

    /// <summary>是否需要色调映射。</summary>
    public bool NeedsToneMap => Mode != 0;
}
