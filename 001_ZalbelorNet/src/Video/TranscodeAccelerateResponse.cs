/*
 * Checks the reply to an acceleration request. Malformed JSON or a JSON null root becomes a
 * decoding ApiException. A false state becomes a server ApiException carrying the message and the
 * msg_code value, or 0 when msg_code is absent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Video;

internal static class TranscodeAccelerateResponse
{
    /// <exception cref="Zalbelor.Net.Networking.ApiException">body 非法或业务失败。</exception>
    public static void Validate(ReadOnlySpan<byte> data)
    {
        Raw raw;
        try
        {
            raw = JsonSerializer.Deserialize<Raw>(data)
                ?? throw new JsonException("响应根为 null");
        }
        catch (JsonException ex)
        {
            throw ApiException.Decoding("加速接口响应解析失败：" + ex.Message);
        }
        if (!raw.State)
        {
            throw ApiException.Server(raw.MsgCode?.Value ?? 0, raw.Msg);
        }
    }

    private sealed record Raw(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("msg")] string Msg,
        [property: JsonPropertyName("msg_code")] FlexibleInt? MsgCode);
}
