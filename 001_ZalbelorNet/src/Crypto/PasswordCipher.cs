using System.Security.Cryptography;
using System.Text;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Crypto;

/// <summary>
/// 密码上行（<c>captcha_sign/encode</c>）：明文 = <c>sha1hex(password) + '_' + time</c>，再用服务器下发的 RSA
/// <strong>公钥</strong>按 PKCS#1 v1.5 加密后 Base64。
/// <para>
/// 公钥兼容两种形态：(a) 去掉空白后整串可按 base64 解码——解码结果含 <c>-----BEGIN</c> 则按 PEM 处理，否则视为 DER
/// （先试 SubjectPublicKeyInfo，再试裸 PKCS#1）；(b) 完整 PEM（带 <c>-----BEGIN ...-----</c>）→
/// <see cref="RSA.ImportFromPem(ReadOnlySpan{char})"/>。
/// </para>
/// <para>
/// 每次调用都重新解析公钥，不跨调用缓存 <see cref="RSA"/> 实例。
/// </para>
/// </summary>
public static class PasswordCipher
{
    /// <summary>小写十六进制的 SHA-1。</summary>
    public static string Sha1Hex(string input) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(input)));

    /// <summary>
    /// 被加密的明文串（<c>sha1hex(password) + '_' + time</c>）。
    /// </summary>
    public static string Plaintext(string password, long time) => $"{Sha1Hex(password)}_{time}";

    /// <summary>
    /// 用 RSA 公钥加密密码凭据（PKCS#1 v1.5）。公钥格式自动识别（见类说明）。
    /// </summary>
    public static string EncryptPassword(string password, long time, string publicKey)
    {
        using RSA rsa = ParsePublicKey(publicKey);
        byte[] plainBytes = Encoding.UTF8.GetBytes(Plaintext(password, time));
        // PKCS#1 v1.5 padding takes at least 11 bytes, so the UTF-8 plaintext must be at most the
        // key size in bytes minus 11. A 40-character hex digest plus '_' plus a 10-digit time is
        // 51 bytes.
        return Convert.ToBase64String(rsa.Encrypt(plainBytes, RSAEncryptionPadding.Pkcs1));
    }

    /// <summary>
    /// 兼容两种公钥格式（PEM 完整 vs 裸 base64 DER）。
    /// </summary>
    internal static RSA ParsePublicKey(string key)
    {
        string? pem = null;
        byte[]? spki = null;

        // (a) 裸 base64 DER（或 base64 包着的 PEM）？
        if (TryBase64Decode(RemoveWhitespace(key), out byte[] decoded))
        {
            // A full PEM text never reaches this point, because its dashes make base64 decoding
            // fail. Only PEM that was itself wrapped in base64 is found here.
            string asUtf8 = Encoding.UTF8.GetString(decoded);
            if (asUtf8.Contains("-----BEGIN", StringComparison.Ordinal))
            {
                pem = asUtf8;
            }
            else
            {
                // An empty or whitespace-only key decodes to zero bytes and lands here too. Both
                // imports below then reject it.
                spki = decoded;
            }
        }

        // (b) 完整 PEM（带 BEGIN 头）？
        if (pem is null && key.Contains("-----BEGIN", StringComparison.Ordinal))
        {
            pem = key;
        }

        if (pem is not null)
        {
            RSA rsa = RSA.Create();
            try
            {
                rsa.ImportFromPem(pem.AsSpan());
                return rsa;
            }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException)
            {
                // The instance is disposed only on failure. On success ownership passes to the
                // caller, which disposes it through its using.
                rsa.Dispose();
                throw ApiException.Decoding("RSA公钥PEM解析失败");
            }
        }

        if (spki is not null)
        {
            RSA rsa = RSA.Create();
            try
            {
                rsa.ImportSubjectPublicKeyInfo(spki, out _);
                return rsa;
            }
            catch (Exception ex) when (ex is CryptographicException or ArgumentException)
            {
                // 放弃 SPKI 解析，改按裸 PKCS#1 RSAPublicKey 导入。
                try
                {
                    // The same instance is reused after the failed SubjectPublicKeyInfo import. It
                    // is disposed only when this second attempt also fails.
                    rsa.ImportRSAPublicKey(spki, out _);
                    return rsa;
                }
                catch (Exception ex2) when (ex2 is CryptographicException or ArgumentException)
                {
                    rsa.Dispose();
                    throw ApiException.Decoding("无法识别的RSA公钥格式");
                }
            }
        }

        // 既不是 PEM、也不是可解码的 base64 时显式报错。
        throw ApiException.Decoding("无法识别的RSA公钥格式");
    }

    private static string RemoveWhitespace(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    private static bool TryBase64Decode(string s, out byte[] decoded)
    {
        try
        {
            decoded = Convert.FromBase64String(s);
            return true;
        }
        catch (FormatException)
        {
            decoded = [];
            return false;
        }
    }
}
