/*
 * Holds the form state for creating a watch collection: title, description and a cover taken from
 * a picked file, with its name and thumbnail kept for preview. CreateAsync first creates the
 * detail through EditDetailAsync, then marks the returned id as a collection, and only then calls
 * back the view. Every state change it makes goes through the dispatch delegate.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Files;
using Zalbelor.Net.Watch;
using Talrovik.Desktop.Localization;
using ApiEx = Zalbelor.Net.Networking.ApiException;

namespace Talrovik.Desktop.Features.Watch;

/// <summary>
/// 「新建合集」表单状态：名称 / 简介 / 封面（封面即 exid）。在应用内选文件（SetCover）设封面，
/// 同时记下封面名 / 缩略图作预览。点「创建」提交，成功后回调视图。
/// </summary>
public sealed partial class WatchCreateCollectionViewModel : ObservableObject
{
    public const int NameMax = 20, DescMax = 200;

    private readonly WatchService _service;
    private readonly Action<Action> _dispatch;

    /// <summary>创建合集表单状态（名称/简介/封面 + 创建中/错误）。</summary>
    public WatchCreateCollectionViewModel(WatchService service, Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        // With no dispatcher passed in, each update is posted to the Avalonia UI thread, because
        // CreateAsync may resume off that thread after ConfigureAwait(false).
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
    }

    [ObservablePropertyAttribute, NotifyPropertyChangedFor(nameof(CanCreate))]
    private string _title = "";
    [ObservablePropertyAttribute] private string _description = "";
    [ObservablePropertyAttribute] private string? _coverPickCode;        // 封面 exid
    [ObservablePropertyAttribute] private string? _coverName;            // 预览：原文件名
    [ObservablePropertyAttribute] private Uri? _coverThumbUrl;           // 预览：原文件缩略图
    [ObservablePropertyAttribute, NotifyPropertyChangedFor(nameof(CanCreate))]
    private bool _isSaving;
    [ObservablePropertyAttribute] private string? _errorMessage;

    /// <summary>把某文件设为封面（取其 pick_code 做 exid）。</summary>
    public void SetCover(FileItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        CoverPickCode = item.PickCode;
        CoverName = item.Name;
        CoverThumbUrl = item.ThumbUrl;
    }

    /// <summary>清除封面。</summary>
    public void ClearCover()
    {
        CoverPickCode = null;
        CoverName = null;
        CoverThumbUrl = null;
    }

    /// <summary>
    /// A title of only spaces trims to length 0, so creation stays disabled.
    /// </summary>
    public bool CanCreate => Title.Trim().Length > 0 && !IsSaving;

    /// <summary>
    /// 创建合集：name → desc → 封面 exid。成功后把该合集设为合集，
    /// 再回调 onCreated(newId)（回主线程）。
    /// </summary>
    public async Task CreateAsync(Action<int> onCreated, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(onCreated);
        var name = Title.Trim();
        // An empty or blank title sets an error and returns before the service is called, leaving
        // IsSaving unchanged.
        if (name.Length == 0) { _dispatch(() => ErrorMessage = L.T("请输入合集名称")); return; }

        _dispatch(() => IsSaving = true);
        // A blank description is sent as null; otherwise the untrimmed text is sent.
        var desc = Description.Trim().Length == 0 ? null : Description;
        var cover = CoverPickCode;
        try
        {
            var newId = await _service.EditDetailAsync(new WatchDetailEdit { Title = name, Description = desc, Cover = cover }, ct).ConfigureAwait(false);
            // This runs only after the detail exists; if it throws, the new detail stays but
            // onCreated is not called.
            await _service.SetCollectionAsync(newId, true, ct).ConfigureAwait(false);   // 设为合集
            _dispatch(() => onCreated(newId));
        }
        catch (Exception ex)
        {
            // Cancellation also lands here and shows its message.
            _dispatch(() => ErrorMessage = Localized(ex));
        }
        // The catch swallows errors, so IsSaving is reset after both success and failure.
        _dispatch(() => IsSaving = false);
    }

    /// <summary>
    /// An ApiException's LocalizedMessage is preferred; if it is null, or the exception is another
    /// type, the raw Message is shown.
    /// </summary>
    private static string Localized(Exception ex) => (ex as ApiEx)?.LocalizedMessage ?? ex.Message;
}
