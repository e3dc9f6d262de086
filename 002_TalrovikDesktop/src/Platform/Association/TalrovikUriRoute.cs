namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// Routes that a talrovik URI can map to.
/// </summary>
public enum TalrovikUriRoute
{
    /// <summary>
    /// The URI does not use the talrovik scheme.
    /// </summary>
    NotTalrovik,

    /// <summary>第三方应用调用入口。</summary>
    ThirdPartyAuth,

    /// <summary>快传/上传入口。</summary>
    QuickUpload,

    /// <summary>文件下载入口。</summary>
    Download,

    /// <summary>未识别的子路由。</summary>
    Unknown
}
