using System;
using System.Collections.Generic;
using System.ComponentModel;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Preview;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 图片查看器的宿主：把文件页 <see cref="FilesViewModel"/> 的列表、翻页、星标与删除交给查看器。
/// </summary>
public sealed class FilesPhotoHost : IPhotoFilesHost
{
    private readonly FilesViewModel _vm;

    public FilesPhotoHost(FilesViewModel vm)
    {
        _vm = vm ?? throw new ArgumentNullException(nameof(vm));
        _vm.PropertyChanged += OnVmPropertyChanged;
    }

    public event EventHandler<IReadOnlyList<FileItem>>? ItemsChanged;

    public IReadOnlyList<FileItem> Items => _vm.Items;

    public bool HasMore => _vm.HasMore;

    public IReadOnlyList<PathNode>? Path => _vm.Path;

    public void LoadMoreIfNeeded(FileItem item) => _ = _vm.LoadMoreIfNeededAsync();

    public void Delete(IReadOnlyList<FileItem> items) => _ = _vm.DeleteAsync(items);

    public void ApplyStarLocally(string id, bool starred)
    {
        foreach (var item in _vm.Items)
        {
            if (item.Id == id) item.IsStarred = starred;
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FilesViewModel.Items)) ItemsChanged?.Invoke(this, _vm.Items);
    }
}
