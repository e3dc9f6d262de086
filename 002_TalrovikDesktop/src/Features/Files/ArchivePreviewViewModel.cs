using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Extract;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 云解压预览：推送解压（加密包先要密码）→ 轮询到就绪 → 按目录分页浏览压缩包内容（marker 续页）→
/// 勾选文件/文件夹解压到目标文件夹（<see cref="ExtractService.AddToCloudAsync"/>，返回后台任务 ID）。
/// </summary>
public sealed partial class ArchivePreviewViewModel : ObservableObject
{
    private const int PageSize = 100;
    private static readonly TimeSpan PushPollInterval = TimeSpan.FromSeconds(1.5);

    private readonly ExtractService _service;
    private readonly Action<Action> _dispatch;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private string _nextMarker = "";

    [ObservableProperty] private IReadOnlyList<ExtractEntry> _entries = [];
    [ObservableProperty] private IReadOnlyList<string> _paths = [];
    [ObservableProperty] private HashSet<string> _selection = new(StringComparer.Ordinal);
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _needsPassword;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string _targetId;

    public ArchivePreviewViewModel(ExtractService service, FileItem archive, Action<Action>? dispatch = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        Archive = archive ?? throw new ArgumentNullException(nameof(archive));
        _dispatch = dispatch ?? (a => Dispatcher.UIThread.Post(a));
        _delay = delay ?? Task.Delay;
        // 默认解压到压缩包所在目录。
        _targetId = archive.ParentId;
    }

    public FileItem Archive { get; }

    /// <summary>加密包的密码（用户输入后保存，浏览与解压都带上）。</summary>
    public string? Secret { get; private set; }

    /// <summary>推送解压并列出根目录。加密包停在 <see cref="NeedsPassword"/>。</summary>
    public async Task OpenAsync(CancellationToken ct = default)
    {
        var pickCode = Archive.PickCode;
        if (string.IsNullOrEmpty(pickCode)) { _dispatch(() => ErrorMessage = "缺少提取码"); return; }
        _dispatch(() => { IsLoading = true; ErrorMessage = null; });
        try
        {
            var status = await _service.PushExtractAsync(pickCode, Secret, ct).ConfigureAwait(false);
            while (status.IsPending())
            {
                await _delay(PushPollInterval, ct).ConfigureAwait(false);
                (status, _) = await _service.ExtractStatusAsync(pickCode, ct).ConfigureAwait(false);
            }
            if (status == UnzipStatus.NeedPassword)
            {
                _dispatch(() => { NeedsPassword = true; ErrorMessage = Secret is null ? null : "密码错误"; });
                return;
            }
            if (status != UnzipStatus.Success)
            {
                _dispatch(() => ErrorMessage = status == UnzipStatus.Unsupported ? "不支持预览此压缩包" : "解压失败");
                return;
            }
            _dispatch(() => NeedsPassword = false);
            await LoadAsync(null, "", ct).ConfigureAwait(false);
        }
        catch (Exception ex) { Fail(ex); }
        finally { _dispatch(() => IsLoading = false); }
    }

    public Task SubmitPasswordAsync(string secret, CancellationToken ct = default)
    {
        Secret = secret;
        return OpenAsync(ct);
    }

    /// <summary>进入子文件夹。</summary>
    public Task OpenFolderAsync(ExtractEntry folder, CancellationToken ct = default) =>
        LoadAsync(string.Join("/", Paths.Append(folder.FileName)), "", ct);

    /// <summary>面包屑：回到第 <paramref name="depth"/> 层（0 为压缩包根）。</summary>
    public Task GoToDepthAsync(int depth, CancellationToken ct = default) =>
        LoadAsync(string.Join("/", Paths.Take(depth)), "", ct);

    public Task LoadMoreAsync(CancellationToken ct = default) =>
        HasMore ? LoadAsync(string.Join("/", Paths), _nextMarker, ct) : Task.CompletedTask;

    public void ToggleSelect(ExtractEntry entry)
    {
        var next = new HashSet<string>(Selection, StringComparer.Ordinal);
        if (!next.Remove(entry.Id)) next.Add(entry.Id);
        Selection = next;
    }

    /// <summary>
    /// 把勾选项（未勾选时为当前目录全部）解压到 <see cref="TargetId"/>，返回后台任务 ID；失败返回 null 并抛给 <paramref name="onError"/>。
    /// </summary>
    public async Task<string?> ExtractSelectedAsync(Action<Exception>? onError = null, CancellationToken ct = default)
    {
        var chosen = Entries.Where(e => Selection.Contains(e.Id)).ToList();
        if (chosen.Count == 0) chosen = Entries.ToList();
        try
        {
            return await _service.AddToCloudAsync(Archive.PickCode!,
                chosen.Where(e => !e.IsFolder).Select(e => e.FileName).ToList(),
                chosen.Where(e => e.IsFolder).Select(e => e.FileName).ToList(),
                TargetId, string.Join("/", Paths), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Fail(ex);
            onError?.Invoke(ex);
            return null;
        }
    }

    private async Task LoadAsync(string? path, string marker, CancellationToken ct)
    {
        _dispatch(() => IsLoading = true);
        try
        {
            var page = await _service.ExtractInfoAsync(Archive.PickCode!, PageSize, marker, path, Secret, ct).ConfigureAwait(false);
            _nextMarker = page.HasMore ? page.NextMarker : "";
            _dispatch(() =>
            {
                // 续页追加；换目录时清空勾选。
                if (marker.Length > 0) Entries = [.. Entries, .. page.List];
                else { Entries = page.List; Selection = new HashSet<string>(StringComparer.Ordinal); }
                Paths = page.Paths;
                HasMore = _nextMarker.Length > 0;
            });
        }
        catch (Exception ex) { Fail(ex); }
        finally { _dispatch(() => IsLoading = false); }
    }

    private void Fail(Exception ex) =>
        _dispatch(() => ErrorMessage = ex is ApiException api ? api.LocalizedMessage : ex.Message);
}
