namespace Talrovik.Desktop.Features.About;

/// <summary>第三方许可证全文的来源。</summary>
public interface ILicenseTextProvider
{
    /// <summary>FFmpeg 许可证全文；取不到时为 null。</summary>
    string? TryReadFFmpegLicense();
}
