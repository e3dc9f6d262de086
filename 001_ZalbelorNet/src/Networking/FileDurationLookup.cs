/*
 * Looks up the play length of many files at once by sending one GET per file id to a fixed
 * category endpoint, with at most six requests in flight. FetchAsync runs FetchOneAsync for each
 * id under a semaphore, records each outcome at the id's position, and then keeps only the ids
 * that produced a positive duration. Any failure for a single id except cancellation leaves that
 * id out instead of failing the batch.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Networking;

internal static class FileDurationLookup
{
    private const string CategoryGetUrl = "https://webapi.115.com/category/get";
    private const int MaxConcurrency = 6;

    /// <summary>为视频节点并发查询播放时长；单个 fid 的网络、解码或业务失败都只让该项缺失。</summary>
    public static async Task<IReadOnlyDictionary<string, long>> FetchAsync(
        ApiClient client,
        IReadOnlyCollection<string> fileIds,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(fileIds);
        if (fileIds.Count == 0)
        {
            return new Dictionary<string, long>();
        }

        // The permit count is the smaller of six and the number of ids, so 3 ids get 3 permits.
        // The semaphore is disposed only after WhenAll completes.
        using var gate = new SemaphoreSlim(Math.Min(MaxConcurrency, fileIds.Count));
        // Each task writes only its own index, so the shared array needs no lock.
        var results = new (string FileId, long? Duration)[fileIds.Count];
        await Task.WhenAll(fileIds.Select(async (fileId, index) =>
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                try
                {
                    results[index] = (fileId, await FetchOneAsync(client, fileId, ct).ConfigureAwait(false));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it reaches the caller. Every other exception,
                    // including the ApiException thrown for a false state, just marks the id as
                    // missing.
                    throw;
                }
                catch (Exception)
                {
                    results[index] = (fileId, null);
                }
            }
            finally
            {
                gate.Release();
            }
        })).ConfigureAwait(false);

        // If an id appears twice, each successful lookup overwrites the earlier one in input
        // order.
        var durations = new Dictionary<string, long>(results.Length, StringComparer.Ordinal);
        foreach (var (fileId, duration) in results)
        {
            if (duration is { } value)
            {
                durations[fileId] = value;
            }
        }
        return durations;
    }

    private static async Task<long?> FetchOneAsync(ApiClient client, string fileId, CancellationToken ct)
    {
        var data = await client.RawAsync(Endpoint.Get(
            CategoryGetUrl,
            new Dictionary<string, string>
            {
                ["fid"] = fileId,
                ["format"] = "json",
            }), ct).ConfigureAwait(false);
        RawFileDurationResponse? response;
        try
        {
            // The raw body is deserialized directly into the private record rather than through
            // ApiEnvelope; serializer failures become Decoding ApiExceptions.
            response = JsonSerializer.Deserialize<RawFileDurationResponse>(data);
        }
        catch (JsonException error)
        {
            throw ApiException.Decoding(error.Message);
        }
        catch (NotSupportedException error)
        {
            throw ApiException.Decoding(error.Message);
        }
        if (response is null || !response.State)
        {
            // A JSON null body or a false state throws through FromCode. With no errno the code is
            // 0, so when error is also empty the exception counts as an unspecified server
            // failure.
            throw ApiException.FromCode(response?.Code ?? 0, response?.Error);
        }
        // A zero or negative play_long is treated as unknown and returns null, so FetchAsync drops
        // the id just as it does for a failed lookup.
        if (response.PlayLong is { Value: > 0 } duration)
        {
            return duration.Value;
        }
        return null;
    }

    private sealed record RawFileDurationResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("play_long")] FlexibleLong? PlayLong,
        [property: JsonPropertyName("errno")] FlexibleInt? Errno,
        [property: JsonPropertyName("errNo")] FlexibleInt? ErrnoCamel,
        [property: JsonPropertyName("error")] string? Error)
    {
        /// <summary>
        /// errno takes precedence over errNo. Unlike ApiEnvelope's code search, an explicit errno
        /// of 0 stops the fallback.
        /// </summary>
        public int Code => Errno?.Value ?? ErrnoCamel?.Value ?? 0;
    }
}
