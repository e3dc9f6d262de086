namespace Talrovik.Desktop.Features.Preview;

/// <summary>
/// Live Photo 内嵌视频资源。
/// VideoUrl 指向临时目录下提取出的 .mov 文件;RotationDegrees 为视频显示旋转角度。
/// </summary>
public sealed record LivePhotoAsset(string Id, Uri VideoUrl, int RotationDegrees = 0);
