/*
 * Holds either a DownloadInfo or an ApiException, never both; each factory rejects null, and Value
 * returns the info or throws the stored error.
 */
using System;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Transfer;

public sealed class DownloadInfoResult
{
    private DownloadInfoResult(DownloadInfo? info, ApiException? error)
    {
        Info = info;
        Error = error;
    }

    public DownloadInfo? Info { get; }
    public ApiException? Error { get; }

    public bool IsSuccess => Info is not null;

    public static DownloadInfoResult Succeeded(DownloadInfo info)
        => new(info ?? throw new ArgumentNullException(nameof(info)), null);

    public static DownloadInfoResult Failed(ApiException error)
        => new(null, error ?? throw new ArgumentNullException(nameof(error)));

    /// <summary>
    /// Error is never null here when Info is null, because both factories set exactly one of them.
    /// </summary>
    public DownloadInfo Value => Info ?? throw Error!;
}
