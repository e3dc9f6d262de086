namespace Talrovik.Desktop.Features.Upload;

/// <summary>
/// One folder-upload orchestration ends because the group was suspended or
/// cancelled, not because the folder cannot be used. Deliberately not an
/// <see cref="Zalbelor.Net.Networking.ApiException"/>: the per-file pipeline
/// must let it escape and abandon the whole group — no retry, no conflict
/// dialog — exactly as a transport outage does.
/// </summary>
public sealed class FolderUploadInterruptedException : Exception
{
    public enum Reason { Suspended, GroupCancelled }

    public Reason Cause { get; }

    public FolderUploadInterruptedException(Reason cause) : base(cause.ToString()) => Cause = cause;
}

/// <summary>
/// SDD 6.3: every folder creation failed after retries/claims. The whole
/// folder upload must stop — no queued or later items of the group start —
/// and already-uploaded files/folders are left as they are. Not an
/// <see cref="Zalbelor.Net.Networking.ApiException"/>, so the per-file
/// pipeline's recovery flow cannot swallow it into a retry or conflict
/// dialog.
/// </summary>
public sealed class FolderCreationFailedException(string directoryName, Exception inner)
    : Exception($"創建遠端資料夾「{directoryName}」失敗。", inner)
{
    /// <summary>Name of the folder that failed to create.</summary>
    public string DirectoryName { get; } = directoryName;
}

/// <summary>
/// Resolves the online cids for folder-upload directory trees:
/// per-folder child-folder maps cached for the whole group and bounded at
/// 5 pages (exact-name lookup wins), one-shot recently-created claiming for
/// establisher-chain folders, and genuine creation in shallow-to-deep order
/// under the single serial gate. Network I/O goes through delegates so the
/// steps are lifecycle-testable without a real backend.
/// </summary>
/// <param name="dependencies">Injected network and suspend/cancel seams.</param>
public sealed class FolderUploadDirectoryResolver(FolderUploadDirectoryResolver.Dependencies dependencies)
{
    /// <summary>Children are listed at most this many at a time.</summary>
    public const int PageSize = 200;

    /// <summary>More pages than this means the parent is oversized.</summary>
    public const int MaxPages = 5;

    /// <summary>
    /// Rate-limited creation is retried until this many creation attempts
    /// have been made.
    /// </summary>
    public const int RateLimitMaxAttempts = 5;

    /// <summary>Backoff step for the rate-limiting retries.</summary>
    public static readonly TimeSpan RateLimitBackoffStep = TimeSpan.FromSeconds(1);

    private readonly Dependencies _deps =
        dependencies ?? throw new ArgumentNullException(nameof(dependencies));
    private readonly Dictionary<string, Dictionary<string, string>> _folderMaps =
        new(StringComparer.Ordinal);
    private readonly HashSet<string> _oversizedParents = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _resolvedRelCids =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Child folder map of a parent, cached for the whole group.
    /// Oversized parents resolve to null once they prove > 5 pages (SDD 5.1).
    /// Names are compared case-insensitively; the first listed folder of a
    /// name wins.
    /// </summary>
    /// <param name="parentId">Cid of the parent folder listed.</param>
    /// <param name="ct">Cancellation for the listing requests.</param>
    public async Task<IReadOnlyDictionary<string, string>?> ChildFolderMapAsync(
        string parentId, CancellationToken ct)
    {
        if (_oversizedParents.Contains(parentId)) return null;
        if (_folderMaps.TryGetValue(parentId, out var cached)) return cached;

        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var complete = false;
        // Listing stops after MaxPages pages: with PageSize 200 and MaxPages 5, at most 1000
        // folders are read before the parent counts as oversized.
        for (var page = 0; page < MaxPages; page++)
        {
            ct.ThrowIfCancellationRequested();
            CheckGates();
            var offset = page * PageSize;
            var (folders, total) = await _deps
                .ListChildFolders(parentId, offset, PageSize, ct)
                .ConfigureAwait(false);
            // TryAdd keeps the first listed folder of each name; later case-variants of the same
            // name are ignored.
            foreach (var (name, cid) in folders) map.TryAdd(name, cid);
            // A short page or an offset that reaches the reported total ends the listing; for
            // example, total 450 ends on the third page at offset 400.
            if (folders.Count < PageSize || offset + PageSize >= total)
            {
                complete = true;
                break;
            }
        }

        // Five full pages without reaching the end mark the parent oversized for the whole group,
        // so it is never listed again and lookups skip straight to the first-page check.
        if (!complete)
        {
            _oversizedParents.Add(parentId);
            return null;
        }
        // An empty map is cached as well, so later creations in this parent are added to it and a
        // repeated name resolves to the same folder.
        _folderMaps[parentId] = map;
        return map;
    }

    /// <summary>
    /// Existing folder with the exact name when listable, else a claim of the
    /// change's recently-created folder, else genuine creation — in that
    /// order (SDD 7.1). Convergence of repeats rests on the created folder
    /// going into its parent's cached map: a second <c>addfolder</c> for the
    /// same name with no cache coverage can mint a SECOND folder (observed),
    /// so a listing that finds nothing still caches the empty map rather
    /// than remembering "incomplete" — only a proven > <see cref="MaxPages"/>
    /// parent leaves the map un-cacheable.
    /// </summary>
    /// <param name="parentId">Parent folder under which the subtree lives.</param>
    /// <param name="name">Folder name to resolve (exact, user-visible text).</param>
    /// <param name="claimRecentlyCreated">Whether, only when the cache cannot
    /// cover the parent, to ask the backend for the change's recently-created
    /// folders before creating — invoked solely for ESTABLISHER-CHAIN folders
    /// (SDD 7.2 / 5.3): an ordinary folder's same-named twin is a distinct
    /// new folder, never adopted.</param>
    /// <param name="ct">Cancellation for the network requests.</param>
    public async Task<string?> ResolveSubdirCidAsync(
        string parentId, string name, bool claimRecentlyCreated, CancellationToken ct)
    {
        CheckGates();

        var existing = await LookupExistingAsync(parentId, name, claimRecentlyCreated, ct)
            .ConfigureAwait(false);
        if (existing != null) return existing;

        return await CreateClaimingDuplicateAsync(parentId, name, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolve online cids for the subdirectory tree below <paramref name="rootCid"/>,
    /// creating missing folders per SDD 7.1/7.2 in shallow-to-deep order of
    /// relative paths (each path beginning with "/"), under this
    /// orchestration's single serial gate. Returns the relative-path → cid
    /// map for the file planner. Any creation failure
    /// (other than a gate interruption) aborts the whole group — later
    /// shallower levels never start — leaving already-created folders in
    /// place and throwing <see cref="FolderCreationFailedException"/>.
    /// </summary>
    /// <param name="rootCid">Online cid of the local folder named by the
    /// plan's root name.</param>
    /// <param name="subdirRelPaths">Relative paths of every subdirectory,
    /// each starting with "/".</param>
    /// <param name="establisherChainRels">The ordered establisher chain's
    /// relative paths (SDD 5.3) — recently-created claiming runs ONLY for
    /// these folders; every ordinary folder is freshly created, never
    /// adopting a same-named existing folder.</param>
    /// <param name="ct">Cancellation for the network requests.</param>
    public async Task<IReadOnlyDictionary<string, string>> BuildDirectoryTreeAsync(
        string rootCid,
        IReadOnlyList<string> subdirRelPaths,
        IReadOnlySet<string> establisherChainRels,
        CancellationToken ct)
    {
        // The empty relative path stands for the root, so top-level folders find their parent cid
        // under the key "".
        _resolvedRelCids[""] = rootCid;
        // Sorting by slash count resolves every parent before its children; for example, "/a" (one
        // slash) comes before "/a/b" (two).
        var ordered = subdirRelPaths
            .Where(rel => rel.Length > 0)
            .OrderBy(rel => rel.Count(c => c == '/'));

        foreach (var rel in ordered)
        {
            // Paths already resolved, including case-variants under the OrdinalIgnoreCase key
            // comparison, are not created a second time.
            if (_resolvedRelCids.ContainsKey(rel)) continue;
            var split = rel.LastIndexOf('/');
            // A split at index 0, as in "/a", means the folder sits directly under the root.
            var parentRel = split <= 0 ? "" : rel[..split];
            var name = split < 0 ? rel : rel[(split + 1)..];

            // A parent missing from the resolved map falls back to the root cid.
            if (!_resolvedRelCids.TryGetValue(parentRel, out var parentCid))
                parentCid = rootCid;
            try
            {
                _resolvedRelCids[rel] =
                    await ResolveSubdirCidAsync(
                        parentCid, name, establisherChainRels.Contains(rel), ct)
                    .ConfigureAwait(false);
            }
            catch (FolderUploadInterruptedException)
            {
                throw; // suspend/group-cancel: ends the group
            }
            catch (OperationCanceledException)
            {
                throw; // user cancel: propagate exactly as other network steps
            }
            catch (Exception exc)
            {
                throw new FolderCreationFailedException(name, exc);
            }
        }

        var result = new Dictionary<string, string>(
            _resolvedRelCids, StringComparer.OrdinalIgnoreCase);
        // The root entry is dropped so callers receive only subdirectory paths.
        result.Remove("");
        return result;
    }

    /// <summary>
    /// Throws at the suspend gate, then honours group cancel — checked
    /// before network I/O and before every retry attempt (SDD 8.2).
    /// </summary>
    private void CheckGates()
    {
        if (_deps.IsSuspended())
            throw new FolderUploadInterruptedException(
                FolderUploadInterruptedException.Reason.Suspended);
        if (!_deps.IsGroupAlive())
            throw new FolderUploadInterruptedException(
                FolderUploadInterruptedException.Reason.GroupCancelled);
    }

    private async Task<string?> LookupExistingAsync(
        string parentId, string name, bool claimRecentlyCreated, CancellationToken ct)
    {
        var map = await ChildFolderMapAsync(parentId, ct).ConfigureAwait(false);
        if (map != null)
            return map.TryGetValue(name, out var cid) ? cid : null;

        // When the parent is oversized, only establisher-chain folders get the first-page check;
        // an ordinary folder goes straight to creation.
        if (!claimRecentlyCreated) return null;
        return await FirstPageLookupAsync(parentId, name, ct).ConfigureAwait(false);
    }

    private async Task<string?> FirstPageLookupAsync(
        string parentId, string name, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        CheckGates();
        var (folders, _) = await _deps
            .ListChildFolders(parentId, 0, PageSize, ct)
            .ConfigureAwait(false);
        foreach (var (folderName, cid) in folders)
        {
            // Only the first page is checked, so on an oversized parent a match beyond the first
            // 200 folders is not found here.
            if (string.Equals(folderName, name, StringComparison.OrdinalIgnoreCase)) return cid;
        }
        return null;
    }

    private async Task<string> CreateClaimingDuplicateAsync(
        string parentId, string name, CancellationToken ct)
    {
        var attempt = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Gates are checked again on every attempt, so a suspend or cancel during the backoff
            // stops further creation.
            CheckGates();
            // The attempt count drives the linear backoff: 1 s, 2 s, 3 s, 4 s, after which the
            // fifth rate-limited failure propagates.
            attempt++;
            try
            {
                var cid = await _deps.CreateFolder(parentId, name, ct).ConfigureAwait(false);
                NoteCreated(parentId, name, cid);
                // A newly created folder has no children yet, so an empty map is cached for it and
                // its own subfolders need no listing.
                _folderMaps[cid] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                return cid;
            }
            catch (Zalbelor.Net.Networking.ApiException exc) when (IsDuplicateName(exc))
            {
                // Duplicate-name error: claim the existing folder if it can be found.
                var claimed = await ClaimExistingAsync(parentId, name, ct).ConfigureAwait(false);
                if (claimed != null) return claimed;
                // When no same-named folder can be found, the duplicate-name error itself
                // propagates.
                throw;
            }
            catch (Zalbelor.Net.Networking.ApiException exc)
                when (exc.IsRateLimited && attempt < RateLimitMaxAttempts)
            {
                CheckGates();
                await _deps.Delay(RateLimitBackoffStep * attempt, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>Re-read the parent's children for the claim.</summary>
    private async Task<string?> ClaimExistingAsync(
        string parentId, string name, CancellationToken ct)
    {
        // The cached map does not contain the folder the backend reported as existing, so it is
        // dropped to force a fresh listing.
        _folderMaps.Remove(parentId); // drop the cached map so the claim re-lists the parent
        var map = await ChildFolderMapAsync(parentId, ct).ConfigureAwait(false);
        if (map != null)
            return map.TryGetValue(name, out var cid) ? cid : null;
        return await FirstPageLookupAsync(parentId, name, ct).ConfigureAwait(false);
    }

    private void NoteCreated(string parentId, string name, string cid)
    {
        // Make the new folder visible to this group's later lookups in the
        // same parent.
        if (_folderMaps.TryGetValue(parentId, out var map)) map[name] = cid;
    }

    /// <summary>
    /// A business error counts as a duplicate name when it carries code 20004 or its localized
    /// message contains the "already exists" text.
    /// </summary>
    private static bool IsDuplicateName(Zalbelor.Net.Networking.ApiException error) =>
        error.Kind == Zalbelor.Net.Networking.ApiErrorKind.Server
        && (error.Code == 20004
            || error.LocalizedMessage.Contains("已存在", StringComparison.Ordinal));

    /// <summary>
    /// Seams for the network I/O, the suspend/cancel checks and the retry
    /// delay.
    /// </summary>
    public sealed record Dependencies
    {
        /// <summary>Creation seam: parent cid + name → new folder's cid.</summary>
        public required Func<string, string, CancellationToken, Task<string>> CreateFolder { get; init; }

        /// <summary>Listing seam: one page of a parent's folders + the parent's total.</summary>
        public required Func<string, int, int, CancellationToken, Task<(IReadOnlyList<(string Name, string Cid)> Folders, int Total)>> ListChildFolders { get; init; }

        /// <summary>True while the group is suspended (SDD 8 hard boundary).</summary>
        public required Func<bool> IsSuspended { get; init; }

        /// <summary>False once the group is cancelled.</summary>
        public required Func<bool> IsGroupAlive { get; init; }

        /// <summary>Delay before a rate-limit retry.</summary>
        public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;
    }
}
