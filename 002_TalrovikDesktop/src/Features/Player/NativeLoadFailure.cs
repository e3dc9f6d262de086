using System;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Detects the "native playback stack didn't load" failure and formats a user-facing, actionable message.
/// A missing or incompatible ffcore native library (or one of its dependencies) throws a loader exception,
/// often inside a static initializer, where the CLR wraps it in a TypeInitializationException around the
/// real DllNotFoundException/EntryPointNotFoundException/BadImageFormatException. Matching that native
/// signature tells the user the genuine cause ("components not ready, reinstall") while other exceptions
/// are left alone.
/// </summary>
internal static class NativeLoadFailure
{
    internal static bool Matches(Exception ex)
    {
        // Only one TypeInitializationException layer is peeled. Deeper nesting or other wrapper
        // types do not match.
        var inner = Unwrap(ex);
        return inner is DllNotFoundException
            or EntryPointNotFoundException
            or BadImageFormatException;
    }

    internal static string Message(Exception ex)
    {
        // Uses the same unwrap as Matches, so the appended detail names the actual native failure
        // rather than the type-initializer wrapper.
        return L.F("播放组件未就绪：缺少 ffcore 原生库或其依赖，无法解码。请重新安装客户端。\n（{0}）", Unwrap(ex).Message);
    }

    /// <summary>
    /// Peels a single TypeInitializationException layer (the CLR's wrapper around a static-init failure) so
    /// the underlying native exception is what gets type-matched/messaged instead. Anything else passes
    /// straight through; a TypeInitializationException with no inner exception is returned as is.
    /// </summary>
    private static Exception Unwrap(Exception ex) =>
        ex is TypeInitializationException tie ? tie.InnerException ?? ex : ex;
}
