using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia.Media;

namespace Talrovik.Desktop.Platform;

/// <summary>
/// Linux generic-family font mapping. Maps the bare <c>monospace</c> alias
/// to the family fontconfig picks for that pattern before any face is
/// requested.
/// </summary>
internal static class LinuxFontMappings
{
    internal const string MonospaceAlias = "monospace";

    /// <summary>
    /// The managed font resolution options for Linux runs, or null when no
    /// mapping is installed (non-Linux platforms, or fontconfig absent or
    /// unable to resolve the default monospace family).
    /// </summary>
    public static FontManagerOptions? CreateOptions()
    {
        if (!OperatingSystem.IsLinux())
            return null;
        return CreateOptions(FontConfig.MatchFamily);
    }

    /// <summary>
    /// Mapping builder: <paramref name="resolveFamily"/> answers what the
    /// bare <c>monospace</c> family resolves to. A missing native library
    /// yields no mapping.
    /// </summary>
    internal static FontManagerOptions? CreateOptions(Func<string, string?> resolveFamily)
    {
        string? resolved;
        // Only a missing fontconfig library or an entry point mismatch is swallowed here, and it
        // leaves Avalonia's default mapping in place. Other exceptions propagate.
        try
        {
            resolved = resolveFamily(MonospaceAlias);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
                                      or MarshalDirectiveException)
        {
            return null;
        }
        // If fontconfig answers with the alias itself, the mapping would point back at itself, so
        // no mapping is installed.
        if (string.IsNullOrWhiteSpace(resolved) ||
            string.Equals(resolved, MonospaceAlias, StringComparison.OrdinalIgnoreCase))
            return null;

        return new FontManagerOptions
        {
            FontFamilyMappings = new Dictionary<string, FontFamily>(StringComparer.OrdinalIgnoreCase)
            {
                [MonospaceAlias] = new FontFamily(resolved),
            },
        };
    }

    private static class FontConfig
    {
        private const string Lib = "libfontconfig.so.1";
        private const int FcMatchPattern = 0;
        private const int FcResultMatch = 0;

        [DllImport(Lib)]
        private static extern nint FcNameParse(byte[] utf8Name);

        [DllImport(Lib)]
        private static extern int FcConfigSubstitute(nint config, nint pattern, int kind);

        [DllImport(Lib)]
        private static extern void FcDefaultSubstitute(nint pattern);

        [DllImport(Lib)]
        private static extern nint FcFontMatch(nint config, nint pattern, out int result);

        [DllImport(Lib)]
        private static extern int FcPatternGetString(
            nint pattern, byte[] utf8Object, int n, out nint value);

        [DllImport(Lib)]
        private static extern void FcPatternDestroy(nint pattern);

        /// <summary>
        /// The family fontconfig picks for the font pattern
        /// <paramref name="name"/> maps to, after the standard
        /// config-substitute + default-substitute + match sequence. Null when
        /// any step yields nothing usable.
        /// </summary>
        public static string? MatchFamily(string name)
        {
            // The fontconfig calls take NUL-terminated UTF-8, so every string passes through Utf8Z
            // first.
            var pattern = FcNameParse(Utf8Z(name));
            if (pattern == 0)
                return null;
            try
            {
                // Config 0 means the current default fontconfig configuration. Substitution must
                // run before the default substitute and before the match, or the match ignores
                // user aliases.
                if (FcConfigSubstitute(0, pattern, FcMatchPattern) == 0)
                    return null;
                FcDefaultSubstitute(pattern);
                var match = FcFontMatch(0, pattern, out var result);
                if (match == 0)
                    return null;
                try
                {
                    // The family string points into the match pattern's memory. It is copied to a
                    // managed string before the finally block destroys the match.
                    return result == FcResultMatch &&
                           FcPatternGetString(match, Utf8Z("family"), 0, out var value) == 0
                        ? Marshal.PtrToStringUTF8(value)
                        : null;
                }
                finally
                {
                    FcPatternDestroy(match);
                }
            }
            finally
            {
                FcPatternDestroy(pattern);
            }
        }

        private static byte[] Utf8Z(string s) =>
            System.Text.Encoding.UTF8.GetBytes(s + "\0");
    }
}
