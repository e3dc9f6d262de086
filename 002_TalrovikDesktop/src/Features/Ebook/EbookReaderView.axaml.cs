/*
 * Part of the ebook reader view: a factory for popup action buttons, plus event handlers for the
 * toolbar, panels, auto-turn HUD and view lifecycle. Most handlers forward to the view model `_vm`
 * through null-conditional calls, so they do nothing until a view model is attached. Attaching the
 * content host calls AttachViewModel, and size changes push page size from the bounds. Detaching
 * stops the view model, cancels any wheel gesture, tears down the curl layer, releases CurlHost
 * and passes null to SubscribeHighlight, in that order.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Talrovik.Desktop.Features.Ebook;

public partial class EbookReaderView
{
    private static readonly TimeSpan ToastDuration = TimeSpan.FromSeconds(2.5);
    internal static readonly TimeSpan WheelIdle = TimeSpan.FromMilliseconds(140);

    /// <summary>
    /// Builds a transparent, borderless, stretched button with the icon stacked over a localized
    /// label, and the same title as its tooltip. Clicking runs `perform`. The button is placed in
    /// grid column `column`, which only takes effect once the caller adds it to a Grid.
    /// </summary>
    internal static Control CreatePopupActionButton(string title, Talrovik.Desktop.UI.ClientIconAsset icon, IBrush? tint,
        Action perform, int column)
    {
        var content = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new Talrovik.Desktop.UI.ClientIcon
        {
            Asset = icon, Size = 17,
            Foreground = tint ?? new SolidColorBrush(Color.FromRgb(237, 237, 237)),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        content.Children.Add(Talrovik.Desktop.Localization.LocBindings.Loc(new TextBlock
        {
            Text = title, FontSize = 10.5,
            Foreground = new SolidColorBrush(Color.FromRgb(237, 237, 237)),
            HorizontalAlignment = HorizontalAlignment.Center,
        }));
        var button = new Button
        {
            Content = content,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
            Name = "EbookPopupAction" + column.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        Talrovik.Desktop.Localization.LocBindings.LocTip(button, title);
        button.Click += (_, _) => perform();
        Grid.SetColumn(button, column);
        return button;
    }

    // ── Note editor ──────────────────────────────────────────────
    private bool CommitNoteEditorIfOpen(string html)
    {
        // Saves the given HTML whether or not an editor is open, and the result is always false.
        SaveNote(html);
        return false;
    }

    private void CloseNoteEditorIfOpen() => _selection?.CloseNoteEditor();

    // ── 顶栏 / 底部按钮处理 ─────────────────────────────────────
    private void OnPrevPageClick(object? _, RoutedEventArgs __) => _vm?.TurnPage(false);
    private void OnNextPageClick(object? _, RoutedEventArgs __) => _vm?.TurnPage(true);
    private void OnPrevChapterClick(object? _, RoutedEventArgs __) => _vm?.PrevChapter();
    private void OnNextChapterClick(object? _, RoutedEventArgs __) => _vm?.NextChapter();
    private void OnTocClick(object? _, RoutedEventArgs __) => _vm?.TogglePanel(EbookReaderPanel.Toc);
    private void OnBookmarkListClick(object? _, RoutedEventArgs __) => _vm?.TogglePanel(EbookReaderPanel.Bookmarks);
    private void OnHighlightListClick(object? _, RoutedEventArgs __) => _vm?.TogglePanel(EbookReaderPanel.Highlights);
    private void OnNoteListClick(object? _, RoutedEventArgs __) => _vm?.TogglePanel(EbookReaderPanel.Notes);
    private void OnSettingsClick(object? _, RoutedEventArgs __) => _vm?.ToggleSettingsPanel();
    private void OnSpeakClick(object? _, RoutedEventArgs __) => _vm?.ToggleSpeech();
    private void OnMoreClick(object? _, RoutedEventArgs __) => ShowMoreMenu();
    private void OnBookmarkClick(object? _, RoutedEventArgs __) => ToggleBookmark();
    private void OnCloseClick(object? _, RoutedEventArgs __) => RaiseClose();

    private void OnToolbarSearchKey(object? _, KeyEventArgs e)
    {
        // Only Enter submits, and only with a view model; a null box text is sent as an empty
        // string. Marking the event handled stops Enter from travelling further.
        if (e.Key == Key.Enter && _vm != null)
        {
            _vm.SubmitToolbarSearch(ToolbarSearchBox.Text ?? "");
            e.Handled = true;
        }
    }

    private void OnRootPanelPropertyChanged(object? _, AvaloniaPropertyChangedEventArgs e)
    {
        // Only size changes redraw the progress geometry; other property changes are ignored.
        if (e.Property == BoundsProperty)
            UpdateProgressGeometry();
    }

    private void OnContentHostPropertyChanged(object? _, AvaloniaPropertyChangedEventArgs e)
    {
        // Spread layout is recomputed on resize only for image books.
        if (e.Property == BoundsProperty && _vm?.IsImageBook == true)
            ApplyImageSpread();
    }

    private void OnRootSizeChanged(object? _, SizeChangedEventArgs __) => ApplyPageSizeFromBounds();
    private void OnContentHostAttached(object? _, EventArgs __) => AttachViewModel();

    private void OnReloadClick(object? _, RoutedEventArgs __)
    {
        // The view refreshes and re-applies the page size from its current bounds before the view
        // model reloads.
        RefreshAll();
        ApplyPageSizeFromBounds();
        _vm?.Load();
    }

    private void OnDetached(object? _, VisualTreeAttachmentEventArgs __)
    {
        _vm?.Stop();
        CancelWheelGesture();
        TeardownCurlLayer();
        // CurlHost is cleared only if it still points at this view, so another view that has taken
        // it over keeps it.
        if (_vm != null && _vm.CurlHost == this) _vm.CurlHost = null;
        SubscribeHighlight(null);
    }

    private bool CanPrev() => _vm?.CanPrevPage == true;
    private bool CanNext() => _vm?.CanNextPage == true;

    // ── 自动化 HUD 交互 ────────────────────────────────────────
    private void OnHudPauseClick(object? _, RoutedEventArgs __) => _vm?.ActiveAutoTurn?.TogglePause();
    private void OnHudStopClick(object? _, RoutedEventArgs __) => _vm?.ActiveAutoTurn?.Stop();

    private void OnAutoTurnSpeedChanged(object? _, AvaloniaPropertyChangedEventArgs args)
    {
        // `_syncingAutoTurnSlider` skips changes made while the slider is being synced, so those
        // values are not written back to the controller.
        if (args.Property != Slider.ValueProperty || _syncingAutoTurnSlider) return;
        var controller = _vm?.ActiveAutoTurn;
        if (controller != null && _autoTurnSpeedSlider != null)
            controller.Speed = (int)Math.Round(_autoTurnSpeedSlider.Value);
    }

    private void OnShellPressed(object? _, PointerPressedEventArgs __) => _vm?.ClosePanel();

    // ── 面板标题 / 动作 ─────────────────────────────────────────
    private void OnStopClick(object? _, RoutedEventArgs __) => _vm?.ClosePanel();
    private string PanelHeader()
    {
        // Formats the localized chapter-count header from the flattened table of contents, showing
        // 0 when there is no view model.
        return Talrovik.Desktop.Localization.L.F("共 {0} 章", _vm?.FlattenedToc().Count ?? 0);
    }
    private void OnOrderClick(object? _, RoutedEventArgs __) => _vm?.ToggleTocOrder();
    private void OnZoomClick(object? _, RoutedEventArgs __) => RaiseZoom();
    private void OnAutoTurnClick(object? _, RoutedEventArgs __) => _vm?.AutoTurn.ToggleRunning();
    private void OnBookInfoMetaClick(object? _, RoutedEventArgs __) => _vm?.ShowBookInfoSheet();
    private void OnBookInfoDismissPressed(object? _, PointerPressedEventArgs __) => _vm?.CloseBookInfoSheet();
    private void OnBookInfoCloseClick(object? _, RoutedEventArgs __) => _vm?.CloseBookInfoSheet();
}
