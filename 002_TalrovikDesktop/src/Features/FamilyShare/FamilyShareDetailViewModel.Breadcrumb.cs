using System.Collections.Generic;
using System.Linq;
using Zalbelor.Net.Sharing;

namespace Talrovik.Desktop.Features.FamilyShare;

public sealed partial class FamilyShareDetailViewModel
{
    private ShareBreadcrumb? _breadcrumb;

    /// <summary>False once disposed; late async results check it before touching the view.</summary>
    public bool IsAlive { get; private set; } = true;

    /// <summary>面包屑 ">" 展开用的子文件夹查询。</summary>
    public ShareBreadcrumb Breadcrumb => _breadcrumb ??= new ShareBreadcrumb(this);
}

/// <summary>A subfolder under a crumb; Cid is the folder's own id.</summary>
public sealed record ShareSubfolder(ShareDetailFile File)
{
    public string Cid => File.Fid;
    public string Name => File.Name;
}

/// <summary>Folders of one level, or the failure (Error set) that stopped the listing.</summary>
public sealed record ShareSubfolderResult(IReadOnlyList<ShareSubfolder> Folders, int? Error);

public sealed class ShareBreadcrumb(FamilyShareDetailViewModel vm)
{
    /// <summary>Blocking lookup of the subfolders of cid (callers run it off the UI thread).</summary>
    public ShareSubfolderResult SubfoldersOf(string cid)
    {
        try
        {
            var folders = vm.SubfoldersAsync(cid).GetAwaiter().GetResult();
            return new ShareSubfolderResult([.. folders.Select(f => new ShareSubfolder(f))], null);
        }
        catch (System.Exception)
        {
            return new ShareSubfolderResult([], -1);
        }
    }
}
