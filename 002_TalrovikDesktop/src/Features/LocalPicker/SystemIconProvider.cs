/*
 * Supplies system file and folder icons through a default chosen on first access: the Windows
 * shell provider on Windows, and otherwise a provider that returns null for every path.
 */
using Avalonia.Media;

namespace Talrovik.Desktop.Features.LocalPicker;

/// <summary>不提供系统图标的实现（非 Windows 平台与测试使用）。</summary>
public sealed class NullSystemIconProvider : ISystemIconProvider
{
    public static readonly NullSystemIconProvider Instance = new();

    public IImage? IconFor(string path, bool isDirectory) => null;

    public IImage? IconForPath(string path) => null;
}

/// <summary>系统关联图标的惰性接入点（延迟到首次取图，避免平台服务尚未初始化）。</summary>
public static class SystemIconProvider
{
    private static ISystemIconProvider? _default;

    public static ISystemIconProvider Default => _default ??=
        OperatingSystem.IsWindows() ? new WindowsShellIconProvider() : NullSystemIconProvider.Instance;
}
