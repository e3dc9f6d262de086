/*
 * Checks the video services against StubServer: play info with definition gating, the HLS master
 * and media playlists it points to, link expiry, progress history and subtitles.
 * SignedInWithVideoAsync signs in the password account and seeds a zero-filled 200 KiB media file
 * at the root through the admin media endpoint, returning its pick code. SRT and ASS parsing is
 * also tested directly on text.
 */
using System.Text;
using System.Text.Json;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Video;

namespace Zalbelor.Net.Tests;

/// <summary>Play info, HLS, subtitles and play history through the library's services against the stub server.</summary>
public class PlayerTests
{
    /// <summary>
    /// Reads StubServer.Url only for its side effect; the value is discarded.
    /// </summary>
    public PlayerTests() => _ = StubServer.Url;

    private static async Task<(ApiClient Client, string PickCode)> SignedInWithVideoAsync(string name)
    {
        var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        using var http = new HttpClient();
        // The name goes into the query without escaping, so callers pass plain names.
        using var put = await http.PostAsync($"{StubServer.Url}/_admin/media/put?user_id=100001&parent=0&name={name}",
            new ByteArrayContent(new byte[200 * 1024]));
        using var doc = JsonDocument.Parse(await put.Content.ReadAsStringAsync());
        return (client, doc.RootElement.GetProperty("pick_code").GetString()!);
    }

    [Fact]
    public async Task PlayInfoGatesHigherDefinitionsForNonVipAndServesAVodPlaylist()
    {
        var (client, pc) = await SignedInWithVideoAsync("gate.mp4");
        // A discarded using declaration disposes the client when the test ends.
        using var _ = client;

        var info = await new VideoPlayService(client).PlayInfoAsync(pc, tryLocal: false);

        Assert.Equal(3, info.Definitions.Count);
        // For this non-VIP account the second definition is allowed and the third is blocked with
        // an upgrade tip; original-quality access is denied too.
        Assert.True(info.AccessFor(info.Definitions[1])!.Allowed);
        var fhd = info.AccessFor(info.Definitions[2])!;
        Assert.False(fhd.Allowed);
        Assert.True(fhd.Tip!.IsUpgrade);
        Assert.False(info.OriginAccess!.Allowed);

        using var http = new HttpClient();
        var master = await http.GetStringAsync(info.VideoUrl);
        // Using each definition's bitrate as the target selects the master-playlist variant with
        // exactly that bandwidth.
        Assert.Equal(info.Definitions.Select(d => d.Bitrate), info.Definitions.Select(d => HlsVariantSelector.SelectVariant(master, d.Bitrate).SelectedBandwidth));
        // The media playlist uri is resolved against the master url. The VOD playlist's total
        // duration must match the play info duration to three decimal places.
        var mediaUri = HlsMediaPlaylist.FirstMediaPlaylistUri(master, info.VideoUrl!)!;
        var playlist = HlsMediaPlaylist.TryParse(await http.GetStringAsync(mediaUri), mediaUri)!;
        Assert.True(playlist.IsVod);
        Assert.Equal(info.Duration, playlist.TotalDurationSec, 3);
        // The segment is fetched without any cookies and still returns data.
        Assert.NotEmpty(await http.GetByteArrayAsync(playlist.Segments[0].Url));
    }

    [Fact]
    public async Task ExpiredLinkAnswers403AndFreshPlayInfoWorks()
    {
        var (client, pc) = await SignedInWithVideoAsync("expire.mp4");
        using var _ = client;
        var service = new VideoPlayService(client);
        var old = await service.PlayInfoAsync(pc, tryLocal: false);

        // After the admin expire the old VideoUrl gets 403, while a new PlayInfoAsync call issues
        // a url that works.
        await StubServer.AdminAsync(HttpMethod.Post, "/_admin/media/expire");

        using var http = new HttpClient();
        using var denied = await http.GetAsync(old.VideoUrl);
        Assert.Equal(System.Net.HttpStatusCode.Forbidden, denied.StatusCode);
        var fresh = await service.PlayInfoAsync(pc, tryLocal: false);
        Assert.NotEmpty(await http.GetStringAsync(fresh.VideoUrl));
    }

    [Fact]
    public async Task ProgressReportedThenResumed()
    {
        var (client, pc) = await SignedInWithVideoAsync("resume.mp4");
        using var _ = client;
        var history = new PlayHistoryService(client);

        // Nothing is stored before the report, and progress reported under 1 is not returned when
        // asking with 3.
        Assert.Null(await history.PlayHistoryAsync(pc, 1));
        await history.ReportProgressAsync(pc, 42, silenced: 1);

        Assert.Equal(42, await history.PlayHistoryAsync(pc, 1));
        Assert.Null(await history.PlayHistoryAsync(pc, 3));
    }

    [Fact]
    public async Task ServerSubtitleListedRememberedAndParsed()
    {
        var (client, pc) = await SignedInWithVideoAsync("subs.mp4");
        using var _ = client;
        using var http = new HttpClient();
        // Two cues with CRLF line endings; 00:00:01,500 parses to 1.5 seconds.
        const string srt = "1\r\n00:00:01,500 --> 00:00:03,000\r\nHello\r\n\r\n2\r\n00:00:04,000 --> 00:00:05,250\r\nWorld\r\n";
        (await http.PostAsync($"{StubServer.Url}/_admin/media/put?user_id=100001&parent=0&name=subs.srt",
            new ByteArrayContent(Encoding.UTF8.GetBytes(srt)))).Dispose();
        var service = new VideoSubtitleService(client);

        // No subtitle is remembered yet, so the automatic pick is null. Remembering the only track
        // by its RememberSid makes it the automatic pick on the next call.
        var (auto, tracks) = await service.SubtitlesAsync(pc);
        Assert.Null(auto);
        var track = Assert.Single(tracks);
        await service.RememberSubtitleAsync(pc, track.RememberSid);
        Assert.Equal(track.Sid, (await service.SubtitlesAsync(pc)).Auto?.Sid);

        var cues = SubtitleParser.Parse(await http.GetStringAsync(track.Url), track.Type);
        Assert.Equal([new SubtitleCue(1.5, 3, "Hello"), new SubtitleCue(4, 5.25, "World")], cues);
        // CueAt returns the cue that covers the given time, and null in gaps: 3.5 falls after
        // Hello ends at 3 and before World starts at 4.
        Assert.Equal("Hello", SubtitleParser.CueAt(2, cues)?.Text);
        Assert.Null(SubtitleParser.CueAt(3.5, cues));
    }

    [Fact]
    public void AssDialoguesBecomeCuesWithoutOverrideTags()
    {
        const string ass = "[Script Info]\nScriptType: v4.00+\n\n[Events]\n" +
            "Format: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n" +
            "Dialogue: 0,0:00:02.00,0:00:04.50,Default,,0,0,0,,{\\b1}Bold{\\b0} line\\Nsecond\n" +
            "Dialogue: 0,0:01:00.00,0:01:01.00,Default,,0,0,0,,Later\n";

        // Text is taken from each Dialogue line per the Format fields; brace override tags are
        // dropped and \N becomes a newline.
        var cues = SubtitleParser.Parse(ass, "ass");

        Assert.Equal(2, cues.Count);
        Assert.Equal((2, 4.5), (cues[0].Start, cues[0].End));
        Assert.Equal("Bold line\nsecond", cues[0].Text);
        // A start of 0:01:00.00 is 60 seconds.
        Assert.Equal(60, cues[1].Start);
        Assert.Equal("Later", SubtitleParser.CueAt(60.5, cues)?.Text);
    }
}
