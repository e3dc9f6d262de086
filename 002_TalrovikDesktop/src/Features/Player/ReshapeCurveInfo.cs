namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Dolby Vision 单分量整形曲线：按枢轴分段，每段为二次多项式或 MMR 预测。
/// </summary>
public sealed class ReshapeCurveInfo
{
    /// <summary>不做整形的共享实例（枢轴数 &lt; 2 时分量原样返回）。</summary>
    public static ReshapeCurveInfo Identity { get; } = new();

    public int NumPivots { get; init; }
    /// <summary>整形结果的下限。</summary>
    public float Lo { get; init; }
    /// <summary>整形结果的上限。</summary>
    public float Hi { get; init; }

    /// <summary>
    /// Up to 9 pivots bound up to 8 pieces, and only the first NumPivots entries are read. The
    /// first and last pivots never split a piece.
    /// </summary>
    public float[] Pivots { get; init; } = new float[9];
    /// <summary>每段方法：0 = 多项式，其它 = MMR。</summary>
    public int[] Method { get; init; } = new int[8];
    /// <summary>每段 3 个多项式系数（常数项、一次项、二次项）。</summary>
    public float[] Poly { get; init; } = new float[24];
    /// <summary>
    /// For each piece, the order sets how many of its three 7-term MmrCoef blocks are added. Piece
    /// p's block starts at p × 21.
    /// </summary>
    public int[] MmrOrder { get; init; } = new int[8];
    public float[] MmrConst { get; init; } = new float[8];
    /// <summary>每段 3 阶 × 7 项 MMR 系数。</summary>
    public float[] MmrCoef { get; init; } = new float[168];
}
