using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;

namespace Talrovik.Desktop.Platform;

/// <summary>
/// Linux X11 rendering selection. GLX is tried first, behind a vendor gate:
/// a driver not on the trusted list degrades to software rendering.
/// </summary>
public static class LinuxRendering
{
    /// <summary>
    /// Escape hatch: <c>gl</c> forces GLX first, <c>software</c> or
    /// <c>sw</c> pins the software rung; anything else is automatic.
    /// </summary>
    public const string RenderEnvVar = "L115_X11_RENDER";

    /// <summary>
    /// Parsed from L115_X11_RENDER. Values that are unknown, blank or null map to Auto.
    /// </summary>
    internal enum RenderPolicy
    {
        Auto,
        ForceGl,
        ForceSoftware,
    }

    /// <summary>
    /// The decision the GL_VENDOR check actually took, recorded where it's
    /// made. For diagnostic logging only. Null before the vendor check has run.
    /// </summary>
    private static string? _glxDecision;

    public static string DiagnosticSummary
    {
        get
        {
            // The recorded vendor decision takes priority. Before the probe runs, the text is
            // based only on the environment policy.
            var decided = Volatile.Read(ref _glxDecision);
            if (decided != null)
                return decided;
            return PolicyFor(Environment.GetEnvironmentVariable(RenderEnvVar)) switch
            {
                RenderPolicy.ForceGl => "GLX 优先（L115_X11_RENDER=gl）",
                RenderPolicy.ForceSoftware => "软件渲染（L115_X11_RENDER=software）",
                _ => "软件渲染（GLX 未初始化或不可用）",
            };
        }
    }

    public static X11PlatformOptions X11Options(bool? enableIme = null)
    {
        var policy = PolicyFor(Environment.GetEnvironmentVariable(RenderEnvVar));
        var options = new X11PlatformOptions
        {
            RenderingMode = ModesFor(policy),
            UseDBusMenu = false,
            EnableIme = enableIme,
            UseRetainedFramebuffer = true,
        };
        // Only Auto is gated. ForceGl skips the vendor check, and ForceSoftware never tries GLX.
        if (policy == RenderPolicy.Auto)
        {
            // The vendor gate wraps the existing blacklist and is evaluated
            // lazily when the GLX probe reads it.
            options.GlxRendererBlacklist = new VendorGate(ReadCurrentGlString, options.GlxRendererBlacklist);
        }
        return options;
    }

    internal static RenderPolicy PolicyFor(string? envValue)
    {
        // Surrounding whitespace is trimmed, so " gl " still forces GLX.
        var value = envValue?.Trim();
        if (string.Equals(value, "gl", StringComparison.OrdinalIgnoreCase))
            return RenderPolicy.ForceGl;
        if (string.Equals(value, "software", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "sw", StringComparison.OrdinalIgnoreCase))
            return RenderPolicy.ForceSoftware;
        return RenderPolicy.Auto;
    }

    /// <summary>
    /// Software always stays as the last fallback, so a failed GLX init still renders.
    /// </summary>
    internal static IReadOnlyList<X11RenderingMode> ModesFor(RenderPolicy policy) =>
        policy == RenderPolicy.ForceSoftware
            ? new[] { X11RenderingMode.Software }
            : new[] { X11RenderingMode.Glx, X11RenderingMode.Software };

    /// <summary>
    /// Ordinal prefix match, so only vendor strings beginning "NVIDIA Corporation" are trusted, and
    /// null is not.
    /// </summary>
    internal static bool IsTrustedGlxVendor(string? vendor) =>
        vendor?.StartsWith("NVIDIA Corporation", StringComparison.Ordinal) == true;
    /// <summary>
    /// Current-context GL string via the GL loader. Null when libGL isn't
    /// loadable or no string is returned — the trusted-vendor gate then stays shut.
    /// </summary>
    private static string? ReadCurrentGlString(uint name)
    {
        if (!OperatingSystem.IsLinux())
            return null;
        try
        {
            // glGetString needs a current GL context. It is called when the GLX probe reads the
            // blacklist.
            var value = GlGetString(name);
            return value == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(value);
        }
        catch (Exception)
        {
            return null;
        }
    }

    [DllImport("libGL.so.1", EntryPoint = "glGetString")]
    private static extern IntPtr GlGetString(uint name);

    private const uint GlVendor = 0x1F00;
    private const uint GlRenderer = 0x1F01;

    /// <summary>
    /// Read-only blacklist that checks the GL vendor whenever it is read:
    /// a trusted vendor yields the inner blacklist, any other vendor a single
    /// empty entry in its place.
    /// </summary>
    internal sealed class VendorGate : IList<string>
    {
        private readonly Func<uint, string?> _readGlString;
        private readonly string[] _inner;

        public VendorGate(Func<uint, string?> readGlString, IEnumerable<string>? inner)
        {
            _readGlString = readGlString;
            _inner = inner?.ToArray() ?? Array.Empty<string>();
        }

        private string[] Evaluate()
        {
            var vendor = _readGlString(GlVendor);
            var renderer = _readGlString(GlRenderer);
            var trusted = IsTrustedGlxVendor(vendor);
            // Every evaluation overwrites the decision, so DiagnosticSummary shows the most recent
            // probe.
            Volatile.Write(ref _glxDecision, trusted
                ? $"GLX（{vendor} / {renderer}）"
                : $"软件渲染（GLX 驱动 {vendor ?? "?"} / {renderer ?? "?"} 不在默认白名单，{RenderEnvVar}=gl 可强开）");
            return trusted ? _inner : new[] { NeverPresent };
        }

        private const string NeverPresent = "";

        public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)Evaluate()).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public int Count => Evaluate().Length;
        public bool IsReadOnly => true;
        public string this[int index]
        {
            get => Evaluate()[index];
            set => throw new NotSupportedException();
        }
        public int IndexOf(string item) => Array.IndexOf(Evaluate(), item);
        public bool Contains(string item) => IndexOf(item) >= 0;
        public void CopyTo(string[] array, int arrayIndex) => Evaluate().CopyTo(array, arrayIndex);
        public void Add(string item) => throw new NotSupportedException();
        public void Insert(int index, string item) => throw new NotSupportedException();
        public bool Remove(string item) => throw new NotSupportedException();
        public void RemoveAt(int index) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();
    }
}
