namespace Zalbelor.Net.Files;

/// <summary>Identifies semantically equivalent file-list requests.</summary>
/// <param name="DirectoryId">Canonical directory identifier.</param>
/// <param name="SortField">Requested server sort field.</param>
/// <param name="Ascending"><see langword="true" /> for ascending order.</param>
/// <param name="FolderFirst"><see langword="true" /> when folders precede files.</param>
public readonly record struct FileListCacheKey(
    string DirectoryId,
    string SortField,
    bool Ascending,
    bool FolderFirst)
{
    /// <summary>
    /// Flattens the key into one string. For example, directory 0, field name, ascending and no
    /// folder grouping give 0|name|1|0.
    /// </summary>
    internal string StorageKey =>
        $"{DirectoryId}|{SortField}|{(Ascending ? 1 : 0)}|{(FolderFirst ? 1 : 0)}";
}
