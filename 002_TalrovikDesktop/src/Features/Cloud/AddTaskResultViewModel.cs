/*
 * Splits one batch of cloud task add results into failed and succeeded lists for a result dialog,
 * and builds display text for each item. Retry and dismiss are handed back to the owning
 * CloudDownloadViewModel.
 */
using Zalbelor.Net.CloudDownload;

namespace Talrovik.Desktop.Features.Cloud;

/// <summary>
/// "添加任务结果" 弹窗的 VM：成功/失败列表 + 失败重试。
/// </summary>
public sealed class AddTaskResultViewModel
{
    private readonly CloudDownloadViewModel _model;

    public AddTaskResultViewModel(
        CloudDownloadViewModel model,
        IReadOnlyList<CloudTaskAddResult> results)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(results);
        _model = model;
        Results = results;
        // Both lists are built once here and keep input order, so CanRetry stays fixed for this
        // dialog.
        Failed = [.. results.Where(r => !r.Success)];
        Succeeded = [.. results.Where(r => r.Success)];
    }

    public IReadOnlyList<CloudTaskAddResult> Results { get; }
    public IReadOnlyList<CloudTaskAddResult> Failed { get; }
    public IReadOnlyList<CloudTaskAddResult> Succeeded { get; }
    public bool CanRetry => Failed.Count > 0;

    /// <summary>单条结果的展示副标题；失败项的错误文案若为空则回退到默认文案。</summary>
    public static string FailureText(CloudTaskAddResult item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item.ErrorMessage ?? Localization.L.T("任务已存在，请勿输入重复的链接地址");
    }

    /// <summary>成功项的标题行；名称缺失时回退到 URL。</summary>
    public static string SuccessTitle(CloudTaskAddResult item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item.Name ?? item.Url;
    }

    public void Retry()
    {
        // Failed items with an empty URL are dropped. Three failures with one empty URL send two
        // URLs, and if every URL is empty, an empty list is still passed on.
        IReadOnlyList<string> urls =
        [
            .. Failed.Select(f => f.Url).Where(url => url.Length > 0)
        ];
        _model.RetryFailedAdds(urls);
    }

    public void Dismiss() => _model.DismissAddResults();
}
