/*
 * Decodes a transcode queue poll reply into a TranscodeStatus with value equality, so successive
 * poll results can be compared. Decode maps the raw integers onto named fields and rejects status
 * codes outside the State enum.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Video;

/// <summary>
/// 视频转码状态（转码队列轮询响应）。
/// status：1 排队中 / 2 已转码 / 3 转码中 / 4 转码成功 / 127 转码失败。
/// </summary>
public sealed class TranscodeStatus : IEquatable<TranscodeStatus>
{
    /// <summary>状态值（未知值解码时报错）。</summary>
    public enum State
    {
        Queued = 1,
        Done = 2,
        Transcoding = 3,
        Success = 4,
        Failed = 127,
    }

    public required State Status { get; init; }

    /// <summary>排队队列总数。</summary>
    public required int QueueCount { get; init; }

    /// <summary>预计等待（秒；0 = 无需等待）。</summary>
    public required int EtaSeconds { get; init; }

    /// <summary>当前已加速（优先等级 2）。</summary>
    public required bool Accelerated { get; init; }

    /// <summary>
    /// Equals and GetHashCode use the same four fields, which keeps hashing consistent with
    /// equality.
    /// </summary>
    public bool Equals(TranscodeStatus? other) =>
        other is not null &&
        Status == other.Status &&
        QueueCount == other.QueueCount &&
        EtaSeconds == other.EtaSeconds &&
        Accelerated == other.Accelerated;

    public override bool Equals(object? obj) => Equals(obj as TranscodeStatus);

    public override int GetHashCode() =>
        HashCode.Combine(Status, QueueCount, EtaSeconds, Accelerated);

    /// <summary>解码转码状态响应。</summary>
    /// <exception cref="Zalbelor.Net.Networking.ApiException">body 非法 / 未知状态值。</exception>
    public static TranscodeStatus Decode(ReadOnlySpan<byte> data)
    {
        RawTranscodeStatus raw;
        try
        {
            raw = JsonSerializer.Deserialize<RawTranscodeStatus>(data)
                ?? throw new JsonException("响应根为 null");
        }
        catch (JsonException ex)
        {
            throw ApiException.Decoding("转码状态解析失败：" + ex.Message);
        }
        // IsDefined checks the raw int against the enum's values, so status 5, for example, fails
        // here instead of becoming an unnamed State.
        if (!Enum.IsDefined(typeof(State), raw.Status))
        {
            throw ApiException.Decoding($"未知转码 status 值：{raw.Status}");
        }
        // Only priority 2 counts as accelerated; any other value, including a missing one read as
        // 0, gives false.
        return new TranscodeStatus
        {
            Status = (State)raw.Status,
            QueueCount = raw.Count,
            EtaSeconds = raw.Time,
            Accelerated = raw.Priority == 2,
        };
    }

    /// <summary>
    /// Because the record is built through its constructor, fields missing from the JSON take their
    /// default of 0.
    /// </summary>
    private sealed record RawTranscodeStatus(
        [property: JsonPropertyName("status")] int Status,
        [property: JsonPropertyName("count")] int Count,
        [property: JsonPropertyName("time")] int Time,
        [property: JsonPropertyName("priority")] int Priority);
}
