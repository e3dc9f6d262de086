namespace Zalbelor.Net.Extract;

/// <summary>One child of an extracted archive.</summary>
/// <param name="FileName">Display name relative to <c>path</c>.</param>
/// <param name="Size">Size in bytes; 0 for folders.</param>
/// <param name="Ico">File-type extension (e.g. <c>"jpg"</c>, <c>"mp4"</c>, <c>"folder"</c>).</param>
/// <param name="IsFolder">True iff the entry is a directory inside the archive.</param>
public sealed record ExtractEntry(
    string FileName,
    long Size,
    string Ico,
    bool IsFolder) {
  /// <summary>Stable id: <c>"d/&lt;name&gt;"</c> for folders, <c>"f/&lt;name&gt;"</c> for files.</summary>
  public string Id => (IsFolder ? "d" : "f") + "/" + FileName;
}
