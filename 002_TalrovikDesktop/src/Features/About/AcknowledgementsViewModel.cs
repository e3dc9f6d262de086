using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.About;

/// <summary>
/// 「关于」设置页的「开源许可与致谢」视图模型：暴露 FFmpeg 完整版权/许可文本与所集成组件清单。
/// </summary>
public sealed partial class AcknowledgementsViewModel : ObservableObject
{
    /// <summary>所发行的 FFmpeg 精确版本。</summary>
    public static string FfmpegVersionText => "v9.0.2（自编译，LGPL 配置）";

    /// <summary>FFmpeg 源码精确获取地址。</summary>
    public const string FfmpegSourceUrl = "https://ffmpeg.org/releases/ffmpeg-9.0.2.tar.xz";

    public static string FfmpegCopyrightText => "版权归 FFmpeg 开发者所有。本产品使用了 FFmpeg 项目的代码（libavformat / libavcodec / libavutil / libswresample / libswscale）。";

    public static string FfmpegLicenseText => "GNU Lesser General Public License v2.1 or later（LGPL-2.1-or-later）";

    public static string SourcePinNote => "（构建配置与源码 pin 见 App 仓库 native/scripts/versions.env 与 native/scripts/build_ffmpeg_win64.sh）";

    /// <summary>
    /// Expression-bodied, so the fallback text is recomputed on every read. Both the field
    /// initializer and Load fall back to it.
    /// </summary>
    public static string LicenseUnavailableText => L.T("（许可证文件未能加载，请联系开发者）");

    /// <summary>FFmpeg 完整许可证文本。</summary>
    [ObservableProperty]
    private string _licenseText = LicenseUnavailableText;

    /// <summary>
    /// Never null after construction: a missing provider is replaced by one that always reports no
    /// license, so Load needs no null check.
    /// </summary>
    private readonly ILicenseTextProvider _licenses;
    /// <summary>
    /// May stay null, in which case Close does nothing.
    /// </summary>
    private readonly Action? _onClose;

    public AcknowledgementsViewModel(ILicenseTextProvider? licenses = null, Action? onClose = null)
    {
        _licenses = licenses ?? MissingLicenseTextProvider.Instance;
        _onClose = onClose;
    }

    /// <summary>
    /// 加载许可证文本（由视图页面 Loaded 时调用）。
    /// </summary>
    public void Load()
    {
        // A null result from the provider, including from the default one, keeps or restores the
        // fallback text. Assigning the generated LicenseText property raises change notification
        // for the view.
        LicenseText = _licenses.TryReadFFmpegLicense() ?? LicenseUnavailableText;
    }

    /// <summary>返回设置列表（关闭本页）。</summary>
    [RelayCommand]
    private void Close() => _onClose?.Invoke();

    /// <summary>所集成的开源第三方组件（FFmpeg 除外，单独详述）。</summary>
    public static IReadOnlyList<AcknowledgementEntry> Contributions { get; } =
    [
        new("OpenSSL", "3.0.15", "The OpenSSL Project", "Apache-2.0"),
        new("dav1d", "1.5.1", "VideoLAN and dav1d authors", "BSD-2-Clause"),
        new("libass", "0.17.4", "libass 项目贡献者", "ISC"),
        new("FreeType", "2.13.3", "The FreeType Project", "FTL"),
        new("HarfBuzz", "10.1.0", "HarfBuzz 项目贡献者", "MIT（Old MIT）"),
        new("FriBidi", "1.0.16", "FriBidi 项目贡献者", "LGPL-2.1+"),
        new("zlib", "", "Jean-loup Gailly, Mark Adler", "zlib License"),
        new("libbluray", "1.3.4", "VideoLAN and libbluray authors", "LGPL-2.1+"),
        new("zimg", "3.0.5", "Sekrit Twc 与 zimg 项目贡献者", "WTFPL"),
        new("miniaudio", "0.11.21", "David Reid", "MIT-0 / Public Domain（双许可）"),
        new("libiconv", "", "Free Software Foundation, Inc.", "LGPL-2.1+"),
    ];
}

/// <summary>默认实现：返回 null（视图显示用户可见的「许可证文件未能加载」提示）。</summary>
internal sealed class MissingLicenseTextProvider : ILicenseTextProvider
{
    /// <summary>
    /// Shared stateless instance that the constructor uses when no provider is passed.
    /// </summary>
    internal static readonly MissingLicenseTextProvider Instance = new();

    public string? TryReadFFmpegLicense() => null;
}
