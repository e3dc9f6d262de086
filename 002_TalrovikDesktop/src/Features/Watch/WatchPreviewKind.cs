/*
 * Lists the content kinds a controlled preview keeps, plus Unsupported.
 */
namespace Talrovik.Desktop.Features.Watch;

/// <summary>
/// 受控预览固定保留的内容类型。
/// </summary>
public enum WatchPreviewKind
{
    Image,
    Video,
    Audio,
    Pdf,
    Text,
    Book,
    Unsupported
}
