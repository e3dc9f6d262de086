using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;

namespace Zalbelor.Net.Upload;

/// <summary>A file to add. <see cref="FilePath"/> and <see cref="TargetDirectoryId"/> are required.</summary>
public sealed record UploadItem
{
	/// <summary> Local file path. </summary>
	public required string FilePath { get; init; }
	/// <summary> Target directory id. </summary>
	public required string TargetDirectoryId { get; init; }
	/// <summary> Path of the item within its group’s folder, '/'-separated. </summary>
	public string? RelativePath { get; init; }

	/// <summary> Remote path under the target directory. </summary>
	public string? UploadPath { get; init; }
	/// <summary> File size in bytes; null while unknown. </summary>
	public long? Size { get; init; }
	/// <summary> Share the item belongs to, if any. </summary>
	public string? ShareId { get; init; }
}
