/*
 * Builds the reader's annotation UI in code: the highlight colour chips and the four-button action
 * row shown for a text selection, the note editor window, and the bookmark, highlight and note
 * list tabs. Selection-based writes go through `_selection`; list loading, search, deletion and
 * note details go through `_store`. Their async work is handed to `Run` or `Forget` rather than
 * awaited here. `UpdateNoteEditor` reacts to `_selection.NoteDraft`, while `UpdateNotePreview`
 * consumes `NoteToPreview`, fetches the note detail in `OpenNoteAsync` and passes it to
 * `EditNote`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Zalbelor.Net.Ebook.Reader;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using static Talrovik.Desktop.Localization.LocBindings;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// 阅读器标注相关的 code-only UI：划线颜色圆点、选中后的操作条、记事编辑面板、书签/划线/记事列表。
/// 写入沿用 <see cref="EbookSelectionController"/> 与 <see cref="EbookAnnotationStore"/>。
/// </summary>
public partial class EbookReaderView
{
    /// <summary>
    /// Builds one 24px colour chip. The 18px fill always shows, and a ring is added only when the
    /// chip's colour equals the selection's current colour.
    /// </summary>
    private Button BuildColorDot(HighlightColor color)
    {
        // With no `_selection` the nullable comparison is false, so no chip gets the ring.
        var selected = _selection?.Color == color;
        var dot = new Panel { Width = 24, Height = 24 };
        dot.Children.Add(new Ellipse
        {
            Width = 18, Height = 18,
            Fill = new SolidColorBrush(EbookHighlightPalette.Resolve(color)),
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        });
        if (selected)
        {
            // The ring is 23px against the 18px fill, which leaves a visible gap of about 2.5px on
            // each side around the selected colour.
            dot.Children.Add(new Ellipse
            {
                Width = 23, Height = 23,
                Stroke = new SolidColorBrush(EbookHighlightPalette.Resolve(color)),
                StrokeThickness = 1.5,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            });
        }
        // The chip name gets the colour's raw value appended, so each chip in the popup has a
        // distinct name.
        var chip = new Button { Content = dot, Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand), Name = "EbookPopupColor" + color.RawValue() };
        LocBindings.LocTip(chip, () => EbookHighlightPalette.DisplayName(color));
        // The click reads `_selection` when it fires, not when the chip is built. It reapplies the
        // selection's current `Style` and changes only the colour.
        chip.Click += (_, _) => _selection?.Run(_selection.ApplyHighlightAsync(_selection.Style, color));
        return chip;
    }

    /// <summary>
    /// Lays out four equal columns: highlight or unhighlight, note, copy and search. The first
    /// column depends on whether the selection already has a highlight.
    /// </summary>
    private Grid BuildActionRow(EbookSelection selection)
    {
        var grid = new Grid { Height = 54, Margin = new Thickness(4, 0) };
        grid.ColumnDefinitions = new ColumnDefinitions("*,*,*,*");
        // The dot brush tints the highlight button with the current colour and falls back to
        // yellow when there is no selection.
        var dot = new SolidColorBrush(EbookHighlightPalette.Resolve(_selection?.Color ?? HighlightColor.Yellow));
        // Asset availability is captured once here. A later change in `AssetsAvailable` does not
        // affect these buttons until the row is rebuilt.
        var assetsOk = _vm?.AssetsAvailable ?? false;
        grid.Children.Add(selection.ExistingHighlight != null
            ? CreatePopupActionButton("取消划线", ClientIconAsset.Delete, dot, () => RunAnnotationAction(assetsOk, () => _selection?.Run(_selection.RemoveHighlightAsync())), 0)
            : CreatePopupActionButton("划线", ClientIconAsset.Pencil, dot, () => RunAnnotationAction(assetsOk, () => _selection?.Run(_selection.ApplyHighlightAsync(_selection.Style, _selection.Color))), 0));
        grid.Children.Add(CreatePopupActionButton("记事", ClientIconAsset.Remarks, null, () => RunAnnotationAction(assetsOk, () => _selection?.StartNote()), 1));
        // Copy and search write no annotation, so they skip the asset check that gates the first
        // two buttons.
        grid.Children.Add(CreatePopupActionButton("复制", ClientIconAsset.Copy, null, CopySelection, 2));
        grid.Children.Add(CreatePopupActionButton("搜索", ClientIconAsset.Search, null, WebSearchSelection, 3));
        return grid;
    }

    /// <summary>资产不可用时保存类按钮 toast 而非静默无效。</summary>
    private void RunAnnotationAction(bool assetsOk, Action run)
    {
        // When assets are unavailable the user gets a failure toast, and `run` is never called.
        if (!assetsOk)
        {
            _vm?.Toast(L.T("阅读资产暂不可用，无法保存标注"), EbookToastKind.Failure);
            return;
        }
        run();
    }

    /// <summary>
    /// Clipboard access goes through the hosting top level. If there is no top level or clipboard,
    /// the text is dropped. `SetTextAsync` is not awaited.
    /// </summary>
    private void CopySelection() => _selection?.CopySelection(text =>
    {
        var clip = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clip != null) clip.SetTextAsync(text);
    });

    private void WebSearchSelection() => _selection?.WebSearch(url =>
    {
        var launcher = TopLevel.GetTopLevel(this)?.Launcher;
        if (launcher != null) launcher.LaunchUriAsync(new Uri(url));
    });

    /// <summary>记事草稿变化时关闭旧的编辑窗口并弹出记事编辑窗口，
    /// 取消/保存由窗口回调收尾。</summary>
    private void UpdateNoteEditor()
    {
        // A draft with the same `AnnotationId` and `Excerpt` as the open one returns early, so
        // repeated change notifications do not close and reopen the same editor.
        var draft = _selection?.NoteDraft;
        if (draft != null && _noteEditorDraft != null && draft.AnnotationId == _noteEditorDraft.AnnotationId && draft.Excerpt == _noteEditorDraft.Excerpt)
            return;
        _noteEditorDraft = draft;
        // The field is cleared before the old window is closed, so `_noteEditor` never points at a
        // window that is being closed.
        var previousEditor = _noteEditor;
        _noteEditor = null;
        previousEditor?.Close();
        if (draft == null)
        {
            NoteEditorHost.IsVisible = false;
            return;
        }
        NoteEditorHost.IsVisible = true;
        // The scrim border is added only on the first opening. Later openings reuse the host and
        // only toggle its visibility.
        if (NoteEditorHost.Children.Count == 0)
            NoteEditorHost.Children.Add(new Border { Background = Res("X115Eb.Scrim") });
        // The owner is `null` when the top level is not a `Window`. A draft with no `AnnotationId`
        // gets the "add" title, otherwise the "edit" title. `OnSave` returns false in every case,
        // including when validation rejects the text.
        _noteEditor = RemarkEditorWindow.Present(TopLevel.GetTopLevel(this) as Window, new RemarkEditorOptions
        {
            Title = draft.AnnotationId == null ? L.T("添加记事") : L.T("编辑记事"),
            Placeholder = L.T("写下你的想法…"),
            Quote = draft.Excerpt,
            Content = draft.ContentHtml,
            OnSave = html => { SaveNote(html); return false; },
            OnCancel = () => _selection?.CloseNoteEditor(),
        });
    }

    /// <summary>
    /// Validates before anything is sent. With no selection it does nothing, and failures show a
    /// toast and leave the editor open.
    /// </summary>
    private void SaveNote(string contentHtml)
    {
        if (_selection == null) return;
        // Surrounding whitespace is trimmed first, so content that is all spaces counts as empty.
        var content = contentHtml.Trim();
        if (content.Length == 0) { _vm?.Toast(L.T("记事内容不能为空"), EbookToastKind.Failure); return; }
        // The limit is counted in UTF-8 bytes, not characters. For example, 40,000 Chinese
        // characters at 3 bytes each make 120,000 bytes and are rejected.
        if (System.Text.Encoding.UTF8.GetByteCount(content) > 100_000) { _vm?.Toast(L.T("记事内容过长，请精简后再保存"), EbookToastKind.Failure); return; }
        _selection.Run(_selection.SaveNoteAsync(content));
    }

    /// <summary>待预览的记事：取详情后打开编辑面板。</summary>
    private void UpdateNotePreview()
    {
        var note = _selection?.NoteToPreview;
        if (note == null || _store == null) return;
        // `NoteToPreview` is cleared before the fetch starts, so a later update does not fetch the
        // same note again.
        _selection!.NoteToPreview = null;
        _store.Forget(OpenNoteAsync(note));
    }

    private async Task OpenNoteAsync(BookAnnotation note)
    {
        if (_store == null || _selection == null) return;
        var detail = await _store.NoteDetailAsync(note.Id);
        // A missing detail becomes empty content, so the editor still opens with the note's
        // excerpt.
        _selection.EditNote(note, detail?.Content ?? "");
    }

    /// <summary>
    /// Keeps the first `limit` UTF-16 characters and appends an ellipsis. For example, `("abcdef",
    /// 3)` gives "abc…", while text of length ≤ limit is returned unchanged.
    /// </summary>
    private static string Truncate(string text, int limit) => text.Length <= limit ? text : $"{text[..limit]}…";

    /// <summary>
    /// Only the three annotation panels map to a type. Every other panel gives `null`.
    /// </summary>
    internal static AnnotationType? AnnotationTypeOf(EbookReaderPanel panel) => panel switch
    {
        EbookReaderPanel.Bookmarks => AnnotationType.Bookmark,
        EbookReaderPanel.Highlights => AnnotationType.Highlight,
        EbookReaderPanel.Notes => AnnotationType.Note,
        _ => null,
    };

    /// <summary>
    /// Stacks an optional search field, then the count header, then either the empty state or the
    /// scrolling list. `LastChildFill` makes that final element take the remaining height. With no
    /// store or view model it returns an empty panel.
    /// </summary>
    private DockPanel BuildAnnotationTab(AnnotationType type)
    {
        var wrap = new DockPanel { LastChildFill = true };
        if (_store == null || _vm == null) return wrap;

        // Bookmarks get no search field; only highlights and notes do.
        if (type != AnnotationType.Bookmark)
        {
            var searchField = BuildAnnotationSearchField(type);
            DockPanel.SetDock(searchField, Dock.Top);
            wrap.Children.Add(searchField);
        }
        var headCount = new TextBlock { FontSize = 12, Foreground = Res("X115.TextSub"), Margin = new Thickness(14, 8) };
        // The count is supplied as a lambda rather than a fixed string, and a missing store counts
        // as 0.
        var count = LocBindings.LocText(headCount, () => EbookSelectionController.CountText(_store?.Count(type) ?? 0));
        DockPanel.SetDock(count, Dock.Top);
        wrap.Children.Add(count);

        var items = _store.List(type);
        // An empty first page shows the empty state and creates no `ScrollViewer`, so infinite
        // loading cannot start from this tab.
        if (items.Count == 0)
        {
            wrap.Children.Add(BuildAnnotationEmptyState(type));
            return wrap;
        }
        var content = new StackPanel { Spacing = 8, Margin = new Thickness(14, 0, 14, 14) };
        foreach (var item in items)
            content.Children.Add(BuildAnnotationRow(type, item));
        var scroll = new ScrollViewer { Content = content, Name = "EbookAnnotationList" };
        scroll.ScrollChanged += (_, _) =>
        {
            if (_store == null || scroll.Extent.Height <= 0) return;
            // Loads more when the bottom edge is within 24px of the end. For example, with extent
            // 1000, viewport 400 and offset 580, 980 ≥ 976 triggers the load. It can fire
            // repeatedly while the view stays near the end.
            if (scroll.Offset.Y + scroll.Viewport.Height >= scroll.Extent.Height - 24)
                _store.Forget(_store.LoadMoreAsync(type));
        };
        wrap.Children.Add(scroll);
        return wrap;
    }

    /// <summary>划线/记事搜索框：回车按关键词搜索，清除按钮重置关键词。</summary>
    private Border BuildAnnotationSearchField(AnnotationType type)
    {
        // The three columns hold the search icon, the text box and the clear button.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        grid.Children.Add(new ClientIcon { Asset = ClientIconAsset.Search, Size = 14, Foreground = Res("X115.TextMuted"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        // The box starts with the store's current keyword for this type, so a rebuilt tab shows
        // the active search.
        var box = LocBindings.LocW(new TextBox
        {
            Name = "EbookAnnotationSearchBox",
            PlaceholderText = type == AnnotationType.Highlight ? "搜索划线内容…" : "搜索记事内容…",
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            FontSize = 13,
            Padding = new Thickness(0),
            VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Text = _store?.Keyword(type) ?? "",
        });
        box.KeyDown += (_, e) =>
        {
            // Only Return starts a search, using the box's text (`null` becomes ""). The key is
            // marked handled.
            if (e.Key == Key.Return && _store != null) { _store.Forget(_store.SearchAsync(type, box.Text ?? "")); e.Handled = true; }
        };
        Grid.SetColumn(box, 1);
        grid.Children.Add(box);
        var clearButton = MakeIconButton(ClientIconAsset.Close, 12, null);
        // Visibility is computed once from the initial keyword, so typing does not show or hide
        // the clear button here.
        clearButton.IsVisible = (box.Text ?? "").Length > 0;
        // Clearing searches with an empty keyword. It does not clear the text box directly.
        clearButton.Click += (_, _) => { if (_store != null) _store.Forget(_store.SearchAsync(type, "")); };
        Grid.SetColumn(clearButton, 2);
        grid.Children.Add(clearButton);
        return new Border { Background = Res("X115.SearchBg"), CornerRadius = new CornerRadius(6), Padding = new Thickness(7), Margin = new Thickness(14, 12, 14, 0), Child = grid };
    }

    /// <summary>关键词非空 → 搜索占位，资产不可用 → 提示，否则按类型展示引导。</summary>
    private StackPanel BuildAnnotationEmptyState(AnnotationType type)
    {
        // Priority order: a non-empty keyword gives the "no match" texts, otherwise unavailable
        // assets give a single title, otherwise the type-specific guidance.
        var search = (_store?.Keyword(type) ?? "").Length > 0;
        var ok = _vm?.AssetsAvailable ?? false;
        (string Title, string Subtitle) d = search
            ? type switch
            {
                AnnotationType.Bookmark => ("未找到匹配的书签", "试试其他关键词"),
                AnnotationType.Highlight => ("未找到匹配的划线", "试试其他关键词"),
                _ => ("未找到匹配的记事", "试试其他关键词"),
            }
            : ok ? type switch
            {
                AnnotationType.Bookmark => ("暂无书签", "在工具栏点书签图标为当前页添加"),
                AnnotationType.Highlight => ("暂无划线", "选中文字后在气泡里选择颜色"),
                _ => ("暂无记事", "选中文字后点「记事」"),
            }
            : ("阅读资产暂不可用", "");
        var panel = new StackPanel { Spacing = 6, Margin = new Thickness(24), HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        // While searching the icon is the search glyph; otherwise it is the type's own icon.
        panel.Children.Add(new ClientIcon { Asset = search ? ClientIconAsset.Search : IconOf(type), Size = 32, Foreground = Res("X115.Placeholder"), HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(LocBindings.Loc(new TextBlock { Text = d.Title, FontSize = 13, Foreground = Res("X115.TextMuted"), HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center }));
        // The subtitle is omitted when empty, which happens only in the assets-unavailable case.
        if (d.Subtitle.Length > 0)
            panel.Children.Add(LocBindings.Loc(new TextBlock { Text = d.Subtitle, FontSize = 12, Foreground = Res("X115.Placeholder"), HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap }));
        return panel;
    }

    /// <summary>书签/划线/记事三列表相同体例：类型+样式 + 操作 → 摘录
    /// → 记事多一行内容预览 → 章节·页码 + 时间；整行点击跳转（记事则打开编辑）。</summary>
    private Border BuildAnnotationRow(AnnotationType type, BookAnnotation item)
    {
        var content = new StackPanel { Spacing = 6 };
        // The four columns hold the chapter or type badge, the highlight style caption, the note
        // edit action and delete.
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        // A bookmark row puts its chapter in the header, which is why its footer later shows only
        // the page.
        if (type == AnnotationType.Bookmark)
            top.Children.Add(new TextBlock { Text = ChapterLabel(item), FontSize = 13, FontWeight = FontWeight.Medium, Foreground = Res("X115.Brand"), TextTrimming = TextTrimming.CharacterEllipsis });
        else
        {
            top.Children.Add(BuildTypeBadge(type));
            if (type == AnnotationType.Highlight)
            {
                var styleText = new TextBlock { Text = StyleCaption(item), FontSize = 11, Foreground = Res("X115.TextMuted"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
                Grid.SetColumn(styleText, 1);
                top.Children.Add(styleText);
            }
        }
        // Only notes get an edit action. It loads the note detail the same way as tapping the row.
        if (type == AnnotationType.Note)
        {
            var edit = BuildRowAction("编辑", ClientIconAsset.Pencil, false, () => _store?.Forget(OpenNoteAsync(item)));
            Grid.SetColumn(edit, 2);
            top.Children.Add(edit);
        }
        var delete = BuildRowAction("删除", ClientIconAsset.Delete, true, () => _store?.Forget(_store.DeleteAsync(item)));
        Grid.SetColumn(delete, 3);
        top.Children.Add(delete);
        content.Children.Add(top);
        // The excerpt line is skipped when empty.
        if (item.Excerpt.Length > 0) content.Children.Add(BuildExcerptText(type, item));
        // Notes add up to two lines of preview, with an ellipsis appended when the stored preview
        // was cut short.
        if (type == AnnotationType.Note && item.ContentPreview.Length > 0)
            content.Children.Add(new TextBlock { Text = item.ContentPreview + (item.ContentTruncated ? "…" : ""), FontSize = 12, Foreground = Res("X115.TextSub"), TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis });

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // Non-bookmark rows show "chapter · page" in the footer because their header holds the
        // type badge.
        footer.Children.Add(new TextBlock { Text = type == AnnotationType.Bookmark ? PageLabel(item) : $"{ChapterLabel(item)} · {PageLabel(item)}", FontSize = 11, Foreground = Res("X115.TextMuted"), TextTrimming = TextTrimming.CharacterEllipsis });
        // UpdatedTime is Unix milliseconds and is shown in local time.
        var timeText = new TextBlock { Text = Formatters.FormatDateTime(DateTimeOffset.FromUnixTimeMilliseconds(item.UpdatedTime).LocalDateTime), FontSize = 11, Foreground = Res("X115.TextMuted") };
        Grid.SetColumn(timeText, 1);
        footer.Children.Add(timeText);
        content.Children.Add(footer);

        var row = new Border { Background = Res("X115.SearchBg"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Cursor = new Cursor(StandardCursorType.Hand), Child = content, Name = "EbookAnnotationRow" };
        row.Tapped += (_, args) =>
        {
            // Taps that start inside a row button (edit or delete) are ignored here, so deleting
            // does not also jump to the annotation.
            if (args.Source is Visual v && v.FindAncestorOfType<Button>() != null) return;
            if (type == AnnotationType.Note) _store?.Forget(OpenNoteAsync(item));
            else JumpToAnnotation(item);
        };
        return row;
    }
}
