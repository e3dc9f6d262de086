using System;
using System.Web;

namespace Zalbelor.Net.Purchase;

/// <summary>
/// 微信二维码解析。
///
/// 购买用的二维码内容是服务器端生成的 payload,解析步骤:
///   1. 取 qrcode_url 网页链接里的 data 参数
///   2. URL 解码
///   3. 砍掉前 32 位签名
///   4. 按 2 位一组解析 16 进制为 UTF-8
///   5. 校验开头是 weixin://wxpay/bizpayurl ⇒ 即真正的收款二维码内容。
/// </summary>
public static class WeChatQrSource
{
    public const int SignatureLength = 32;
    public const string BizPayPrefix = "weixin://wxpay/bizpayurl";

    /// <summary>从整条 qrcode 链接解析。</summary>
    public static string? DecodeBizPayUrl(Uri qrcodeUrl)
    {
        ArgumentNullException.ThrowIfNull(qrcodeUrl);
        // ParseQueryString URL-decodes the value, so the string overload receives decoded data. A
        // missing data parameter returns null.
        string? data = HttpUtility.ParseQueryString(qrcodeUrl.Query)["data"];
        return data is null ? null : DecodeBizPayUrl(data);
    }

    /// <summary>从 data 参数本身解析(已 URL 解码)。</summary>
    public static string? DecodeBizPayUrl(string raw)
    {
        // The input must be longer than the 32-character signature, otherwise no hex payload
        // remains.
        if (raw.Length <= SignatureLength)
            return null;
        // Everything after the signature must be even-length valid hex; anything else yields null
        // rather than throwing.
        byte[]? bytes = HexBytes(raw[SignatureLength..]);
        if (bytes is null)
            return null;
        string s = System.Text.Encoding.UTF8.GetString(bytes);
        return s.StartsWith(BizPayPrefix, StringComparison.Ordinal) ? s : null;
    }

    /// <summary>16 进制转字节;空串、奇数长度或非法字符 → null。</summary>
    internal static byte[]? HexBytes(string hex)
    {
        if (hex.Length == 0 || hex.Length % 2 != 0)
            return null;
        var b = new byte[hex.Length / 2];
        for (int i = 0; i < b.Length; i++)
        {
            // Exactly two characters are parsed per byte under the invariant culture, so "4a"
            // gives 0x4A. Any bad pair aborts the whole decode.
            if (!byte.TryParse(hex.AsSpan(i * 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out b[i]))
                return null;
        }
        return b;
    }
}
