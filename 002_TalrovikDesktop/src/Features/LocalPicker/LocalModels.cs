namespace Talrovik.Desktop.Features.LocalPicker;

/// <summary>本地文件系统中的一个条目。</summary>
public sealed record LocalEntry(
    string Path,
    string Name,
    bool IsDirectory,
    long Size,
    DateTime? Modified,
    bool IsHidden);

/// <summary>左侧快捷栏中的一项。</summary>
public sealed record LocalShortcut(string Path, string Name, LocalShortcutKind Kind);

/// <summary>面包屑里的一级（路径 + 显示名）。</summary>
public sealed record BreadcrumbSegment(string Name, string Path);
