/*
 * Tells the server, through the shared ApiClient, that a document was browsed, by posting its pick
 * code as a form.
 */
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Files;

/// <summary>
/// 文档预览相关接口。
/// </summary>
public sealed class DocumentPreviewService
{
    private const string DocBehaviorUrl = "https://webapi.115.com/files/doc_behavior";

    private readonly ApiClient _client;

    public DocumentPreviewService(ApiClient client)
    {
        _client = client ?? throw new System.ArgumentNullException(nameof(client));
    }

    /// <summary>记录文档浏览行为（POST /files/doc_behavior）。</summary>
    public async System.Threading.Tasks.Task RecordBrowseAsync(string pickCode, System.Threading.CancellationToken ct = default)
    {
        System.ArgumentNullException.ThrowIfNull(pickCode);
        // Null throws, but an empty pick code silently sends nothing.
        if (pickCode.Length == 0) return;

        var form = new System.Collections.Generic.Dictionary<string, string>
        {
            ["pickcode"] = pickCode,
        };

        var env = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post(DocBehaviorUrl, form: form),
            ct).ConfigureAwait(false);
        // The reply has no payload (EmptyData), so only its state is checked.
        env.CheckState();
    }
}
