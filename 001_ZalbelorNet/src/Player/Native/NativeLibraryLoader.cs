using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using Zalbelor.Net.Crypto;

namespace Zalbelor.Net.Player.Native;

/// <summary>
/// Installs the <see cref="NativeLibrary.SetDllImportResolver"/> hook once so the first FFCore
/// P/Invoke resolves to a bundled <c>runtimes/&lt;rid&gt;/native/ffcore.*</c> before falling back to
/// the default loader search. Other libraries of this assembly are delegated to
/// <see cref="CryptoNativeLoader.TryResolveEc115"/>.
/// </summary>
internal static class NativeLibraryLoader
{
    private static readonly object Gate = new();
    private static bool _registered;

    /// <summary>Absolute path override; falls back to the
    /// <c>FFCORE_NATIVE_PATH</c> environment variable then the standard resolver.</summary>
    internal static string? OverridePath { get; set; }

    private static readonly List<string> _diag = [];
    internal static IReadOnlyList<string> DiagnosticLog => _diag;

    private static void Diag(string msg) { lock (_diag) _diag.Add(msg); }

    internal static void EnsureRegistered()
    {
        // Double-checked flag: the lock-free read skips the lock once registration has run.
        if (Volatile.Read(ref _registered)) return;
        lock (Gate)
        {
            if (_registered) return;
            try
            {
                // Only one resolver is accepted per assembly, so a second call throws
                // InvalidOperationException instead of replacing the first.
                NativeLibrary.SetDllImportResolver(typeof(FFCoreNative).Assembly, CombinedResolve);
                Diag("SetDllImportResolver OK");
            }
            catch (InvalidOperationException ex)
            {
                Diag("SetDllImportResolver threw: " + ex.Message); // already registered
            }
            // The flag is set even when registration threw, so later callers never retry.
            Volatile.Write(ref _registered, true);
        }
    }

    /// <summary>ffcore is resolved here; other libraries are delegated to
    /// <see cref="CryptoNativeLoader.TryResolveEc115"/> (the per-assembly resolver is set exactly
    /// once, so both must be handled in a single callback).</summary>
    private static nint CombinedResolve(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        nint handle = TryResolveFfcore(libraryName, assembly, searchPath);
        if (handle != nint.Zero) return handle;
        // Names other than "ffcore" fall through here because this is the only resolver this
        // assembly can have.
        return CryptoNativeLoader.TryResolveEc115(libraryName, assembly, searchPath);
    }

    private static nint TryResolveFfcore(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath)
    {
        if (libraryName != "ffcore") return nint.Zero;

        // OverridePath wins over FFCORE_NATIVE_PATH; an empty or missing file skips both and
        // probing continues.
        var over = OverridePath ?? Environment.GetEnvironmentVariable("FFCORE_NATIVE_PATH");
        Diag($"Resolve name={libraryName} overridePath={over ?? "(null)"}");

        if (!string.IsNullOrEmpty(over) && File.Exists(over))
        {
            if (NativeLibrary.TryLoad(over, out var h)) { Diag($"loaded override -> {over}"); return h; }
            Diag("override TryLoad FAILED");
        }

        var fileName = PlatformFileName();
        var rid = RuntimeIdentifier();

        // App-bundled first so the loaded ffcore is the one next to the host, not a random system copy.
        foreach (var probe in CandidatePaths(AppContext.BaseDirectory, rid, fileName))
        {
            if (File.Exists(probe) && NativeLibrary.TryLoad(probe, out var h))
            {
                return h;
            }
        }

        // Fall back to the framework resolver.
        if (NativeLibrary.TryLoad(fileName, assembly, searchPath, out var fallback))
        {
            return fallback;
        }
        return nint.Zero;
    }

    private static IEnumerable<string> CandidatePaths(string baseDir, string rid, string fileName)
    {
        //   BaseDirectory/runtimes/<rid>/native/<name>
        //   BaseDirectory/<name>
        yield return Path.Combine(baseDir, "runtimes", rid, "native", fileName);
        // Second probe: the library placed flat in the base directory, for layouts without a
        // runtimes folder.
        yield return Path.Combine(baseDir, fileName);
    }

    private static string PlatformFileName()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "ffcore.dll";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return "libffcore.dylib";
        // Any platform that is neither Windows nor macOS gets the Linux file name.
        return "libffcore.so"; // linux
    }

    private static string RuntimeIdentifier()
    {
        // Architectures other than Arm64, X64 and X86 are probed as x64, so on Arm64 Linux the
        // first probe is runtimes/linux-arm64/native/libffcore.so.
        var arch = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.Arm64 => "arm64",
            Architecture.X64 => "x64",
            Architecture.X86 => "x86",
            _ => "x64",
        };
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return $"win-{arch}";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return $"osx-{arch}";
        return $"linux-{arch}";
    }
}
