using System.Text.Json.Serialization;

namespace Zalbelor.Net.Upload;

/// <summary>
/// Multipart credentials for an OSS resume-upload session.
/// </summary>
public sealed record OssCredentials
{
    /// <summary>
    /// OSS access key id for the STS temporary credential in this session.
    /// </summary>
    [JsonPropertyName("AccessKeyId")]
    public required string AccessKeyId { get; init; }

    /// <summary>
    /// OSS secret paired with <see cref="AccessKeyId"/>.
    /// </summary>
    [JsonPropertyName("AccessKeySecret")]
    public required string AccessKeySecret { get; init; }

    /// <summary>
    /// STS temporary security token.
    /// </summary>
    [JsonPropertyName("SecurityToken")]
    public required string SecurityToken { get; init; }

    /// <summary>
    /// ISO-8601 expiry string (e.g. <c>2024-06-15T12:00:00Z</c>). Kept as a string; parse it if timing matters.
    /// </summary>
    [JsonPropertyName("Expiration")]
    public required string Expiration { get; init; }

    /// <summary>
    /// The OSS upload endpoint to use with this credential session (e.g. <c>oss-cn-shenzhen.aliyuncs.com</c>).
    /// May be <see langword="null"/>.
    /// </summary>
    [JsonPropertyName("endpoint")]
    public string? Endpoint { get; init; }
}
