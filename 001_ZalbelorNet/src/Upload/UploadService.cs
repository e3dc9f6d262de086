/*
 * Uploads one local file in three steps. HashAsync computes SHA-1 of the whole file and of its
 * first block. InitAsync sends both hashes in a signed, encoded init request and learns either
 * that the bytes are already stored (instant) or which bucket and object key to write. SendAsync
 * then gets temporary object-storage credentials and puts the bytes, either in one request below
 * MultipartThreshold or as a multipart upload that reports its resume state after each part.
 * UploadAsync chains the three steps; UploadEngine calls them one by one so it can keep the resume
 * state.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using Zalbelor.Net.Crypto;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Upload;

/// <summary>
/// File upload: hash, an encrypted init (instant upload when the account already stores the same
/// bytes), then the bytes to object storage, in one request or in resumable parts.
/// </summary>
public sealed class UploadService
{
    /// <summary>Files from this size on go up in parts.</summary>
    internal long MultipartThreshold = 8L << 20;
    /// <summary>
    /// Example: a 10 MiB file is at or above the 8 MiB threshold and goes in 3 parts of 4, 4 and 2
    /// MiB. Resume state carries its own PartSize, so changing this field does not move the parts
    /// of an upload already under way.
    /// </summary>
    internal long PartSize = 4L << 20;

    private readonly ApiClient _client;
    private readonly IUploadTokenProvider _tokens;
    private readonly IEc115Codec _ec115;
    private readonly IUploadSigProvider _sig;
    /// <summary>
    /// A separate client for object storage, with cookies off. Its 10-minute timeout applies to
    /// each request, so a whole part or a single-request upload must finish within it.
    /// </summary>
    private readonly HttpClient _oss = new(new SocketsHttpHandler { UseCookies = false }) { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Fetched from the info endpoint on the first InitAsync and reused by every later call for the
    /// life of this instance.
    /// </summary>
    private string? _userKey;

    public UploadService(ApiClient client, IUploadTokenProvider tokens, IEc115Codec ec115, IUploadSigProvider sig)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _tokens = tokens;
        _ec115 = ec115;
        _sig = sig;
    }

    public int AppId { get; set; } = UploadConfig.AppId;
    public string AppKey { get; set; } = UploadConfig.AppKey;
    public string AppVersion { get; set; } = "";

    private static string UploadUrl(string path) => $"https://uplb.{InsecureRedirectUpgrade.OwnDomains[0]}/upload/{path}";

    /// <summary>Uploads one file into folder <paramref name="targetCid"/>; progress runs 0..1.</summary>
    public async Task<UploadOutcome> UploadAsync(string path, string fileName, string targetCid,
        Action<double>? onProgress = null, CancellationToken ct = default)
    {
        // Progress jumps to 1 on an instant upload; otherwise it is sent/size, and an empty file
        // counts as 1.
        var size = new FileInfo(path).Length;
        var (sha1, preId) = await HashAsync(path, ct).ConfigureAwait(false);
        var (init, _) = await InitAsync(fileName, size, sha1, preId, targetCid, null, ct).ConfigureAwait(false);
        if (init is InitUploadResult.Instant instant)
        {
            onProgress?.Invoke(1);
            return new UploadOutcome.Instant(instant.PickCode);
        }
        var pickCode = await SendAsync(path, size, (InitUploadResult.NeedUpload)init, null, null,
            sent => onProgress?.Invoke(size == 0 ? 1 : (double)sent / size), ct).ConfigureAwait(false);
        return new UploadOutcome.Uploaded(pickCode);
    }

    /// <summary>SHA-1 of the whole file and of its first 128 KiB (upper-case hex).</summary>
    public static async Task<(string Sha1, string PreId)> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, UploadSourceFile.Share, 1 << 20, true);
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        var buffer = new byte[1 << 20];
        string? preId = null;
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // preId comes from the first read only, up to 128 KiB of it. For an empty file there
            // is no read, so the fallback below hashes empty input.
            if (preId is null)
                preId = Convert.ToHexString(SHA1.HashData(buffer.AsSpan(0, (int)Math.Min(read, 128 * 1024))));
            whole.AppendData(buffer, 0, read);
            total += read;
        }
        return (Convert.ToHexString(whole.GetHashAndReset()), preId ?? Convert.ToHexString(SHA1.HashData([])));
    }

    /// <summary>
    /// Asks to store a file: the account may already hold its bytes (instant), else where to put them.
    /// With <paramref name="uploadPath"/> ("a/b") the server makes those folders under the target first;
    /// RootCid is then the id of "a".
    /// </summary>
    public async Task<(InitUploadResult Result, string? RootCid)> InitAsync(string fileName, long size, string sha1, string preId,
        string targetCid, string? uploadPath = null, CancellationToken ct = default)
    {
        // With no session, user id 0 is sent.
        var userId = _client.SessionStore.Session?.UserId ?? 0;
        var userKey = _userKey ??= (await _client.SendAsync<InfoData>(Endpoint.Get(UploadUrl("info")), ct).ConfigureAwait(false)).UserKey;
        var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var target = "U_1_" + targetCid;
        var form = new Dictionary<string, string>
        {
            ["appid"] = AppId.ToString(),
            ["appversion"] = AppVersion,
            ["userid"] = userId.ToString(),
            ["filename"] = fileName,
            ["filesize"] = size.ToString(),
            ["fileid"] = sha1,
            ["preid"] = preId,
            ["target"] = target,
            ["t"] = t.ToString(),
            ["token"] = _tokens.Token(userId, t, size, sha1, preId, AppVersion),
            ["sig"] = UploadSigner.Compute(_sig, userId, sha1, target, userKey, AppId, AppKey),
        };
        // The field is sent only when a path is given; without it the server makes no folders.
        if (!string.IsNullOrEmpty(uploadPath)) form["upload_path"] = uploadPath;
        var body = TransportCipher.BuildInituploadBody(_ec115, userId, form);
        var raw = await _client.RawAsync(Endpoint.PostRaw(UploadUrl("init"), body.Body,
            query: new Dictionary<string, string> { ["k_ec"] = body.KecToken }), ct).ConfigureAwait(false);
        byte[] plain;
        // The response is decoded with the codec. If decoding throws, the bytes are parsed as they
        // came.
        try { plain = _ec115.Decode(raw); }
        catch (Exception) { plain = raw; }
        var data = ApiEnvelope<InitData>.Parse(plain).Result();
        // Only status "instant" means the file is already stored; any other status means the bytes
        // must be sent, and missing fields become empty strings.
        InitUploadResult result = data.Status == "instant"
            ? new InitUploadResult.Instant(data.FileId ?? "", data.PickCode ?? "")
            : new InitUploadResult.NeedUpload(data.Bucket ?? "", data.Object ?? "", data.Callback ?? "", data.CallbackVar ?? "", data.PickCode ?? "");
        return (result, data.RootCid);
    }

    /// <summary>Temporary object-storage credentials.</summary>
    public async Task<OssCredentials> TokenAsync(CancellationToken ct = default) =>
        System.Text.Json.JsonSerializer.Deserialize<OssCredentials>(
            await _client.RawAsync(Endpoint.Get(UploadUrl("token")), ct).ConfigureAwait(false))
        ?? throw ApiException.Decoding("上传凭证为空");

    /// <summary>
    /// Sends the bytes: one request below the threshold, else parts, continuing from
    /// <paramref name="resume"/> and reporting each finished part through <paramref name="onResume"/>.
    /// Returns the pick code of the stored file.
    /// </summary>
    public async Task<string> SendAsync(string path, long size, InitUploadResult.NeedUpload target,
        MultipartResumeState? resume, Action<MultipartResumeState>? onResume, Action<long> onSent,
        CancellationToken ct, Func<int, CancellationToken, Task>? throttle = null)
    {
        // New temporary credentials are fetched on every call, including a resumed one.
        var creds = await TokenAsync(ct).ConfigureAwait(false);
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, UploadSourceFile.Share, 1 << 16, true);
        // The length is checked against the size given to init, so a file that changed since
        // hashing fails before any byte is sent.
        if (file.Length != size) throw new UploadSourceFileException("源文件已改变");
        HttpResponseMessage response;
        if (size < MultipartThreshold)
        {
            using var put = OssRequest(HttpMethod.Put, creds, target.Bucket, target.ObjectKey, "");
            put.Content = new StreamContent(new ProgressStream(file, size, onSent, throttle));
            // The callback headers go on the request that finishes the upload: here the single
            // put, for multipart uploads the completion request.
            AddCallback(put, target.Callback, target.CallbackVar);
            response = await SendOssAsync(put, ct).ConfigureAwait(false);
        }
        else
        {
            // A new multipart session starts when there is no resume state or when it belongs to
            // another object or file size. onResume receives it at once, so the upload id is saved
            // before any part is sent.
            if (resume is null || resume.ObjectKey != target.ObjectKey || resume.FileSize != size)
            {
                using var start = OssRequest(HttpMethod.Post, creds, target.Bucket, target.ObjectKey, "uploads");
                using var started = await SendOssAsync(start, ct).ConfigureAwait(false);
                var uploadId = XDocument.Parse(await started.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Descendants("UploadId").First().Value;
                resume = new MultipartResumeState
                {
                    UploadId = uploadId, Bucket = target.Bucket, ObjectKey = target.ObjectKey, Callback = target.Callback,
                    CallbackVar = target.CallbackVar, PartSize = PartSize, FileSize = size, Parts = [],
                };
                onResume?.Invoke(resume);
            }
            // Rounds up. For example, (10 MiB + 4 MiB − 1) / 4 MiB gives 3 parts.
            var parts = (int)((size + resume.PartSize - 1) / resume.PartSize);
            // Finished parts are full size, because parts are sent in order and only the last can
            // be shorter; 2 finished parts of a 10 MiB file count as 8 MiB.
            long done = resume.Parts.Count * resume.PartSize;
            onSent(Math.Min(done, size));
            for (var number = resume.Parts.Count + 1; number <= parts; number++)
            {
                var offset = (number - 1) * resume.PartSize;
                var length = Math.Min(resume.PartSize, size - offset);
                // Seeks to the part's offset before the ProgressStream is built, because that
                // stream takes its start position from the file.
                file.Position = offset;
                var partBase = offset;
                using var put = OssRequest(HttpMethod.Put, creds, resume.Bucket, resume.ObjectKey, $"partNumber={number}&uploadId={resume.UploadId}");
                // Progress within a part is shifted by the part's offset, so onSent always reports
                // bytes of the whole file.
                put.Content = new StreamContent(new ProgressStream(file, length, sent => onSent(partBase + sent), throttle));
                using var partResponse = await SendOssAsync(put, ct).ConfigureAwait(false);
                var etag = partResponse.Headers.ETag?.Tag ?? "";
                // Each finished part makes a new resume record, and onResume follows, so the parts
                // done so far survive a restart.
                resume = resume with { Parts = [.. resume.Parts, new MultipartResumeState.CompletedPart(number, etag)] };
                onResume?.Invoke(resume);
            }
            var xml = new XElement("CompleteMultipartUpload", resume.Parts.Select(p =>
                new XElement("Part", new XElement("PartNumber", p.PartNumber), new XElement("ETag", p.ETag))));
            using var complete = OssRequest(HttpMethod.Post, creds, resume.Bucket, resume.ObjectKey, $"uploadId={resume.UploadId}");
            complete.Content = new StringContent(xml.ToString(), Encoding.UTF8, "application/xml");
            AddCallback(complete, resume.Callback, resume.CallbackVar);
            response = await SendOssAsync(complete, ct).ConfigureAwait(false);
        }
        using (response)
        {
            // The pick code comes from the final response body, otherwise from the init result.
            var data = ApiEnvelope<InitData>.Parse(await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false)).Result();
            return data.PickCode ?? target.PickCode;
        }
    }

    /// <summary>An object-storage request signed with the temporary credentials (the one place its URL is made).</summary>
    private static HttpRequestMessage OssRequest(HttpMethod method, OssCredentials creds, string bucket, string objectKey, string query)
    {
        // The bucket is part of the host name; a query is appended only when one is given.
        var url = new Uri($"https://{bucket}.{creds.Endpoint}/{objectKey}" + (query.Length > 0 ? "?" + query : ""));
        var request = new HttpRequestMessage(method, HostOverride.Apply(url));
        var date = DateTimeOffset.UtcNow.ToString("r");
        // The string to sign is the method, the date and /bucket/key, HMAC-SHA1 with the secret,
        // in Base64.
        var toSign = $"{method.Method}\n{date}\n/{bucket}/{objectKey}";
        var signature = Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(creds.AccessKeySecret), Encoding.UTF8.GetBytes(toSign)));
        request.Headers.TryAddWithoutValidation("Date", date);
        request.Headers.TryAddWithoutValidation("x-oss-security-token", creds.SecurityToken);
        request.Headers.TryAddWithoutValidation("Authorization", $"OSS {creds.AccessKeyId}:{signature}");
        return request;
    }

    private static void AddCallback(HttpRequestMessage request, string callback, string callbackVar)
    {
        request.Headers.TryAddWithoutValidation("x-oss-callback", Convert.ToBase64String(Encoding.UTF8.GetBytes(callback)));
        request.Headers.TryAddWithoutValidation("x-oss-callback-var", Convert.ToBase64String(Encoding.UTF8.GetBytes(callbackVar)));
    }

    private async Task<HttpResponseMessage> SendOssAsync(HttpRequestMessage request, CancellationToken ct)
    {
        HttpResponseMessage response;
        // A transport failure becomes ApiException.Network; cancellation passes through unchanged.
        try { response = await _oss.SendAsync(request, ct).ConfigureAwait(false); }
        catch (HttpRequestException ex) { throw ApiException.Network(ex.Message); }
        if (response.IsSuccessStatusCode) return response;
        // A failed status throws ApiException.Http with the status and the response text. A
        // success response is returned, and the caller disposes of it.
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        response.Dispose();
        throw ApiException.Http((int)response.StatusCode, text);
    }

    private sealed record InfoData([property: JsonPropertyName("user_key")] string UserKey);

    private sealed record InitData(
        [property: JsonPropertyName("status")] string? Status,
        [property: JsonPropertyName("file_id")] string? FileId,
        [property: JsonPropertyName("pick_code")] string? PickCode,
        [property: JsonPropertyName("bucket")] string? Bucket,
        [property: JsonPropertyName("object")] string? Object,
        [property: JsonPropertyName("callback")] string? Callback,
        [property: JsonPropertyName("callback_var")] string? CallbackVar,
        [property: JsonPropertyName("root_cid")] string? RootCid = null);

    /// <summary>Reads <c>length</c> bytes of the file, reporting the count sent and waiting on the caller's speed limit.</summary>
    private sealed class ProgressStream(Stream inner, long length, Action<long> onSent, Func<int, CancellationToken, Task>? throttle) : Stream
    {
        /// <summary>
        /// The file position when the stream is made, which is the part's offset; Position values
        /// are counted from here.
        /// </summary>
        private readonly long _start = inner.Position;
        private long _sent;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            // Never reads past length, so a part never takes bytes of the next part.
            var want = (int)Math.Min(buffer.Length, length - _sent);
            if (want <= 0) return 0;
            var read = await inner.ReadAsync(buffer[..want], ct).ConfigureAwait(false);
            _sent += read;
            // Reports the count sent so far in this stream, before the limiter's wait.
            onSent(_sent);
            // The wait comes after the read, so the limit holds back the next read.
            if (throttle is not null) await throttle(read, ct).ConfigureAwait(false);
            return read;
        }

        /// <summary>
        /// The synchronous path blocks on the async read, so it reports progress and waits on the
        /// limit the same way.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;
        public override long Length => length;
        /// <summary>
        /// Setting Position seeks the file relative to the start and resets the count, so the
        /// content can be read again from any point.
        /// </summary>
        public override long Position { get => _sent; set { inner.Position = _start + value; _sent = value; } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
