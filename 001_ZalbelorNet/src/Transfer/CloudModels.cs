/*
 * Immutable download records: folders and files point to their parent by ParentId, and a tree
 * groups folders under RootId.
 */
using System.Collections.Generic;

namespace Zalbelor.Net.Transfer;

public sealed record DownFolder(string Fid, string Name, string ParentId);
public sealed record DownFile(string ParentId, string PickCode, long Size, string? Sha1 = null);
public sealed record FolderTree(string RootId, IReadOnlyList<DownFolder> Folders);
