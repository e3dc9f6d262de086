/*
 * Groups the tag grid view model and the tag-filtered file list view model so a tags page can bind
 * to both through one object.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 标签页的聚合 ViewModel。持有「标签格子」与「按标签看是什么文件」两份状态。
/// </summary>
public sealed class TagsPageViewModel : ObservableObject
{
    /// <summary>标签格子。</summary>
    public TagsViewModel Tags { get; }

    /// <summary>按标签看文件的列表。</summary>
    public FilesViewModel TagFiles { get; }

    public TagsPageViewModel(TagsViewModel tags, FilesViewModel tagFiles)
    {
        // Both children are required and are assigned once, so bindings never see a null child.
        ArgumentNullException.ThrowIfNull(tags);
        ArgumentNullException.ThrowIfNull(tagFiles);
        Tags = tags;
        TagFiles = tagFiles;
    }
}
