namespace Talrovik.Desktop.Features.Cloud;

/// <summary>
/// 添加下载任务 sheet 的 ViewModel（desktop-only）。
///
/// 边界：sheet 本体是 **thin shell**——复用 <see cref="CloudDownloadViewModel"/>
/// 作为「submit 网络提交 + 保存路径」的单一真相。本类只做：
///   - UI 状态：urls 文本、submitting 标志、inline error、
///     两个选择器（torrent 导入 / 文件夹）的开关、dismissed 标志；
///   - 交互命令：AppendUrls / SubmitAsync / OpenTorrentImporter / PickTorrentFile /
///     OnBtSelectChanged / OpenFolderPicker / PickFolder。
///
/// **注入**：构造器接 <see cref="CloudDownloadViewModel"/>（用它的 SubmitAsync / StartBtFlow /
/// SelectSavePath 等）+ 可选 `Action&lt;Action&gt;` dispatch（UI 线程调度）。
/// 状态改动都经 dispatch 包一层，测试侧传 inline。
/// </summary>
public sealed partial class AddCloudTaskSheetViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    private readonly CloudDownloadViewModel _model;
    private readonly System.Action<System.Action> _dispatch;

    /// <summary>文本框内容（多行）。</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(CanSubmit))]
    private string _urlsText = "";

    /// <summary>sheet 内 inline error。</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string? _inlineError;

    /// <summary>提交中标志（并发防重）。</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(CanSubmit))]
    private bool _isSubmitting;

    /// <summary>torrent 导入选择器。</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _showTorrentImporter;

    /// <summary>文件夹选择器。</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _showFolderPicker;

    /// <summary>dismissed 标志——view 据此关闭 sheet。</summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _dismissed;

    public AddCloudTaskSheetViewModel(CloudDownloadViewModel model, System.Action<System.Action>? dispatch = null)
    {
        System.ArgumentNullException.ThrowIfNull(model);
        _model = model;
        // Without an injected dispatcher every state change is posted to the Avalonia UI thread,
        // so it lands later rather than inline; tests pass an inline action to observe changes at
        // once.
        _dispatch = dispatch ?? (static a => Avalonia.Threading.Dispatcher.UIThread.Post(a));
    }

    /// <summary>底层共享 <see cref="CloudDownloadViewModel"/>。</summary>
    public CloudDownloadViewModel Model => _model;

    /// <summary>创建按钮可用性（urls 非空 && !isSubmitting）。</summary>
    public bool CanSubmit => !IsSubmitting && UrlsText.Trim().Length > 0;

    /// <summary>
    /// 把预填内容灌进文本框（只作为文本框初值，不立即解析）。
    /// </summary>
    public void OnAppear(string prefill)
    {
        System.ArgumentNullException.ThrowIfNull(prefill);
        _dispatch(() => UrlsText = prefill);
    }

    /// <summary>把文本 append 到 UrlsText 末尾（已有内容时先加换行）。</summary>
    public void AppendUrls(string text)
    {
        System.ArgumentException.ThrowIfNullOrEmpty(text);
        // A newline is added only when the box already has content, so appending "b" to "a" gives
        // "a\nb" and appending to "" gives "b" with no leading blank line.
        _dispatch(() => UrlsText = UrlsText.Length == 0 ? text : UrlsText + "\n" + text);
    }

    /// <summary>提交按钮——转发 CloudDownloadViewModel.SubmitAsync。
    ///
    /// <para>
    /// 提交结果 == 成功（error 为 null）才把 sheet 关掉；失败时留 sheet 显示 inline error。
    /// </para>
    /// </summary>
    public async System.Threading.Tasks.Task SubmitAsync(System.Threading.CancellationToken ct = default)
    {
        // Clearing the old error and setting the busy flag first disables CanSubmit, which is what
        // blocks a second submit while this one runs.
        _dispatch(() => { InlineError = null; IsSubmitting = true; });

        var urls = UrlsText;
        // The text is read once before awaiting, so edits made while the request is in flight are
        // not part of this submission. ConfigureAwait(true) resumes on the captured context before
        // the result is applied.
        var error = await _model.SubmitAsync(urls, ct).ConfigureAwait(true);

        _dispatch(() =>
        {
            // The busy flag is cleared on both outcomes; if SubmitAsync throws, this block never
            // runs and the flag stays set.
            IsSubmitting = false;
            if (error is not null)
            {
                InlineError = error;  // sheet 内 inline error 由 view 显示；不 Dismissed
            }
            else
            {
                Dismissed = true;     // 唯一触发关 sheet 的语义
            }
        });
    }

    /// <summary>torrent 种子导入入口——打开 `.torrent` 文件选择器。</summary>
    public void OpenTorrentImporter() =>
        _dispatch(() => ShowTorrentImporter = true);

    /// <summary>选中 .torrent 文件——关闭选择器，路径非空时转给 CloudDownloadViewModel.StartBtFlow。</summary>
    public void PickTorrentFile(string filePath)
    {
        // The importer closes even when the pick is cancelled; an empty path only skips starting
        // the BT flow.
        _dispatch(() => ShowTorrentImporter = false);
        if (string.IsNullOrEmpty(filePath))
        {
            return;
        }

        _model.StartBtFlow(filePath);
    }

    /// <summary>
    /// 出现 BT 多文件选择数据时关闭本 sheet。
    /// </summary>
    public void OnBtSelectChanged(bool hasBtSelect)
    {
        if (!hasBtSelect) { return; }
        // Multi-file selection takes over from here, so the sheet is closed; a false value never
        // reopens it.
        _dispatch(() => Dismissed = true);
    }

    /// <summary>选保存路径——转发 CloudDownloadViewModel.SelectSavePath。</summary>
    public void SelectSavePath(string id, string name) => _model.SelectSavePath(id, name);

    /// <summary>打开"选择文件夹"选择器。</summary>
    public void OpenFolderPicker() => _dispatch(() => ShowFolderPicker = true);

    /// <summary>
    /// 关闭文件夹选择器，设置保存路径并记录最近使用。
    /// </summary>
    public void PickFolder(string folderId, string name)
    {
        _dispatch(() => ShowFolderPicker = false);
        _model.SelectSavePath(folderId, name);
        // The save path is set before the folder is recorded as a recent target.
        _model.RecordRecentTarget(folderId, name);
    }

    /// <summary>关闭 sheet 且不做任何事（用户手动取消）。</summary>
    public void Dismiss() => _dispatch(() => Dismissed = true);
}
