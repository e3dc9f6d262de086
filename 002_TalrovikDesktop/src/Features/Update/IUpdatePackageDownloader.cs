/*
 * Progress arrives as doubles through onProgress; the token defaults to CancellationToken.None, so
 * callers may leave it out.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Desktop.Features.Update;

/// <summary>
/// 把升级包下载到本地并返回本地路径。
/// </summary>
public interface IUpdatePackageDownloader
{
    Task<string> DownloadAsync(Uri url, Action<double> onProgress, CancellationToken ct = default);
}
