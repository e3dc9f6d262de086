/*
 * Locates and loads the ec115 native crypto library and turns its m115_encodex and m115_decodex
 * exports into delegates. Probe tries each candidate path in order, either from the caller or from
 * SharedSearchPaths, and stops at the first one that loads. It then classifies the result as
 * Unavailable, LegacyNoX or Available, and records every attempt in a multi-line diagnostic
 * string. The static constructor calls NativeLibraryLoader.EnsureRegistered before any member is
 * used. TryResolveEc115 has the DllImportResolver signature and walks the same path list, so
 * P/Invoke binding and Probe look in the same places. Each path is built from a runtime identifier
 * and a per-platform file name.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Zalbelor.Net.Player.Native;

namespace Zalbelor.Net.Crypto;

/// <summary>
/// 加密原生库探测与加载。
/// 探测 ec115 的 encodex/decodex 符号，诊断串稳定便于定位库版本问题。
/// </summary>
public sealed class CryptoNativeLoader
{
    /// <summary>
    /// Runs once, before the first use of any member of this class, so the registration always
    /// happens before a probe.
    /// </summary>
    static CryptoNativeLoader()
    {
        NativeLibraryLoader.EnsureRegistered();
    }

    /// <summary>探测得到的原生库状态。</summary>
    public NativeCryptoState State { get; }

    /// <summary>是否存在带 dca 签名回调的 v3 单文件上传签名符号。</summary>
    public bool HasDcaSign { get; }

    /// <summary>成功解析出的库路径（仅 <see cref="State"/> 非 <see cref="NativeCryptoState.Unavailable"/> 时）。</summary>
    public string? LibraryPath { get; }

    /// <summary>多行文本诊断，列出所有尝试的路径与结果。</summary>
    public string Diagnostics { get; }

    /// <summary>供同包 Real codec 复用的 encodex 委托（解析失败时为 <see langword="null"/>）。</summary>
    internal Ec115Native.M115EncodeX? EncodeX { get; }

    /// <summary>供同包 Real codec 复用的 decodex 委托（解析失败时为 <see langword="null"/>）。</summary>
    internal Ec115Native.M115DecodeX? DecodeX { get; }

    /// <summary>
    /// Only Probe constructs instances. The two delegates are non-null only in the Available case,
    /// and HasDcaSign is set to false here.
    /// </summary>
    private CryptoNativeLoader(
        NativeCryptoState state,
        string? libraryPath,
        string diagnostics,
        Ec115Native.M115EncodeX? encodeX,
        Ec115Native.M115DecodeX? decodeX)
    {
        State = state;
        LibraryPath = libraryPath;
        Diagnostics = diagnostics;
        EncodeX = encodeX;
        DecodeX = decodeX;
        HasDcaSign = false;
    }

    /// <summary>
    /// 探测原生库并解析 encodex/decodex 符号。库加载时的常见异常在内部捕获并记入诊断。
    /// </summary>
    public static CryptoNativeLoader Probe(Func<string, nint>? loadOverride = null, IReadOnlyList<string>? searchPaths = null)
    {
        // Caller-supplied paths replace the defaults entirely. The whole list is written to the
        // diagnostics before any load is tried, so the log shows every candidate even when none of
        // them loads.
        var candidates = searchPaths ?? DefaultSearchPaths();
        var lines = new List<string> { $"候选路径（{candidates.Count} 个）：" };
        foreach (var c in candidates)
        {
            lines.Add("  - " + c);
        }

        string? foundPath = null;
        nint handle = 0;
        foreach (var candidate in candidates)
        {
            bool loaded;
            nint picked = 0;
            try
            {
                // The override replaces NativeLibrary.TryLoad, and a returned handle of 0 counts
                // as a failure.
                if (loadOverride is not null)
                {
                    picked = loadOverride(candidate);
                    loaded = picked != 0;
                }
                else
                {
                    loaded = NativeLibrary.TryLoad(candidate, out picked);
                }
            }
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or IOException)
            {
                loaded = false;
                lines.Add($"  加载异常（已捕获，视为失败）：{candidate} -> {ex.GetType().Name}: {ex.Message}");
            }

            if (loaded)
            {
                foundPath = candidate;
                handle = picked;
                lines.Add("  加载成功：" + candidate);
                // The first candidate that loads wins and later paths are not tried, so earlier
                // entries take priority.
                break;
            }

            lines.Add("  加载失败：" + candidate);
        }

        if (foundPath is null)
        {
            lines.Add("结论：Unavailable（候选路径均未能加载）");
            return new CryptoNativeLoader(NativeCryptoState.Unavailable, null, string.Join(Environment.NewLine, lines), null, null);
        }

        // Both exports are looked up even when the first one is missing, so the diagnostics can
        // name every absent symbol.
        var encodeOk = NativeLibrary.TryGetExport(handle, "m115_encodex", out var encodePtr);
        var decodeOk = NativeLibrary.TryGetExport(handle, "m115_decodex", out var decodePtr);

        if (!encodeOk || !decodeOk)
        {
            var missing = new List<string>(2);
            if (!encodeOk)
            {
                missing.Add("m115_encodex");
            }
            if (!decodeOk)
            {
                missing.Add("m115_decodex");
            }
            lines.Add("缺失符号：" + string.Join(", ", missing));
            lines.Add("结论：LegacyNoX（旧版库无 encodex/decodex，对服务端已失效 #70863，按不可用处理）");
            // LegacyNoX keeps the path that loaded but, like Unavailable, exposes null delegates.
            // CryptoServices.Create treats every state except Available as a reason to use stubs.
            return new CryptoNativeLoader(NativeCryptoState.LegacyNoX, foundPath, string.Join(Environment.NewLine, lines), null, null);
        }

        // These delegates call into the handle loaded above. This class never calls
        // NativeLibrary.Free on that handle.
        var encodeX = Marshal.GetDelegateForFunctionPointer<Ec115Native.M115EncodeX>(encodePtr);
        var decodeX = Marshal.GetDelegateForFunctionPointer<Ec115Native.M115DecodeX>(decodePtr);

        lines.Add("结论：Available（m115_encodex/m115_decodex 均可解析）");
        return new CryptoNativeLoader(NativeCryptoState.Available, foundPath, string.Join(Environment.NewLine, lines), encodeX, decodeX);
    }

    /// <summary>默认搜索路径：<see cref="AppContext.BaseDirectory"/> 优先，其次自动向上探测 <c>Talrovik.sln</c> 仓库根。</summary>
    public static IReadOnlyList<string> DefaultSearchPaths()
    {
        // Materialises the lazy iterator so that Probe can read Count and print the list before
        // looping over it again.
        return SharedSearchPaths().ToList();
    }

    /// <summary>DllImport 解析器入口：仅对逻辑名 <c>"ec115"</c> 返回搜索命中的本地库句柄。</summary>
    internal static nint TryResolveEc115(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // Uses an ordinal, case-sensitive match. Any other library name returns 0, which leaves
        // resolution to the runtime's default probing.
        if (!string.Equals(libraryName, "ec115", StringComparison.Ordinal))
        {
            return 0;
        }

        // Unlike Probe, this loop records no diagnostics. It returns the first handle that loads,
        // or 0 if none does.
        foreach (var candidate in ResolverSearchPaths())
        {
            if (NativeLibrary.TryLoad(candidate, out var handle))
            {
                return handle;
            }
        }

        return 0;
    }

    private static IEnumerable<string> ResolverSearchPaths()
    {
        return SharedSearchPaths();
    }

    private static IEnumerable<string> SharedSearchPaths()
    {
        var rid = CurrentRid();
        var libFile = LibFileName(rid);

        // 1) 应用程序基目录下的 native/ec115/out/<rid>/。
        yield return Path.Combine(AppContext.BaseDirectory, "native", "ec115", "out", rid, libFile);

        // 2) 向上找到含 Talrovik.sln 的仓库根时，探测其下 native/ec115/out/<rid>/。
        var repoRoot = FindRepoRoot(AppContext.BaseDirectory);
        if (repoRoot is not null)
        {
            yield return Path.Combine(repoRoot, "native", "ec115", "out", rid, libFile);
        }
    }

    private static string? FindRepoRoot(string startDir)
    {
        // Walks from startDir up to the filesystem root. At the root Parent becomes null, which
        // ends the loop.
        for (var dir = new DirectoryInfo(startDir); dir is not null; dir = dir.Parent!)
        {
            if (File.Exists(Path.Combine(dir.FullName, "Talrovik.sln")))
            {
                return dir.FullName;
            }
        }
        return null;
    }

    private static string CurrentRid()
    {
        // Windows and Linux always map to x64 whatever the process architecture; only macOS tells
        // Arm64 apart. An unrecognised OS yields "unknown", which LibFileName maps to the .so
        // name, for example native/ec115/out/unknown/libec115.so.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "win-x64";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return "linux-x64";
        }

        return "unknown";
    }

    private static string LibFileName(string rid) => rid switch
    {
        "win-x64" => "ec115.dll",
        "osx-arm64" or "osx-x64" => "libec115.dylib",
        _ => "libec115.so"
    };
}
