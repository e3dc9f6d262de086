/*
 * Maps one HDR video pixel to BT.709 output, with MapPixel as the entry point. MapPixel scales the
 * codes by SigScale and decodes them to PQ-coded R′G′B′, through DecodeDolbyVision for Mode 2 or
 * DecodeHdr10 otherwise, with HLG re-encoded as PQ. It then tone maps each channel separately with
 * Bt2390, from the source black/peak into the OutMinPq–OutMaxPq range, and applies the optional L2
 * trim. Finally it returns to linear light, converts gamut with Bt2020ToBt709 and encodes with
 * Bt709Oetf. The only state is the readonly PQ limits, computed once at type initialization.
 */
using System;

namespace Talrovik.Desktop.Features.Player
{
    // ============================================================
    // HdrToneMapMath —— HDR→SDR 色调映射的纯数学参照实现：
    // PQ / HLG 传递函数、BT.2390 EETF、HDR10 与 Dolby Vision 解码、
    // BT.2020→BT.709 色域转换以及 BT.709 OETF。
    // ============================================================
    public static class HdrToneMapMath
    {
        // SMPTE ST 2084 PQ EOTF（归一化线性 1.0 = 10000 nits）
        private const double PqM1 = 0.1593017578125;   // 2610/16384
        private const double PqM2 = 78.84375;          // 2523/32
        private const double PqC1 = 0.8359375;         // 3424/4096
        private const double PqC2 = 18.8515625;        // 2413/128
        private const double PqC3 = 18.6875;           // 2392/128

        /// <summary>
        /// Inverse of PqOetf, giving normalized linear light where 1.0 is 10000 nits. Signals whose
        /// p falls below c1 give 0. PqEotf(1) is exactly 1, because c2 − c3 equals 1 − c1.
        /// </summary>
        public static double PqEotf(double e)
        {
            var p = Math.Pow(Math.Max(e, 0), 1.0 / PqM2);
            var num = Math.Max(p - PqC1, 0);
            var den = PqC2 - PqC3 * p;
            return Math.Pow(num / den, 1.0 / PqM1);
        }

        public static double PqOetf(double y)
        {
            var p = Math.Pow(Math.Max(y, 0), PqM1);
            return Math.Pow((PqC1 + PqC2 * p) / (1.0 + PqC3 * p), PqM2);
        }

        // HLG 反 OETF（信号 → 场景光 [0,1]；系数对齐 ITU-R BT.2100）
        public static double HlgEotf(double e)
        {
            if (e <= 0.5) return e * e / 3.0;
            // Log segment for signals above 0.5. At e = 0.5 it gives (about 0.715 + 0.285) / 12 ≈
            // 0.0833, the same as the 0.25 / 3 of the square-law branch, so the curve has no jump.
            // At e = 1 it gives about 1.0.
            return (Math.Exp((e - 0.55991073) / 0.17883277) + 0.28466892) / 12.0;
        }

        /// <summary>
        /// ITU-R BT.2390 EETF（PQ 域）：把 [inMin, inMax] 映射到 [outMin, outMax]，
        /// 高光段用 Hermite 样条压缩，暗部按 b·(1 − E′)^powY 抬升黑位。
        /// </summary>
        public static double Bt2390(double x, double inMin, double inMax, double outMin, double outMax)
        {
            var rng = Math.Max(inMax - inMin, 1e-4);
            var b = (outMin - inMin) / rng;
            // k is where the output peak falls on the normalized input axis. When outMax is at or
            // above inMax it clamps to 1, tSta becomes 1 and the spline below is skipped.
            var k = Math.Clamp((outMax - inMin) / rng, 1e-4, 1.0);
            var tSta = 2.0 * k - 1.0;                          // 样条起点
            // b ≤ 0 时指数取 4；b > 0 时取 min(1/b, 4)。
            var powY = b > 0 ? Math.Min(1.0 / b, 4.0) : 4.0;
            var scale = k < 1.0 ? 1.0 / (1.0 + b / k * Math.Pow(1.0 - k, powY)) : 1.0;

            x = Math.Clamp(x, inMin, inMax);
            var tNorm = (x - inMin) / rng;

            // Example with inMin 0, inMax 1, outMin 0 and outMax 0.6: k = 0.6 and tSta = 0.2. So x
            // = 0.1 passes through unchanged, while x = 1 gives t = 1 and the spline returns
            // exactly k = 0.6.
            if (tSta < 1.0 && tNorm >= tSta)
            {
                var t = Math.Max((tNorm - tSta) / (1.0 - tSta), 0);
                var t2 = t * t;
                var t3 = t2 * t;
                // Hermite blend that starts at tSta with slope 1 and ends at k with slope 0, so
                // the knee joins the untouched linear part without a kink.
                tNorm = (2.0 * t3 - 3.0 * t2 + 1.0) * tSta
                      + (t3 - 2.0 * t2 + t) * (1.0 - tSta)
                      + (-2.0 * t3 + 3.0 * t2) * k;
            }

            if (tNorm < 1.0)
            {
                // The toe adds b·(1 − tNorm)^powY, which is largest at black and fades to 0 at
                // tNorm = 1. With b = 0 (output black equal to input black), scale is 1 and tNorm
                // is left unchanged.
                var normed = tNorm + b * Math.Pow(Math.Max(1.0 - tNorm, 0), powY);
                tNorm = scale * (normed - b) + b;
            }

            return tNorm * rng + inMin;
        }

        /// <summary>BT.709 OETF（输入先钳到 [0,1]）。</summary>
        public static double Bt709Oetf(double c)
        {
            c = Math.Clamp(c, 0.0, 1.0);
            // Linear segment below 0.0031308 and power-1/2.4 segment above it. Because of the
            // clamp, linear values above 1.0 (brighter than the 203-nit white set by MapPixel) and
            // negative values from the gamut matrix come out as 1.0 and 0.
            if (c < 0.0031308) return 12.92 * c;
            return 1.055 * Math.Pow(c, 1.0 / 2.4) - 0.055;
        }

        /// <summary>行主序 3×3 矩阵乘列向量。</summary>
        public static (double, double, double) Mul3(ReadOnlySpan<double> m, double x, double y, double z) =>
            (m[0] * x + m[1] * y + m[2] * z,
             m[3] * x + m[4] * y + m[5] * z,
             m[6] * x + m[7] * y + m[8] * z);

        /// <summary>10bit 有限范围 BT.2020 YCbCr（归一化码值）→ 非线性 R′G′B′（负值截为 0）。</summary>
        public static (double, double, double) DecodeHdr10(double cy, double cu, double cv)
        {
            // In 10-bit limited range, luma 64 and 940 map to 0 and 1, and chroma is centered on
            // 512 with a ±448 span. For example, chroma code 960 gives +0.5.
            var y = (cy * 1023.0 - 64.0) / 876.0;
            var u = (cu * 1023.0 - 512.0) / 896.0;
            var v = (cv * 1023.0 - 512.0) / 896.0;
            var r = y + 1.4746 * v;
            var g = y - 0.16455 * u - 0.57135 * v;
            var b = y + 1.8814 * u;
            return (Math.Max(r, 0), Math.Max(g, 0), Math.Max(b, 0));
        }

        /// <summary>
        /// 对第 <paramref name="comp"/> 个分量施加 Dolby Vision 整形曲线（多项式或 MMR），结果钳到 [Lo, Hi]。
        /// </summary>
        public static double ReshapeComponent(ReshapeCurveInfo curve, int comp, double s0, double s1, double s2)
        {
            ArgumentNullException.ThrowIfNull(curve);
            var value = comp switch
            {
                0 => s0,
                1 => s1,
                _ => s2,
            };
            // Fewer than two pivots means no segments, so the component is returned without the
            // [Lo, Hi] clamp. This matters for Identity, whose Lo and Hi are both 0.
            if (curve.NumPivots < 2) return value;

            // piece counts the interior pivots at or below value. With NumPivots 3 and Pivots [0,
            // 0.5, 1], 0.3 gives piece 0 and 0.7 gives piece 1. Values outside the pivots fall
            // into the first or last piece.
            var piece = 0;
            for (var i = 1; i < curve.NumPivots - 1; i++)
                if (value >= curve.Pivots[i]) piece++;

            if (curve.Method[piece] == 0)
            {
                double c0 = curve.Poly[piece * 3];
                double c1 = curve.Poly[piece * 3 + 1];
                value = (curve.Poly[piece * 3 + 2] * value + c1) * value + c0;
            }
            else
            {
                var s01 = s0 * s1;
                var s02 = s0 * s2;
                var s12 = s1 * s2;
                var s012 = s01 * s2;
                var order = curve.MmrOrder[piece];
                var coef = curve.MmrCoef;
                value = curve.MmrConst[piece];
                // Each piece owns 21 MMR coefficients (3 orders × 7 terms). Piece 2 starts at
                // index 42, with its second-order terms at 49 and its third-order terms at 56.
                var first = piece * 3 * 7;
                value += coef[first] * s0 + coef[first + 1] * s1 + coef[first + 2] * s2
                       + coef[first + 3] * s01 + coef[first + 4] * s02 + coef[first + 5] * s12
                       + coef[first + 6] * s012;
                if (order >= 2)
                {
                    var second = first + 7;
                    var q0 = s0 * s0;
                    var q1 = s1 * s1;
                    var q2 = s2 * s2;
                    var q01 = s01 * s01;
                    var q02 = s02 * s02;
                    var q12 = s12 * s12;
                    var q012 = s012 * s012;
                    value += coef[second] * q0 + coef[second + 1] * q1 + coef[second + 2] * q2
                           + coef[second + 3] * q01 + coef[second + 4] * q02 + coef[second + 5] * q12
                           + coef[second + 6] * q012;
                    if (order >= 3)
                    {
                        var third = first + 14;
                        value += coef[third] * q0 * s0 + coef[third + 1] * q1 * s1 + coef[third + 2] * q2 * s2
                               + coef[third + 3] * q01 * s01 + coef[third + 4] * q02 * s02
                               + coef[third + 5] * q12 * s12 + coef[third + 6] * q012 * s012;
                    }
                }
            }

            return Math.Clamp(value, curve.Lo, curve.Hi);
        }

        /// <summary>
        /// Dolby Vision 解码：整形 → 非线性矩阵 → PQ 线性 LMS → LMS→RGB → 回到 PQ。
        /// </summary>
        public static (double, double, double) DecodeDolbyVision(HdrColorInfo color, double s0, double s1, double s2)
        {
            ArgumentNullException.ThrowIfNull(color);
            s0 = Math.Clamp(s0, 0.0, 1.0);
            s1 = Math.Clamp(s1, 0.0, 1.0);
            s2 = Math.Clamp(s2, 0.0, 1.0);
            var r0 = ReshapeComponent(color.Curves[0], 0, s0, s1, s2);
            var r1 = ReshapeComponent(color.Curves[1], 1, s0, s1, s2);
            var r2 = ReshapeComponent(color.Curves[2], 2, s0, s1, s2);
            // Offsets are removed before the nonlinear matrix. Its output is treated as PQ-coded
            // LMS and linearized, so LMS-to-RGB runs in linear light. The result is re-encoded as
            // PQ, matching the channels the HDR10 path produces.
            var (l, m, s) = Mul3(color.Nonlinear,
                r0 - color.NlOffset[0], r1 - color.NlOffset[1], r2 - color.NlOffset[2]);
            var (r, g, b) = Mul3(color.Lms2Rgb, PqEotf(l), PqEotf(m), PqEotf(s));
            return (PqOetf(r), PqOetf(g), PqOetf(b));
        }

        /// <summary>
        /// 单像素 HDR→SDR：解码（HDR10 / HLG / Dolby Vision）→ BT.2390 → 可选 L2 修剪
        /// → 线性 BT.2020→BT.709 → BT.709 OETF。
        /// </summary>
        public static (double, double, double) MapPixel(HdrColorInfo color, double cy, double cu, double cv)
        {
            ArgumentNullException.ThrowIfNull(color);
            var y = cy * color.SigScale;
            var u = cu * color.SigScale;
            var v = cv * color.SigScale;

            double r, g, b;
            // Every Mode other than 2, including 0, is decoded as limited-range BT.2020 YCbCr. The
            // channels are then taken as PQ unless this is the HLG case.
            if (color.Mode == 2)
            {
                (r, g, b) = DecodeDolbyVision(color, y, u, v);
            }
            else
            {
                var (pr, pg, pb) = DecodeHdr10(y, u, v);
                if (color.Mode == 1 && color.Trc == 18)
                {
                    // HLG：场景光按 1000 nits 峰值换算到 PQ。
                    r = PqOetf(HlgEotf(pr) * 0.1);
                    // Example: full-scale HLG scene light of about 1.0 is scaled to 0.1, which
                    // PqOetf encodes as 1000 nits on the 10000-nit PQ scale.
                    g = PqOetf(HlgEotf(pg) * 0.1);
                    b = PqOetf(HlgEotf(pb) * 0.1);
                }
                else
                {
                    (r, g, b) = (pr, pg, pb);
                }
            }

            var peak = color.SrcPeakPq > 0 ? color.SrcPeakPq : DefaultPeakPq;
            // Capping black at half the peak keeps the Bt2390 input range positive whenever the
            // peak is positive.
            var black = Math.Clamp((double)color.SrcMinPq, 0.0, peak * 0.5);
            var tr = Bt2390(r, black, peak, OutMinPq, OutMaxPq);
            var tg = Bt2390(g, black, peak, OutMinPq, OutMaxPq);
            var tb = Bt2390(b, black, peak, OutMinPq, OutMaxPq);

            if (color.L2Slope != 1f || color.L2Offset != 0f || color.L2Power != 1f)
            {
                var rng = Math.Max(OutMaxPq - OutMinPq, 1e-4);
                tr = ApplyTrim(tr, rng, color);
                tg = ApplyTrim(tg, rng, color);
                tb = ApplyTrim(tb, rng, color);
            }

            // 线性光按 203 nits 参考白归一化（10000 / 203）。
            var lr = PqEotf(tr) * 49.26108374384236;
            var lg = PqEotf(tg) * 49.26108374384236;
            var lb = PqEotf(tb) * 49.26108374384236;
            // The gamut matrix must run on linear values, between PqEotf and the OETF. After the
            // 10000/203 scaling, 203 nits is 1.0.
            var (or, og, ob) = Mul3(Bt2020ToBt709, lr, lg, lb);
            return (Bt709Oetf(or), Bt709Oetf(og), Bt709Oetf(ob));
        }

        private static double ApplyTrim(double v, double rng, HdrColorInfo color)
        {
            // Works on the output PQ range normalized to [0, 1]: slope and offset shift the value,
            // the result is clamped and raised to L2Power, then mapped back. For example, slope
            // 1.2 turns the midpoint 0.5 into 0.6.
            var t = (v - OutMinPq) / rng;
            t = Math.Pow(Math.Clamp(color.L2Slope * t + color.L2Offset, 0.0, 1.0), color.L2Power);
            return t * rng + OutMinPq;
        }

        public static readonly double[] Bt2020ToBt709 =
        {
             1.660491, -0.587641, -0.072850,
            -0.124550,  1.132900, -0.008349,
            -0.018151, -0.100579,  1.118730,
        };

        // 输出 PQ 上下限：203 nits 参考白 / 0.1 nits 黑位。
        public static readonly double OutMaxPq = PqOetf(0.0203);
        public static readonly double OutMinPq = PqOetf(1e-05);

        // 源峰值缺失时的默认值：1000 nits。
        public static readonly double DefaultPeakPq = PqOetf(1000.0 / 10000.0);
    }
}
