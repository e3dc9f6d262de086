using Zalbelor.Net.CloudDownload;
using Zalbelor.Net.Networking;

namespace Talrovik.Desktop.Features.Cloud;

/// <summary>云下载页的分区。</summary>
public enum CloudTab { Downloading, Failed, Completed }

public static class CloudTabExtensions
{
    /// <summary>分区对应的 task_lists 状态筛选。</summary>
    public static CloudTaskStat Stat(this CloudTab tab) => tab switch
    {
        CloudTab.Failed => CloudTaskStat.Failed,
        CloudTab.Completed => CloudTaskStat.Finished,
        _ => CloudTaskStat.Downloading,
    };
}

/// <summary>任务列表的客户端排序列。</summary>
public enum CloudSortField { Name, Size, AddTime, Percent }

/// <summary>页内的升级提示：文案与两个按钮（网址为空的次按钮清理已完成记录）。</summary>
public sealed record CloudUpsellPrompt(string Text, string Detail, string PrimaryText, string? PrimaryUrl, string? SecondaryText, string? SecondaryUrl);

/// <summary>要在应用内网页窗口打开的页面。</summary>
public sealed record CloudWebPage(string Title, string Url);

/// <summary>已解析、等待挑选文件的种子。</summary>
public sealed record BtSelectState(TorrentInfo Info, string Sha1);

/// <summary>种子内文件的分类（按扩展名，见 BtFileCategoryExtensions）。</summary>
public enum BtFileCategory { Video, Audio, Image, Other }

/// <summary>本地种子文件的读取与上传（BT 流程用）。</summary>
public interface ICloudTorrentFileAccess
{
    Task<byte[]> ReadAllBytesAsync(string filePath, CancellationToken ct = default);

    /// <summary>上传到网盘目录，返回 pickcode。</summary>
    Task<string> UploadAsync(string filePath, string fileName, string targetDirectoryId, CancellationToken ct = default);
}

/// <summary>云下载页打开的网页。</summary>
public static class CloudDownloadUrls
{
    public static readonly string UpgradeVip = $"https://{InsecureRedirectUpgrade.OwnDomains[0]}/life/mine/vip";
    public static readonly string BuyQuota = UpgradeVip + "#odq";
    public const string QuotaHelp = "https://life.example/cloud-quota.html";
    public const string UserAgreement = "https://life.example/agreement.html";
}
