/*
 * Fetches a previewed file's bytes through the loader; when the download fails with HTTP 403, it
 * resolves the source again from the pick code and share id and fetches once more.
 */
using Zalbelor.Net.Networking;

namespace Talrovik.Desktop.Features.Preview;

public sealed partial class PreviewViewModel
{
    /// <summary>Downloads the file's bytes; an expired link (HTTP 403) is resolved again once and retried.</summary>
    private async Task<byte[]> FetchBytesWithRefetchOn403Async(PreviewSource source, string pickCode, CancellationToken ct)
    {
        try
        {
            return await _loader.FetchBytesAsync(source, ct).ConfigureAwait(true);
        }
        catch (ApiException e) when (e.Kind == ApiErrorKind.Http && e.Code == 403)
        {
            // A second 403 from the retried fetch is not caught here and reaches the caller.
            var fresh = await _loader.ResolveSourceAsync(pickCode, _shareId, ct).ConfigureAwait(true);
            return await _loader.FetchBytesAsync(fresh, ct).ConfigureAwait(true);
        }
    }
}
