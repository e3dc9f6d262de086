namespace Zalbelor.Net.Extract;

/// <summary>One page of <c>webapi/files/get_file_list</c> results.</summary>
/// <param name="List">Children of the current path (folders first, then files, Windows-style natsort).</param>
/// <param name="HasMore"><c>"1"</c> if more pages exist; feed <paramref name="NextMarker"/> back as the next marker.</param>
/// <param name="NextMarker">Opaque resume token; empty string when <paramref name="HasMore"/> is false.</param>
/// <param name="Paths">Breadcrumb from the archive root (excluded) to the current folder.</param>
public sealed record ExtractInfoPage(
    IReadOnlyList<ExtractEntry> List,
    bool HasMore,
    string NextMarker,
    IReadOnlyList<string> Paths);
