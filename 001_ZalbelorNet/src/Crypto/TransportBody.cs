using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Crypto;

/// <summary>
/// 加/解密之间传递的"线上传输体"：字节 + KecToken。两个字段都只是值语义。
/// 确定性纯数据（不是可变状态）。
/// </summary>
public sealed record TransportBody(byte[] Body, string KecToken);

/// <summary>
/// 可直接喂给下载器的地址。值类型（确定性数据）。
/// </summary>
/// <param name="FileName">文件名。</param>
/// <param name="FileSize">文件字节数。</param>
/// <param name="Url">可直接 GET 的下载地址。</param>
public sealed record DownloadAddress(string FileName, long FileSize, string Url)
{
    /// <summary>期望的 SHA1，下游可用它做完整性校验；未知时为 <c>null</c>。</summary>
    public string? ExpectedSha1 { get; init; }

    /// <summary>
    /// This constructor lets ExpectedSha1 be set positionally. Deconstruct still yields only the
    /// three primary values, yet record equality includes ExpectedSha1, so addresses differing only
    /// in hash are unequal.
    /// </summary>
    public DownloadAddress(string fileName, long fileSize, string url, string? expectedSha1)
        : this(fileName, fileSize, url)
    {
        ExpectedSha1 = expectedSha1;
    }
}

/// <summary>
/// 批量取文件下载地址的结果。确定性纯数据（任何修改都应构造新实例）。
/// </summary>
/// <param name="Addresses">提取码 → 可直接 GET 的地址；可能为 <c>null</c>。</param>
/// <param name="Failures">提取码 → 对应的失败原因；可能为 <c>null</c>。</param>
/// <param name="IsBatchResponse">结果是否来自批量响应。</param>
public sealed record DownloadBatchOutcome(
    IReadOnlyDictionary<string, DownloadAddress>? Addresses,
    IReadOnlyDictionary<string, ApiException>? Failures,
    bool IsBatchResponse);
