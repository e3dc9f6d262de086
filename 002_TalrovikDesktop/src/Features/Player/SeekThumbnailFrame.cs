using Avalonia.Media.Imaging;
using Zalbelor.Net.Video;
using System.Collections.Concurrent;

namespace Talrovik.Desktop.Features.Player;

/// <summary>拖动预览帧。</summary>
public sealed record SeekThumbnailFrame(int Bucket, Bitmap Image);
