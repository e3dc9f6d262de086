namespace Zalbelor.Net.Extract;

/// <summary>One leaf inside the Paths picker.</summary>
/// <param name="FileName">Leaf name.</param>
/// <param name="Size">Size in bytes; current schema always 0 (no field in the response).</param>
/// <param name="Path">Full path relative to the archive root, with the drive letter prefix
/// (e.g. <c>"D:/video.mkv"</c>). Passed verbatim inside <c>paths=["…"]</c>.</param>
public sealed record ExtractSubEntry(
    string FileName,
    long Size,
    string Path);
