/*
 * Fetches the user's cloud-drive quota and account profile through the injected ApiClient, keeping
 * no state besides that client. Each public method sends one GET, lets the client deserialize the
 * reply into one of the private records below, then maps that record into the public SpaceInfo or
 * UserInfo result.
 */
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Files;

public sealed class UserService
{
    private readonly ApiClient _client;
    /// <summary>
    /// Rejecting null here means the readonly field is never null in later calls.
    /// </summary>
    public UserService(ApiClient client) => _client = client ?? throw new ArgumentNullException(nameof(client));

    /// <summary>GET https://webapi.115.com/files/index_info — the user&apos;s cloud-drive quota.</summary>
    public async Task<SpaceInfo> SpaceInfoAsync(CancellationToken ct = default)
    {
        var inner = (await _client.SendAsync<SpaceData>(Endpoint.Get("https://webapi.115.com/files/index_info", null), ct).ConfigureAwait(false)).SpaceInfo;
        // Only the total and used entries contribute formatted strings; the remaining amount is
        // passed as a raw size alone.
        return new SpaceInfo((long)inner.AllTotal.Size, (long)inner.AllUse.Size, (long)inner.AllRemain.Size, inner.AllTotal.SizeFormat, inner.AllUse.SizeFormat);
    }

    /// <summary>GET /user/base_info — avatar, uid, username, vip expiry.</summary>
    public async Task<UserInfo> UserInfoAsync(CancellationToken ct = default)
    {
        var b = await _client.SendAsync<BaseInfo>(Endpoint.Get(_client.ClientInfo.PassportUrl("user/base_info"), null), ct).ConfigureAwait(false);
        // Prefers the medium avatar and falls back to the small one; a missing face object yields
        // null.
        string? avatarRaw = b.Face?.FaceM ?? b.Face?.FaceS;
        // A relative or malformed URL gives a null avatar instead of throwing.
        Uri? avatar = avatarRaw is not null && Uri.TryCreate(avatarRaw, UriKind.Absolute, out var u) ? u : null;
        // A missing expire field becomes 0, which the result below maps to a null expiry, as it
        // does any negative value.
        long expiryMs = b.Expire is { } e ? e.Value : 0;
        // A missing mark3 becomes 0, and an empty or absent vip_info expire_date becomes null.
        return new UserInfo(
            b.UserId,
            b.UserName,
            avatar,
            b.Vip,
            b.Mark3 is { } m ? m.Value : 0,
            expiryMs > 0 ? DateTimeOffset.FromUnixTimeSeconds(expiryMs).UtcDateTime : null,
            string.IsNullOrEmpty(b.VipInfo?.ExpireDate) ? null : b.VipInfo!.ExpireDate);
    }

    /// <summary>
    /// These records mirror the JSON payloads, with JsonPropertyName binding each snake_case key to
    /// its property.
    /// </summary>
    private sealed record SizeEntry(
        [property: JsonPropertyName("size")] FlexibleLong Size,
        [property: JsonPropertyName("size_format")] string? SizeFormat);

    private sealed record SpaceInfoInner(
        [property: JsonPropertyName("all_total")] SizeEntry AllTotal,
        [property: JsonPropertyName("all_remain")] SizeEntry AllRemain,
        [property: JsonPropertyName("all_use")] SizeEntry AllUse);

    private sealed record SpaceData(
        [property: JsonPropertyName("space_info")] SpaceInfoInner SpaceInfo);

    private sealed record Face(
        [property: JsonPropertyName("face_s")] string? FaceS,
        [property: JsonPropertyName("face_m")] string? FaceM);

    private sealed record VipInfo(
        [property: JsonPropertyName("expire_date")] string? ExpireDate,
        [property: JsonPropertyName("is_forever")] FlexibleInt? IsForever);

    /// <summary>Flat shape of /user/base_info's <c>data</c>.</summary>
    private sealed record BaseInfo(
        [property: JsonPropertyName("user_id")] int UserId,
        [property: JsonPropertyName("user_name")] string UserName,
        [property: JsonPropertyName("face")] Face? Face,
        [property: JsonPropertyName("vip")] string? Vip,
        [property: JsonPropertyName("mark3")] FlexibleInt? Mark3,
        [property: JsonPropertyName("expire")] FlexibleLong? Expire,
        [property: JsonPropertyName("vip_info")] VipInfo? VipInfo);
}
