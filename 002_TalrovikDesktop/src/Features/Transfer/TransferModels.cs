/*
 * Small descriptors for sorting and detail views, plus extensions that turn a transfer kind or
 * group into a localized title or an icon name.
 */
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Transfer;

public sealed record TransferSortDescriptor(TransferSortKey Key, bool Descending);

public sealed record TransferDetailTarget(string Id, TransferKind Kind);

public static class TransferKindExtensions
{
    /// <summary>
    /// Upload has its own key; every other kind uses the download key.
    /// </summary>
    public static string Title(this TransferKind kind) => L.T(kind == TransferKind.Upload ? "上传" : "下载");

    public static string Icon(this TransferKind kind) => kind == TransferKind.Upload ? "arrow.up.circle" : "arrow.down.circle";
}

public static class TransferGroupExtensions
{
    /// <summary>
    /// Groups other than Active and Failed share one title regardless of kind.
    /// </summary>
    public static string Title(this TransferGroup group, TransferKind kind) => group switch
    {
        TransferGroup.Active => L.T(kind == TransferKind.Upload ? "正在上传" : "正在下载"),
        TransferGroup.Failed => L.T(kind == TransferKind.Upload ? "上传失败" : "下载失败"),
        _ => L.T("已完成"),
    };
}
