/*
 * Backs the new-playlist form: it holds the title, description and an optional cover chosen from a
 * file, and exposes CanCreate for the submit button. CreateAsync first saves the playlist detail
 * through ListenService, then marks the returned id as collected, and only after both succeed
 * passes that id to the caller's callback. Every property change made by CreateAsync goes through
 * the dispatch delegate.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Threading;
using Zalbelor.Net.Files;
using Zalbelor.Net.Listen;
using Zalbelor.Net.Networking;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>新建听单表单（对齐网页版「添加听单」弹窗）。网页版点「确定」：添加 detail 后立即 list_collect。</summary>
public sealed partial class ListenCreatePlaylistViewModel : ObservableObject
{
    /// <summary>名称 UTF-8 ≤ 60 字节 ≈ 20 CJK，与网页版 updateTitleCount 一致。</summary>
    public const int NameMax = 20;
    public const int DescMax = 200;

    private readonly ListenService _service;
    /// <summary>
    /// The awaits in CreateAsync use ConfigureAwait(false), so later steps may not run on the UI
    /// thread; the default therefore posts each update to Avalonia's UI thread, and a caller can
    /// pass another delegate.
    /// </summary>
    private readonly Action<Action> _dispatch;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private string _title = "";

    [ObservableProperty]
    private string _description = "";

    /// <summary>封面资源 pick_code；为空即默认封面。</summary>
    [ObservableProperty] private string? _coverPickCode;

    /// <summary>选中的封面文件名（仅作展示）。</summary>
    [ObservableProperty] private string? _coverName;

    /// <summary>选中的封面缩略图。</summary>
    [ObservableProperty] private Uri? _coverThumbUrl;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreate))]
    private bool _isSaving;

    [ObservableProperty] private string? _errorMessage;

    public ListenCreatePlaylistViewModel(ListenService service, Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        _service = service;
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
    }

    /// <summary>用户从文件工作台选了一张图片做封面。</summary>
    public void SetCover(FileItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        CoverPickCode = item.PickCode;
        CoverName = item.Name;
        CoverThumbUrl = item.ThumbUrl;
    }

    public void ClearCover()
    {
        CoverPickCode = null;
        CoverName = null;
        CoverThumbUrl = null;
    }

    /// <summary>
    /// A title of only spaces trims to length 0, so the button stays disabled; Title and IsSaving
    /// both raise change notifications for this property.
    /// </summary>
    public bool CanCreate => Title.Trim().Length > 0 && !IsSaving;

    /// <summary>写入时直接用用户输入，不做字节数拦截。</summary>
    public async Task CreateAsync(Action<int> onCreated, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(onCreated);
        var name = Title.Trim();
        // Checked again because CreateAsync can be called whether or not CanCreate is true.
        if (name.Length == 0)
        {
            _dispatch(() => ErrorMessage = L.T("请输入听单名称"));
            return;
        }

        _dispatch(() => IsSaving = true);
        try
        {
            var newId = await _service.EditDetailAsync(
                new ListenDetailEdit(
                    name,
                    null,
                    0,
                    Description.Trim().Length == 0 ? null : Description,
                    null,
                    null,
                    null,
                    CoverPickCode,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null), ct).ConfigureAwait(false);
            // If this call fails, the detail has already been saved, but onCreated is skipped and
            // the error message is shown instead.
            await _service.SetCollectionAsync(newId, true, ct).ConfigureAwait(false);
            _dispatch(() => onCreated(newId));
        }
        catch (Exception ex)
        {
            _dispatch(() => ErrorMessage = Localized(ex));
        }

        // Reached after both success and any caught failure, including cancellation, so the form
        // is always unlocked.
        _dispatch(() => IsSaving = false);
    }

    /// <summary>
    /// Prefers the ApiException's LocalizedMessage and falls back to the plain exception message
    /// when it is null.
    /// </summary>
    private static string Localized(Exception ex) =>
        (ex as ApiException)?.LocalizedMessage ?? ex.Message;
}
