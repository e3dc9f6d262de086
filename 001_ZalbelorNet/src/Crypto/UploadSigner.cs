/*
 * Builds upload signatures from SHA-1 hex digests. SignSource forms the string handed to an
 * IUploadSigProvider, and Sig computes the whole signature locally. Compute asks the provider
 * first and calls Sig only when the provider returns null.
 */
namespace Zalbelor.Net.Crypto;

/// <summary>
/// 115 极速秒传 / open 上传的签名算法:
/// <code>sig = upper( sha1(userKey + sha1hex(userId+fileId+quickId+pickCode+target+appId) + appKey) )</code>
/// 优先由签名提供者签名,本类同时提供回退算法。
/// </summary>
public static class UploadSigner
{
    /// <summary>用密钥参数签名:sig = upper(sha1(userKey + sha1hex(userId+fileId+quickId+pickCode+target+appId) + appKey))。</summary>
    public static string Sig(long userId, string fileId, string quickId, string pickCode, string target, int appId, string userKey, string appKey)
    {
        // The parts are joined with no separator, and the numbers become decimal text, so userId 7
        // and appId 100 give "7" + … + "100".
        var inner = PasswordCipher.Sha1Hex(userId + fileId + quickId + pickCode + target + appId);
        // Only the outer digest is upper-cased. The inner hex is embedded as Sha1Hex returns it.
        return PasswordCipher.Sha1Hex(userKey + inner + appKey).ToUpperInvariant();
    }

    /// <summary>待签名子源(由 IUploadSigProvider 签名):userKey + sha1hex(userId+sha1+target+appId)。</summary>
    public static string SignSource(long userId, string sha1, string target, int appId, string userKey)
    {
        // This matches Sig's inner hash when fileId is sha1 and quickId and pickCode are empty,
        // which is how Compute's fallback calls it.
        var inner = PasswordCipher.Sha1Hex(userId + sha1 + target + appId);
        // The result is left unhashed and carries no appKey.
        return userKey + inner;
    }

    /// <summary>计算最终 sig:优先 <paramref name="sigProvider"/>,其返回 null 时回退密钥算法。</summary>
    public static string Compute(IUploadSigProvider sigProvider, long userId, string sha1, string target, string userKey, int appId = 100, string appKey = "")
        => sigProvider.Sign(SignSource(userId, sha1, target, appId, userKey)) ?? Sig(userId, sha1, "", "", target, appId, userKey, appKey);
}
