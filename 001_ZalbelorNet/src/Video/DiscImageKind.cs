/*
 * Two-value enum classifying disc images; Sacd is zero, the default.
 */
namespace Zalbelor.Net.Video;

/// <summary>.iso 镜像分类。</summary>
public enum DiscImageKind
{
    Sacd,
    Video
}
