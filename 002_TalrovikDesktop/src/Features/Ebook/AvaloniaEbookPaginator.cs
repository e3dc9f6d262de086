/*
 * Turns a chapter into a paged layout. It composes the chapter text with EbookTypesetting, picks
 * the body typeface (or the default if resolution throws) plus a semi-bold title variant, and fits
 * the inline images to the page. All of this goes to AvaloniaEbookChapterLayout, which does the
 * line-based paging.
 */
using Zalbelor.Net.Ebook.Reader;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>章を Avalonia の <see cref="TextLayout"/> でページ化した <see cref="IEbookChapterLayout"/> にする。</summary>
public sealed class AvaloniaEbookPaginator : IBackgroundEbookPaginator
{
    /// <summary>インライン画像の高さの上限（ページ高さに対する割合）。</summary>
    private const double InlineImageMaxHeightRatio = 0.9d;

    /// <summary>単一章をページ化する。</summary>
    public IEbookChapterLayout Layout(
        Zalbelor.Net.Ebook.EbookChapter chapter,
        EbookSettings settings,
        EbookPageSize pageSize,
        Func<string, EbookPageImage?>? imageResolver = null)
    {
        ArgumentNullException.ThrowIfNull(chapter);
        ArgumentNullException.ThrowIfNull(settings);
        var typeset = EbookTypesetting.Compose(chapter, settings.ChineseVariant);
        var body = ResolveTypeface(settings.FontFamily);
        // The title keeps the body's family, style and stretch; only the weight changes to
        // semi-bold.
        var title = new Typeface(body.FontFamily, body.Style, FontWeight.SemiBold, body.Stretch);
        // The line height is font size times the spacing multiple, e.g. 16 × 1.5 = 24. The same
        // value sizes unresolved image boxes and the layout's lines.
        var inlineImages = ResolveInlineImages(typeset.InlineImages, imageResolver, pageSize, settings.FontSize * EbookSettingsMetrics.Multiple(settings.LineSpacing));
        return new AvaloniaEbookChapterLayout(
            typeset.Text,
            typeset.TitleLength,
            typeset.SourceMap,
            settings.FontSize,
            settings.FontSize * EbookSettingsMetrics.Multiple(settings.LineSpacing),
            body,
            title,
            pageSize,
            inlineImages);
    }

    /// <summary>インライン画像を<see cref="EbookPageImage"/>に引いて、ページ幅内に収めた表示寸法へ換算する。</summary>
    /// <remarks>ページ幅・<see cref="InlineImageMaxHeightRatio"/>を超える画像は縮小して収める。引けない画像は幅0・1行分の高さの空箱になる。</remarks>
    private static IReadOnlyList<EbookInlineImageBox> ResolveInlineImages(IReadOnlyList<EbookInlineImage> images, Func<string, EbookPageImage?>? resolver, EbookPageSize pageSize, double lineHeight)
    {
        // No page area or no images means no boxes.
        if (images.Count == 0 || pageSize.Width <= 0d || pageSize.Height <= 0d)
        {
            return [];
        }
        var maxWidth = pageSize.Width;
        // An image may take at most 90% of the page height.
        var maxHeight = pageSize.Height * InlineImageMaxHeightRatio;
        var boxes = new List<EbookInlineImageBox>(images.Count);
        foreach (var image in images)
        {
            EbookPageImage? decoded = null;
            try
            {
                // An exception from the resolver is treated the same as an unresolved image.
                decoded = resolver?.Invoke(image.Src);
            }
            catch (Exception)
            {
                decoded = null;
            }
            if (decoded is not { } page || page.Width <= 0d || page.Height <= 0d)
            {
                // The placeholder keeps the image's rendered index with zero width and one line of
                // height, so the chapter's paging still accounts for it.
                boxes.Add(new EbookInlineImageBox(image.RenderedIndex, null, 0d, lineHeight));
                continue;
            }
            // The scale is capped at 1, so small images are never enlarged. Example: a 600×800
            // page and a 1200×400 image give min(0.5, 720/400 = 1.8) = 0.5, producing 600×200.
            var scale = Math.Min(1d, Math.Min(maxWidth / page.Width, maxHeight / page.Height));
            var width = Math.Floor(page.Width * scale);
            var height = Math.Floor(page.Height * scale);
            // If flooring leaves a side below one pixel, the image becomes a placeholder box.
            boxes.Add(width < 1d || height < 1d
                ? new EbookInlineImageBox(image.RenderedIndex, null, 0d, lineHeight)
                : new EbookInlineImageBox(image.RenderedIndex, page, width, height));
        }
        return boxes;
    }

    /// <summary>フォント解決が落ちたら既定にフォールバックする。</summary>
    private static Typeface ResolveTypeface(EbookFontFamily family)
    {
        try
        {
            // Any exception falls back to Typeface.Default.
            return EbookFonts.Resolve(family);
        }
        catch (Exception)
        {
            return Typeface.Default;
        }
    }
}
