/*
 * Decides which picked or dropped paths may be queued for upload. Paths are resolved into files,
 * folders and unresolvable items. Files are then narrowed by the name filter, the per-file size
 * guide and a space check on their combined size. Callbacks supplied at construction carry the
 * membership rules, guide display and size probing; the result lists admitted files first, then
 * folders, then unresolvable items.
 */
using Zalbelor.Net.Upload;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

/// <summary>支持「选文件/拖拽」两种来源走同一条入队链路。</summary>
/// <remarks>
/// <see cref="AdmitAsync"/> 把顶层路径分成文件、文件夹与无法识别的项。文件先按文件名过滤规则筛掉，
/// 再按会员规格逐个检查大小（超限的跳过并弹升级引导），最后按总大小检查空间（不足则弹引导、
/// 本次文件全部不入队）。文件夹与无法识别的项原样附在结果末尾。
/// </remarks>
public sealed class UploadIntake
{
    /// <summary>按当前规格给出单文件超限引导；返回 null 表示可以入队；属性为 null 表示不按大小过滤。</summary>
    public Func<long, MembershipGuideConfig?>? UploadSizeGuide { get; init; }

    /// <summary>按总大小检查空间；返回引导配置表示空间不足，null 表示空间足够。</summary>
    public Func<long, CancellationToken, Task<MembershipGuideConfig?>>? EnsureSpace { get; init; }

    /// <summary>升级引导入口。</summary>
    public Action<MembershipGuideConfig>? PresentGuide { get; init; }

    /// <summary>取当前文件名过滤模式（逗号分隔，支持 <c>*</c> 前缀的后缀模式）；null/空 不过滤。</summary>
    public Func<string>? FilterSetting { get; init; }

    /// <summary>取单文件大小；读取失败时为 0。</summary>
    public Func<string, long> FileSize { get; init; } = DefaultFileSize;

    /// <summary>顶层项解析：null = 不存在；true = 文件夹。</summary>
    public Func<string, (string Name, bool IsDirectory)?> ResolveTopLevelItem { get; init; } = DefaultResolve;

    /// <summary>
    /// A file that cannot be read counts as size 0, so it still passes the size guide and adds
    /// nothing to the space total.
    /// </summary>
    private static long DefaultFileSize(string path)
    {
        try { return new FileInfo(path).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return 0; }
    }

    private static (string Name, bool IsDirectory)? DefaultResolve(string path)
    {
        // Converts the scanner's nullable tuple into the named tuple shape that the
        // ResolveTopLevelItem property expects.
        var r = UploadFolderScanner.ResolveTopLevelItem(path);
        return r is null ? null : (r.Value.Item1, r.Value.Item2);
    }

    /// <summary>是否把文件系统探测放到线程池。</summary>
    public bool InspectFileSystemInBackground { get; init; }

    // 过滤规则存一行逗号分隔字符串，UI/测试共用同一解析。
    internal static List<string> ParseFilterPatterns(string? setting)
    {
        if (string.IsNullOrWhiteSpace(setting))
            return new List<string>();
        // For example, " *.tmp, ,Thumbs.db" gives ["*.tmp", "Thumbs.db"]; blank entries are
        // dropped after trimming.
        return setting.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
    }

    internal static bool IsFiltered(string path, IReadOnlyList<string> patterns)
    {
        var name = Path.GetFileName(path);
        foreach (var pat in patterns)
        {
            // A leading '*' turns the pattern into a case-insensitive suffix match on the file
            // name only, so "*.tmp" matches "a.TMP" in any folder; any other pattern must equal
            // the whole name.
            if (pat.StartsWith('*')
                ? name.EndsWith(pat[1..], StringComparison.OrdinalIgnoreCase)
                : string.Equals(name, pat, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>准入闸：返回可入队的文件，后跟顶层文件夹与无法识别的项。</summary>
    public async Task<IReadOnlyList<string>> AdmitAsync(
        IReadOnlyList<string> paths, Action<string, bool> toast, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(toast);
        if (paths.Count == 0)
            return Array.Empty<string>();

        // 阶段 0：区分文件与文件夹。对用户提供的路径做文件系统探测在未连通的网络盘上
        // 可能长时间阻塞，按需放到线程池上跑。
        var allEntries = new List<string>();        // 直接文件
        var folderToplevelAll = new List<string>(); // 顶层文件夹
        var skipped = new List<string>();           // 不存在、无法判别的项
        // ConfigureAwait(true) resumes on the captured context, so the later guide and toast
        // callbacks run where the caller started.
        var resolved = InspectFileSystemInBackground
            ? await Task.Run(() => paths.Select(path => (Path: path, item: ResolveTopLevelItem(path))).ToList(), ct).ConfigureAwait(true)
            : paths.Select(path => (Path: path, item: ResolveTopLevelItem(path))).ToList();
        foreach (var (path, item) in resolved)
        {
            // Missing or unrecognised paths are not dropped; they are carried to the end of the
            // result.
            if (item == null) { skipped.Add(path); continue; }

            if (!item.Value.IsDirectory)
            {
                allEntries.Add(path);
                continue;
            }

            folderToplevelAll.Add(path);
        }

        // With no plain files there is nothing to filter, size or check for space, so no guide or
        // toast is shown.
        if (allEntries.Count == 0)
            return [.. folderToplevelAll, .. skipped];

        // 阶段 0.5：过滤文件名 → 命中过滤规则的文件直接不上传。
        var patterns = ParseFilterPatterns(FilterSetting?.Invoke());
        // Without patterns the original list is reused and the filtered count stays 0, so no toast
        // is raised.
        IReadOnlyList<string> allowed = allEntries;
        var filteredCount = 0;
        if (patterns.Count > 0)
        {
            allowed = allEntries.Where(path => !IsFiltered(path, patterns)).ToList();
            filteredCount = allEntries.Count - allowed.Count;
        }

        // 阶段 1：按会员规格过滤。超限的文件跳过，首个引导在之后弹出；其余文件照常入队。
        MembershipGuideConfig? warnGuide = null;
        var totalSize = 0L;
        var admitted = new List<string>(allowed.Count);
        // Sizes are read once up front, so the same value feeds both the guide check and the
        // running total.
        var fileSizes = InspectFileSystemInBackground
            ? await Task.Run(() => allowed.Select(path => (Path: path, Size: FileSize(path))).ToList(), ct).ConfigureAwait(true)
            : allowed.Select(path => (Path: path, Size: FileSize(path))).ToList();

        foreach (var (path, fileSize) in fileSizes)
        {
            var guide = UploadSizeGuide?.Invoke(fileSize);
            if (guide is not null)
            {
                // Only the first oversize guide is kept, so a batch with several oversize files
                // shows one guide.
                warnGuide ??= guide;
                continue;
            }
            // Oversize files are excluded from the total, so the space check covers only files
            // that will actually be queued.
            totalSize += fileSize;
            admitted.Add(path);
        }

        if (warnGuide is not null)
            PresentGuide?.Invoke(warnGuide);

        // 阶段 1.5：空间检查。空间不足 → 弹空间引导并终止本次添加。
        if (admitted.Count > 0 && EnsureSpace is not null)
        {
            // This runs only when at least one file passed, so a batch that is entirely oversize
            // never triggers a space prompt.
            var spaceGuide = await EnsureSpace(totalSize, ct).ConfigureAwait(true);
            if (spaceGuide is not null)
            {
                PresentGuide?.Invoke(spaceGuide);
                // Lack of space drops every admitted file, but folders and unresolvable items are
                // still returned and the filter toast still follows.
                admitted.Clear();
            }
        }

        // 阶段 2：状态栏提示被过滤规则跳过的文件数。
        if (filteredCount > 0)
            toast(L.F("已按过滤规则跳过 {0} 个文件", filteredCount), false);

        // Order matters to callers: admitted files, then top-level folders, then unresolvable
        // paths.
        return [.. admitted, .. folderToplevelAll, .. skipped];
    }
}
