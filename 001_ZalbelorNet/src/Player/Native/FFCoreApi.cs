/*
 * Declares blittable structs, enums and a URL-refresh callback for a native media core: open
 * options, frame and subtitle data, dynamic-range colour data, raw planes and GPU shared-handle
 * frames. FFCoreLayout records the byte size each struct reaches under default sequential layout
 * on 64-bit.
 */
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Player.Native;

internal static class FFCoreLayout
{
    /// <summary>
    /// These sizes hold only while field order and types stay as written; e.g. FFRawFrame is four
    /// 8-byte pointers (32), four strides (16) and w, h, pix_fmt (12), giving 60, rounded up to 64.
    /// </summary>
    internal const int SizeOfFFOpenOptions = 112;
    internal const int SizeOfFFFrameInfo = 40;
    internal const int SizeOfFFReshapeCurve = 912;
    internal const int SizeOfFFVideoColor = 2852;
    internal const int SizeOfFFSubtitleEvent = 2072;
    internal const int SizeOfFFRawFrame = 64;
    internal const int SizeOfFFGpuOutConfig = 24;
    internal const int SizeOfFFGpuFrame = 56;
}

/// <summary>
/// pts_sec needs 8-byte alignment, so 4 padding bytes follow stream_type; 8 + 8 + six ints gives
/// 40.
/// </summary>
internal struct FFFrameInfo
{
    public int stream_type;      // FFStreamType
    public double pts_sec;
    public int width, height;    // 视频
    public int pix_fmt;          // AVPixelFormat->format（调试/适配用）
    public int nb_samples, channels, sample_rate; // 音频
}

internal struct FFOpenOptions
{
    public IntPtr user_agent;
    public IntPtr cookie;
    public IntPtr referer;
    public double start_at;
    public int readahead;
    public IntPtr cache_path;
    public int is_iso;
    public int prefer_sacd;      // SACD ISO 时优先选 SACD

    public long cache_cap_bytes;
    public long probesize;
    public long analyzeduration;
    public long rw_timeout;
    public int force_sw_decode;
    /// <summary>
    /// Makes the 4-byte gap after force_sw_decode explicit, which keeps adapter_luid at offset 96
    /// and the total at 112.
    /// </summary>
    public int _pad_fsw;
    public long adapter_luid;    // 显示器所在适配器 LUID（0=未知走默认）
    public int cache_readonly;   // 读回指定缓存文件
    public int http_persistent;  // HTTP 长连接开关
}

internal unsafe struct FFRawFrame                   // RawFrame（64B）
{
    public IntPtr plane0, plane1, plane2, plane3;
    public fixed int stride[4];
    public int w, h;
    public int pix_fmt;
}

internal unsafe struct FFSubtitleEvent
{
    public double start_sec, end_sec;
    public int is_bitmap;        // 1=位图 0=文本
    public fixed byte text[2048];
}

// 动态范围 meta 包（SizeOf=2852）。
internal unsafe struct FFVideoColor
{
    public int mode;             // FFVideoMode
    public int trc;
    public float sig_scale;
    public float src_peak_pq, src_min_pq;
    public float l2_slope, l2_offset, l2_power;
    public fixed float nonlinear[9], nl_offset[3], lms2rgb[9]; // 矩阵
    public FFReshapeCurve Curve0, Curve1, Curve2;              // 各分量曲线
}

// 单分量 reshaping 曲线（SizeOf=912）。
internal unsafe struct FFReshapeCurve
{
    /// <summary>
    /// Nine pivots bound at most eight segments, matching the 8 entries of method, mmr_order and
    /// mmr_const and the 8×3 of poly.
    /// </summary>
    public int num_pivots;           // 0..9
    public fixed float pivots[9];    // 码点
    public fixed int method[8];      // FFReshapeMethod（0 线性 1 多项式 2 MMR）
    public fixed float poly[24];     // 多项式系数（p0,p1,p2）
    public fixed int mmr_order[8];   // MMR 阶数
    public fixed float mmr_const[8]; // MMR 常数项
    public fixed float mmr_coef[7 * 24]; // 每段 7×24
    public float lo, hi;
}

/// <summary>
/// Ok, Eof and Again share values with the FF_ names, so either spelling compares equal.
/// </summary>
internal enum FFStatus { FF_OK = 0, FF_EOF = 1, FF_AGAIN = 2, FF_ERR = -1, Ok = FF_OK, Eof = FF_EOF, Again = FF_AGAIN }

internal enum FFStreamType { FF_STREAM_VIDEO = 0, FF_STREAM_AUDIO = 1 }

internal delegate string RefreshUrlHandler(string reason); // C# 侧刷新链接回调

// GPU 共享句柄直呈帧（SizeOf = 56）
internal struct FFGpuFrame
{
    public double pts_sec;
    public ulong shared_handle;  // DXGI 共享句柄
    public ulong acquire_key;
    public ulong release_key;
    public int w, h;
    public int slot;
    public uint pool_gen;
    public int handle_is_nt;     // 1=NT, 0=KMT
    public uint frame_id;
}

/// <summary>
/// The other fields total 20 bytes; _pad brings the size to 24.
/// </summary>
internal unsafe struct FFGpuOutConfig
{
    public fixed byte luid[8];
    public int use_nt_handle;
    public int max_w, max_h;
    public int _pad;
} // SizeOf = 24
