using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Zalbelor.Net.Purchase;

/// <summary>
/// 购买流程用到的哈希工具:UTF-8 字符串的小写十六进制 md5。
/// </summary>
public static class PurchaseCrypto
{
    public static string Md5Hex(string s)
        => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
}

/// <summary>
/// 订单密钥生成:orderkey = md5(unix 秒时间戳格式化为小数点后 20 位的字符串),
/// 与 JS 的 md5((Date.now()/1e3).toFixed(20)) 对应。
/// </summary>
public static class OrderKeyGenerator
{
    /// <summary>以给定时刻(默认当前 UTC)的 unix 秒生成 orderkey。</summary>
    public static string Make(DateTime? now = null)
    {
        // Seconds since the epoch, not milliseconds, despite the local's name; fractional seconds
        // are kept.
        double ms = ((now ?? DateTime.UtcNow) - DateTime.UnixEpoch).TotalSeconds;
        return Make(ms);
    }

    public static string Make(double timestamp)
    {
        // Any change to the formatting changes the hash, because the key is md5 of the exact text.
        return PurchaseCrypto.Md5Hex(FormatFixed20(timestamp));
    }

    // F20 + InvariantCulture:小数点后 20 位、无分组。
    internal static string FormatFixed20(double timestamp) => timestamp.ToString("F20", CultureInfo.InvariantCulture);
}
