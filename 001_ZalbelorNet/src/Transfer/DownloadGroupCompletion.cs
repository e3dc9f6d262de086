/*
 * Carries what a group-completion callback receives: the group's id and name, one member's
 * destination path, and that member's relative folder depth.
 */
namespace Zalbelor.Net.Transfer;

/// <summary>
/// 组下任意一个文件完成后由回调触发，把任务所在文件夹的相对深度交给调用方决定上移多少级。
/// 没有单文件任务的组无从派生判定依据，这种情况下不会触发。
/// </summary>
public sealed record DownloadGroupCompletion
{
    public required string GroupId { get; init; }
    public required string GroupName { get; init; }
    public required string SampleDestinationPath { get; init; }
    public required int RelativeDepth { get; init; }
}
