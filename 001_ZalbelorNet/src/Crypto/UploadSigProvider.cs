namespace Zalbelor.Net.Crypto;

/// <summary>上传签名提供者入参抽象，供 ApiClient 注入。</summary>
public interface IUploadSigProvider
{
    /// <summary>
    /// The string to be signed is fully built by the caller; this interface only returns the
    /// signature for it.
    /// </summary>
    string Sign(string src);
}

/// <summary>上传 token 提供者入参抽象，供 ApiClient 注入。</summary>
public interface IUploadTokenProvider
{
    /// <summary>
    /// The same six values must be passed as the server expects for this upload, or the token does
    /// not match.
    /// </summary>
    string Token(long userId, long timestamp, long fileSize, string sha1, string sha2, string appVersion);
}
