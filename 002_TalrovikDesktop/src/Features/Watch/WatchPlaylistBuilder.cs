/*
 * Collects every file of the work that the given id belongs to by requesting bit-rate-sorted pages
 * of 100 in turn and appending each page's files. Once a stop condition is met, the collected
 * files are mapped in order to playlist entries. A failed request ends the loop early, and an
 * empty result yields null.
 */
using Zalbelor.Net.Watch;

namespace Talrovik.Desktop.Features.Watch;

/// <summary>
/// 构建观视「本集列表」：通过 <see cref="WatchService.RelateFilesAsync"/> 拉取同一作品的全集，
/// 按 <see cref="WatchFileSort.BitRate"/>（比特率）拉每一页直到拿满 <c>TotalCount</c>。
/// </summary>
internal static class WatchPlaylistBuilder
{
    /// <summary>单页上限。</summary>
    internal const int PageLimit = 100;

    /// <summary>
    /// 分页安全阀：万一服务端 TotalCount 上报异常，也不会无限翻页。
    /// </summary>
    internal const int OffsetGuard = 20_000;

    /// <summary>
    /// 拉 <paramref name="multimediaId"/> 所属作品的全集单集表（按比特率翻页直到拿满）；
    /// 一条都没拿到返回 null；某页抓取失败时，已拿到的几页照样作为部分表返回。
    /// </summary>
    public static async Task<IReadOnlyList<WatchPlaylistEntry>?> CollectionPlaylistAsync(WatchService service, int multimediaId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(service);

        var all = new List<WatchFile>();
        var offset = 0;
        while (true)
        {
            WatchFilePage page;
            try
            {
                page = await service.RelateFilesAsync(multimediaId, offset, PageLimit, WatchFileSort.BitRate, false, ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // 抓取失败（含取消）：已拿到的几页当作部分表返回，一页都没有就返回 null。
                return all.Count == 0 ? null : Map(all);
            }

            all.AddRange(page.Files);
            // Stop on an empty page, on reaching the reported total, or past the guard; the guard
            // is checked after fetching, so offset 20100 is the last request and at most 202 pages
            // are read.
            if (page.Files.Count == 0
                || all.Count >= page.TotalCount
                || offset > OffsetGuard)
            {
                break;
            }

            offset += PageLimit;
        }

        return all.Count == 0 ? null : Map(all);
    }

    private static IReadOnlyList<WatchPlaylistEntry> Map(IReadOnlyList<WatchFile> files)
    {
        var entries = new List<WatchPlaylistEntry>();
        // Keeps the page order, so entries stay in the sequence the service returned.
        entries.AddRange(files.Select(f => new WatchPlaylistEntry(f.FileId, f.FileName, f.PickCode, f.FileSize, f.PlayLong, f.CoverUrl, f.VideoDefinition)));
        return entries.AsReadOnly();
    }
}
