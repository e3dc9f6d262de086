using Avalonia;
using Zalbelor.Net.Ebook.Reader;
using System;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>一次针对渲染视图的选区快照。</summary>
/// <param name="ChapterIndex">当前章节在渲染器中的索引。</param>
/// <param name="RenderedRange">当前章节渲染树中的范围。</param>
/// <param name="SourceRange">映射到章节源码字节偏移的范围。</param>
/// <param name="Excerpt">当前范围对应的纯文本摘录。</param>
/// <param name="AnchorRect">视图坐标系内的选区锚点矩形。</param>
/// <param name="ExistingHighlight">点击位置已有高亮时，对应的注释对象；否则为 null。</param>
/// <param name="PdfPageIndex">PDF 下当前页索引；默认为 null。</param>
public sealed record EbookSelection(
    int ChapterIndex,
    EbookTextRange RenderedRange,
    SourceByteRange SourceRange,
    string Excerpt,
    Rect AnchorRect,
    BookAnnotation? ExistingHighlight,
    int? PdfPageIndex = null);

/// <summary>搜索命中的章节坐标 + 偏移位置。</summary>
/// <param name="ChapterIndex">章节索引。</param>
/// <param name="ChapterTitle">章节标题。</param>
/// <param name="CharOffset">章节纯文本内的字符偏移。</param>
/// <param name="Snippet">搜索上下文片段。</param>
/// <param name="PdfPageIndex">PDF 下命中所在页索引；默认为 null。</param>
public sealed record EbookSearchHit(int ChapterIndex, string ChapterTitle, int CharOffset, string Snippet, int? PdfPageIndex = null)
{
    /// <summary>
    /// Each construction draws a new Guid, and record equality compares this field too, so two hits
    /// with the same chapter, offset and text are still unequal. A `with` copy keeps the original
    /// Id, because the copy constructor copies fields without rerunning this initializer.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
}

/// <summary>笔记对话框提交后回传给阅读器的数据包。</summary>
/// <param name="AnnotationId">被编辑的注释 ID；新批注时为 null。</param>
/// <param name="Excerpt">选区摘录。</param>
/// <param name="SourceRange">对应的章节源码字节区间。</param>
/// <param name="ExistingLocator">编辑已有注释时的原始锚点。</param>
/// <param name="ContentHtml">笔记富文本 HTML。</param>
/// <param name="PdfPageIndex">PDF 下选区所在页索引；默认为 null。</param>
public sealed record EbookNoteDraft(
    string? AnnotationId,
    string Excerpt,
    SourceByteRange? SourceRange,
    BookLocator? ExistingLocator,
    string ContentHtml,
    int? PdfPageIndex = null);
