using System.IO;
using Avalonia.Platform;

namespace Talrovik.Desktop.Features.About;

/// <summary>随程序发行的许可证全文：FFmpeg 的 LGPL-2.1 原文在 <c>Assets/Licenses/LGPL-2.1.txt</c>。</summary>
public sealed class AssetLicenseTextProvider : ILicenseTextProvider
{
    private static readonly IAssetLoader Assets = new StandardAssetLoader(typeof(AssetLicenseTextProvider).Assembly);

    public string? TryReadFFmpegLicense()
    {
        try
        {
            using var reader = new StreamReader(Assets.Open(new Uri("avares://Talrovik/Assets/Licenses/LGPL-2.1.txt")));
            return reader.ReadToEnd();
        }
        catch (IOException)
        {
            return null;
        }
    }
}
