/*
 * Wraps contact-related HTTP calls made through one shared ApiClient. It pages through the friend
 * list, reads recent contacts and friend groups, and sends text, file and multimedia messages.
 * Each read method builds a parameter dictionary, sends a GET endpoint through EnvelopeAsync and
 * calls CheckState on the envelope. It then maps the private raw records into Contact or
 * FriendGroup values, skipping rows without a usable id. Each send method first fetches a
 * websocket session id, builds a JsonObject payload and passes it to SendMessageAsync, which
 * serializes it into a form field and POSTs it. The service keeps no state besides the client, so
 * its methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Contacts;

public sealed class ContactService
{
    /// <summary>
    /// Json options for the message bodies (Unsafe encoder so Chinese text stays as is).
    /// </summary>
    private static readonly JsonSerializerOptions MessageJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Every request and every ClientInfo URL goes through this client; the constructor rejects
    /// null, so later calls use it without checks.
    /// </summary>
    private readonly ApiClient _client;

    public ContactService(ApiClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    #region Contact list.

    /// <summary>
    /// One page of friend list.
    /// </summary>
    /// <param name="page">Page index.</param>
    /// <param name="limit">Page size.</param>
    /// <param name="ct">Cancel.</param>
    /// <returns>Page.</returns>
    public async Task<ContactPage> FriendListAsync(int page = 0, int limit = 50, CancellationToken ct = default)
    {
        // Drops the raw row count that only FriendListAllAsync needs for its stop condition.
        return (await FriendListPageAsync(page, limit, ct).ConfigureAwait(false)).Page;
    }

    /// <summary>
    /// Returns the mapped page and the number of rows the server sent before filtering, so a caller
    /// can tell a truly short page from a full page that lost rows to the id filter.
    /// </summary>
    private async Task<(ContactPage Page, int RawCount)> FriendListPageAsync(int page, int limit, CancellationToken ct)
    {
        Dictionary<string, string> form = new()
        {
            ["page"] = page.ToString(CultureInfo.InvariantCulture),
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["status"] = "1",
        };

        ApiEnvelope<FriendListData> envelope = await _client
            .EnvelopeAsync<FriendListData>(Endpoint.Get(_client.ClientInfo.PmsgUrl("friend/list"), form), ct)
            .ConfigureAwait(false);
        envelope.CheckState();

        List<Contact> items = [];
        // A null data object or list gives an empty page instead of an exception.
        foreach (RawFriend row in envelope.Data?.List ?? Array.Empty<RawFriend>())
        {
            string? id = row.Fid?.Value;
            // Rows whose friend id is missing, empty or the literal "0" are dropped here, but they
            // are still counted in the raw count returned below.
            if (string.IsNullOrEmpty(id) || id == "0")
            {
                continue;               // NOSONAR(S6659): skip bad rows.
            }

            // Uses the note name if it is non-empty, else the friend name, else the id; for
            // example, a note name of "" and a null friend name gives the id. An empty friend name
            // is kept as empty.
            string name = string.IsNullOrEmpty(row.NoteName) ? row.FriendName ?? id : row.NoteName;
            // Prefers the medium avatar over the small one; a missing or non-absolute URL becomes
            // a null avatar through ParseUrl.
            string? avatarSource = row.FaceM ?? row.FaceS;
            // VIP is true only when the value is exactly 1; a missing gid becomes "0".
            items.Add(new Contact(id, name, ParseUrl(avatarSource), (row.IsVip?.Value ?? 0) == 1, row.Gid?.Value ?? "0"));
        }

        // The total falls back to the kept item count when cnt is missing; the raw count is 0 when
        // the list is null.
        return (new ContactPage(items, envelope.Data?.Cnt?.Value ?? items.Count), envelope.Data?.List?.Count ?? 0);
    }

    /// <summary>
    /// Fetch everything, bouncing keep going until we got them all.
    /// </summary>
    /// <param name="pageSize">Size per page.</param>
    /// <param name="pageCap">How many page max once (try not to crush).</param>
    /// <param name="ct">Cancel.</param>
    /// <returns>Whole list.</returns>
    public async Task<IReadOnlyList<Contact>> FriendListAllAsync(
        int pageSize = 100, int pageCap = 50, CancellationToken ct = default)
    {
        List<Contact> all = [];
        // Contacts repeated across pages are kept once, and the first occurrence wins, using
        // ordinal id comparison.
        HashSet<string> seen = new(StringComparer.Ordinal);
        int page = 0;
        // pageCap bounds the number of requests: with the defaults, at most 50 pages of 100 rows
        // are read. A pageCap of zero or less sends no request and returns an empty list.
        while (page < pageCap)
        {
            (ContactPage pageData, int rawCount) = await FriendListPageAsync(page, pageSize, ct).ConfigureAwait(false);
            foreach (Contact contact in pageData.Items)
            {
                if (seen.Add(contact.Id))
                {
                    all.Add(contact);
                }
            }

            // Stops on a short page (rows counted before bad ones are dropped), or once the unique
            // count reaches the reported total. A page that comes back exactly full keeps the loop
            // going, so with 250 friends and pageSize 100 it fetches pages 0, 1 and 2 and stops at
            // 2 because 50 is less than 100.
            if (rawCount < pageSize || all.Count >= pageData.Total)
            {
                break;
            }

            page += 1;
        }

        return all;
    }

    /// <summary>
    /// Recent ones (first screen contact list).
    /// </summary>
    /// <param name="limit">How many.</param>
    /// <param name="ct">Cancel.</param>
    /// <returns>Recent.</returns>
    public async Task<IReadOnlyList<Contact>> RecentContactsAsync(int limit = 100, CancellationToken ct = default)
    {
        // The limit is clamped into 1..100, so 0 becomes 1 and 250 becomes 100; gid and skip are
        // fixed, so only the first window of results is read.
        Dictionary<string, string> form = new()
        {
            ["gid"] = "G1",
            ["limit"] = Math.Min(Math.Max(limit, 1), 100).ToString(CultureInfo.InvariantCulture),
            ["skip"] = "0",
        };

        ApiEnvelope<RecentContactsData> envelope = await _client
            .EnvelopeAsync<RecentContactsData>(
                Endpoint.Get(_client.ClientInfo.PmsgUrl("contact/group_members_v2"), form), ct)
            .ConfigureAwait(false);
        envelope.CheckState();

        HashSet<string> seen = new(StringComparer.Ordinal);
        List<Contact> items = [];
        foreach (RawRecentItem row in envelope.Data?.List ?? Array.Empty<RawRecentItem>())
        {
            string? cid = row.CId?.Value;
            if (string.IsNullOrEmpty(cid) || cid == "0")
            {
                continue;               // NOSONAR(S6659)
            }

            // Ids containing any non-digit character are skipped, and a repeated id within the
            // same response keeps only its first row.
            if (!cid.All(char.IsDigit) || !seen.Add(cid))
            {
                continue;               // NOSONAR(S6659)
            }

            string displayName = !string.IsNullOrEmpty(row.CN) ? row.CN : cid;
            // This endpoint gives no group, so every recent contact gets the group id "0".
            items.Add(new Contact(cid, displayName, ParseUrl(row.FaceL), (row.IsVip?.Value ?? 0) == 1, "0"));
        }

        return items;
    }

    /// <summary>
    /// Friend groups.
    /// </summary>
    /// <param name="ct">Cancel.</param>
    /// <returns>Groups.</returns>
    public async Task<IReadOnlyList<FriendGroup>> FriendGroupsAsync(CancellationToken ct = default)
    {
        // Requests only page 0 with a limit of 100; this method has no paging loop.
        Dictionary<string, string> form = new()
        {
            ["page"] = "0",
            ["limit"] = "100",
            ["is_all"] = "1",
        };

        ApiEnvelope<GroupData> envelope = await _client
            .EnvelopeAsync<GroupData>(Endpoint.Get(_client.ClientInfo.PmsgUrl("friend/group"), form), ct)
            .ConfigureAwait(false);
        envelope.CheckState();

        List<FriendGroup> result = [];
        foreach (RawGroup row in envelope.Data?.List ?? Array.Empty<RawGroup>())
        {
            // Rows without an id are skipped; the pattern also binds the non-null id for the lines
            // below.
            if (row.Id is not { } id)
            {
                continue;               // NOSONAR(S6659)
            }

            // A group with no name gets a fixed prefix followed by its id value.
            string name = !string.IsNullOrEmpty(row.GroupName) ? row.GroupName : "分组" + id.Value;
            // The member count defaults to 0, and the system flag is true only when the field is
            // explicitly true; null counts as false.
            result.Add(new FriendGroup(id.Value, name, row.Cnt?.Value ?? 0, row.IsSystem == true));
        }

        return result;
    }

    #endregion Contact list.

    /// <summary>
    /// Get the websocket session for recently-contacted messages.
    /// </summary>
    /// <param name="ct">Cancel.</param>
    /// <returns>Session id (empty if none).</returns>
    private async Task<string> WebsocketSessionIdAsync(CancellationToken ct)
    {
        // This request goes to a fixed message host with ct/ac query parameters, not to a PmsgUrl
        // path like the other calls.
        Dictionary<string, string> query = new()
        {
            ["ct"] = "im",
            ["ac"] = "get_websocket_host",
        };

        ApiEnvelope<WebsocketSessionData> envelope = await _client
            .EnvelopeAsync<WebsocketSessionData>(Endpoint.Get("https://msg.115.com/", query), ct)
            .ConfigureAwait(false);
        envelope.CheckState();
        // Returns an empty string when the data or the session id is missing; the send methods
        // then post with that empty session id.
        return envelope.Data?.SessionId?.Value ?? "";
    }

    #region Contact sending.

    /// <summary>
    /// Send one text message to a contact.
    /// </summary>
    /// <param name="text">Message text.</param>
    /// <param name="contactId">Recipient uid.</param>
    /// <param name="ct">Cancel.</param>
    /// <returns>True once sent.</returns>
    public async Task<bool> SendTextAsync(string text, string contactId, CancellationToken ct = default)
    {
        // Each send fetches a new session id first, so every message takes two requests.
        string sessionId = await WebsocketSessionIdAsync(ct).ConfigureAwait(false);
        JsonObject content = new() { ["b"] = text };
        return await SendMessageAsync(contactId, sessionId, content, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Send some files to a contact.
    /// </summary>
    /// <param name="files">Files to send.</param>
    /// <param name="contactId">Recipient.</param>
    /// <param name="ct">Cancel.</param>
    /// <returns>True when done.</returns>
    public async Task<bool> SendFilesAsync(IReadOnlyList<FileItem> files, string contactId, CancellationToken ct = default)
    {
        // Only the list is null-checked; contactId is passed through unchanged.
        ArgumentNullException.ThrowIfNull(files);

        string sessionId = await WebsocketSessionIdAsync(ct).ConfigureAwait(false);

        JsonArray fileArray = [];
        foreach (FileItem file in files)
        {
            // Folders send the type "folder" and size "0". Files use Ext, or else the name's
            // extension without its dot, so "photo.JPG" with no Ext gives "JPG". An empty parent
            // id becomes "0", and a missing pickcode or sha1 becomes an empty string.
            fileArray.Add(new JsonObject
            {
                ["pickcode"] = file.PickCode ?? "",
                ["pid"] = string.IsNullOrEmpty(file.ParentId) ? "0" : file.ParentId,
                ["t"] = file.IsFolder ? "folder" : (string.IsNullOrEmpty(file.Ext) ? PathExtensionWithoutDot(file.Name) : file.Ext),
                ["n"] = file.Name,
                ["s"] = file.IsFolder ? "0" : file.Size.ToString(CultureInfo.InvariantCulture),
                ["folder"] = file.IsFolder ? 1 : 0,
                ["sha1"] = file.Sha1 ?? "",
                ["video"] = -1,
            });
        }

        JsonObject content = new() { ["file"] = fileArray };

        return await SendMessageAsync(contactId, sessionId, content, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Send a multimedia message.
    /// </summary>
    /// <param name="multimediaId">The media id.</param>
    /// <param name="subLevel">Sub level.</param>
    /// <param name="title">Title.</param>
    /// <param name="coverUrl">Cover URL.</param>
    /// <param name="coverSha1">Cover SHA-1.</param>
    /// <param name="totalFilesSize">Total size in bytes.</param>
    /// <param name="contactId">Recipient.</param>
    /// <param name="channelId">Channel id (defaults 1).</param>
    /// <param name="ct">Cancel.</param>
    /// <returns>True once sent.</returns>
    public async Task<bool> SendMultimediaAsync(
        int multimediaId,
        int subLevel,
        string title,
        Uri? coverUrl,
        string? coverSha1,
        long totalFilesSize,
        string contactId,
        int channelId = 1,
        CancellationToken ct = default)
    {
        string sessionId = await WebsocketSessionIdAsync(ct).ConfigureAwait(false);

        // The multimedia id is sent as a string, while the channel, sub level and size are sent as
        // numbers; a null cover URL becomes an empty string.
        JsonObject multimediaItem = new()
        {
            ["multimedia_id"] = multimediaId.ToString(CultureInfo.InvariantCulture),
            ["channel_id"] = channelId,
            ["sub_level"] = subLevel,
            ["title"] = title,
            ["cover_url"] = coverUrl?.AbsoluteUri ?? "",
            ["total_files_size"] = totalFilesSize,
        };
        // cover_id is added only when a hash is given, so the key is absent rather than null.
        if (coverSha1 != null)
        {
            multimediaItem["cover_id"] = coverSha1;
        }

        JsonObject content = new()
        {
            ["multimedia"] = new JsonArray { multimediaItem },
        };

        return await SendMessageAsync(contactId, sessionId, content, ct).ConfigureAwait(false);
    }

    #endregion Contact sending.


    /// <summary>
    /// The payload is serialized into a single form field with MessageJsonOptions, and from is
    /// fixed to "0". The method returns true whenever CheckState returns normally and has no path
    /// that returns false.
    /// </summary>
    private async Task<bool> SendMessageAsync(string contactId, string sessionId, JsonObject message, CancellationToken ct)
    {
        Dictionary<string, string> form = new()
        {
            ["contact_id"] = contactId,
            ["from"] = "0",
            ["session_id"] = sessionId,
            ["message"] = message.ToJsonString(MessageJsonOptions),
        };

        ApiEnvelope<EmptyData> envelope = await _client
            .EnvelopeAsync<EmptyData>(Endpoint.Post(_client.ClientInfo.PmsgUrl("message/send"), null, form), ct)
            .ConfigureAwait(false);
        envelope.CheckState();
        return true;
    }

    /// <summary>
    /// Path.GetExtension returns the last extension with its dot, or an empty string; slicing off
    /// the first character removes the dot, so "a.tar.gz" gives "gz" and "README" gives "".
    /// </summary>
    private static string PathExtensionWithoutDot(string fileName)
    {
        string ext = System.IO.Path.GetExtension(fileName);
        return ext.Length == 0 ? "" : ext[1..];
    }

    private static Uri? ParseUrl(string? value)
    {
        // Only absolute URIs are accepted; a relative value such as "/img/a.png", an unparsable
        // string or null gives null.
        return string.IsNullOrEmpty(value) ? null : Uri.TryCreate(value, UriKind.Absolute, out Uri? u) ? u : null;
    }

    #region Contact models.

    /// <summary>
    /// These records mirror the server's JSON field names through JsonPropertyName and are used
    /// only to deserialize envelopes inside this class.
    /// </summary>
    private sealed record RawFriend(
        [property: JsonPropertyName("fid")] FlexibleId? Fid,
        [property: JsonPropertyName("gid")] FlexibleId? Gid,
        [property: JsonPropertyName("note_name")] string? NoteName,
        [property: JsonPropertyName("friend_name")] string? FriendName,
        [property: JsonPropertyName("face_m")] string? FaceM,
        [property: JsonPropertyName("face_s")] string? FaceS,
        [property: JsonPropertyName("is_vip")] FlexibleInt? IsVip
    );

    /// <summary>
    /// Cnt is the server-reported total that FriendListAllAsync compares against its unique count.
    /// </summary>
    private sealed record FriendListData(
        [property: JsonPropertyName("cnt")] FlexibleInt? Cnt,
        [property: JsonPropertyName("list")] IReadOnlyList<RawFriend> List
    );

    private sealed record RawRecentItem(
        [property: JsonPropertyName("c_id")] FlexibleId? CId,
        [property: JsonPropertyName("c_n")] string? CN,
        [property: JsonPropertyName("face_l")] string? FaceL,
        [property: JsonPropertyName("is_vip")] FlexibleInt? IsVip
    );

    private sealed record RecentContactsData(
        [property: JsonPropertyName("list")] IReadOnlyList<RawRecentItem> List
    );

    private sealed record RawGroup(
        [property: JsonPropertyName("id")] FlexibleId? Id,
        [property: JsonPropertyName("group_name")] string? GroupName,
        [property: JsonPropertyName("cnt")] FlexibleInt? Cnt,
        [property: JsonPropertyName("is_system")] bool? IsSystem
    );

    private sealed record GroupData(
        [property: JsonPropertyName("list")] IReadOnlyList<RawGroup> List
    );

    private sealed record WebsocketSessionData(
        [property: JsonPropertyName("session_id")] FlexibleId? SessionId
    );

    #endregion Contact models.
}
