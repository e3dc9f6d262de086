/*
 * Builds the photo viewer's content in code and keeps it in step with a PhotoViewerViewModel taken
 * from DataContext. Buttons, keys, pointer drags and strip clicks call into the model, and each
 * model PropertyChanged redraws the title, image, transform, status and EXIF panel; the thumbnail
 * strip is rebuilt only when the list, index or thumbnail version changes. Assigning DataContext
 * hooks the model and then loads it, and detaching from the visual tree unhooks it and stops it.
 * Deletion and the EXIF panel are view-side state that the key bindings take into account.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>图片查看器窗的内容：图片（缩放、旋转、原始尺寸、拖动）、上一张/下一张、缩略图条、幻灯片、星标、下载、删除、EXIF 与关闭。</summary>
public sealed class PhotoViewerView : UserControl
{
    private readonly Image _image = new() { Stretch = Stretch.Uniform, RenderTransformOrigin = RelativePoint.Center };
    private readonly TextBlock _status = new() { Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _title = new() { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
    private readonly StackPanel _exif = new() { Width = 240, Margin = new Thickness(12), IsVisible = false };
    private readonly StackPanel _strip = new() { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(8) };
    private readonly Button _live;
    private readonly Button _delete;
    private PhotoViewerViewModel? _vm;
    /// <summary>
    /// Set by the first 删除 click; the second click deletes, and Escape-style keys or a change of
    /// photo clear it.
    /// </summary>
    private bool _deleteArmed;
    /// <summary>
    /// Pointer position at press, or null when no drag is under way; _dragOffset holds the model's
    /// offset at that moment.
    /// </summary>
    private Point? _dragFrom;
    private PhotoOffset _dragOffset;

    public event EventHandler? CloseRequested;

    /// <summary>Where <see cref="LivePhotoPlayer"/> puts a live photo's video view, over the picture.</summary>
    public ContentControl LiveVideoSink { get; } = new();

    public PhotoViewerView()
    {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
        // Localizes the label, wires the click and appends the button, so buttons appear in call
        // order; the button is returned so _delete and _live can be kept.
        Button Add(string text, Action action)
        {
            var b = new Button { Content = L.T(text) };
            b.Click += (_, _) => action();
            buttons.Children.Add(b);
            return b;
        }
        Add("上一张", () => _vm?.GoPrev());
        Add("下一张", () => _vm?.GoNext());
        Add("放大", () => _vm?.ZoomIn());
        Add("缩小", () => _vm?.ZoomOut());
        Add("原始尺寸", () => _vm?.ToggleViewMode());
        Add("旋转", () => _vm?.Rotate());
        Add("幻灯片", () => _vm?.ToggleSlideshow());
        Add("星标", () => _vm?.ToggleStar());
        Add("下载", () => _vm?.Download());
        _delete = Add("删除", DeleteCurrent);
        // One button both starts and stops the clip, going by the model's IsLivePlaying.
        _live = Add("Live", () => { if (_vm is { IsLivePlaying: true }) _vm.StopLive(); else _vm?.StartLive(); });
        Add("信息", ToggleExif);
        Add("关闭", () => CloseRequested?.Invoke(this, EventArgs.Empty));
        // The DockPanel lays children out in the order added, and its last child fills the rest:
        // in the bar that is _title, and in root it is the stage.
        var bar = new DockPanel { Margin = new Thickness(8), Children = { buttons } };
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(_title);
        var root = new DockPanel { Background = Brushes.Black };
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(_exif, Dock.Right);
        root.Children.Add(bar);
        root.Children.Add(_exif);
        var strip = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = _strip };
        DockPanel.SetDock(strip, Dock.Bottom);
        root.Children.Add(strip);
        // The transparent background lets presses on empty areas hit the stage, and clipping keeps
        // a zoomed or dragged image from drawing over the bar and strip; the live video and status
        // text stack above the image.
        var stage = new Panel { ClipToBounds = true, Background = Brushes.Transparent, Children = { _image, LiveVideoSink, _status } };
        // A zoomed (or original-size) photo drags by the pointer; a double-click resets zoom, rotation and pan.
        stage.PointerPressed += (_, e) =>
        {
            if (_vm is not { CanDrag: true } vm) return;
            (_dragFrom, _dragOffset) = (e.GetPosition(stage), vm.Offset);
            // Capturing keeps move events coming when the pointer leaves the stage mid-drag.
            e.Pointer.Capture(stage);
        };
        stage.PointerMoved += (_, e) =>
        {
            if (_dragFrom is not { } from) return;
            var at = e.GetPosition(stage);
            // The new offset is the offset at press plus the pointer's travel; pressed at
            // (100,100) with offset (10,0) and moved to (130,90), it becomes (40,-10).
            _vm?.SetOffset(new PhotoOffset(_dragOffset.Width + at.X - from.X, _dragOffset.Height + at.Y - from.Y));
        };
        stage.PointerReleased += (_, _) => _dragFrom = null;
        stage.DoubleTapped += (_, _) => _vm?.ResetTransform();
        root.Children.Add(stage);
        Content = root;
        Focusable = true;
        // Tunnel routing sees the key before a focused button; focus is posted so keys reach the view once shown.
        AddHandler(KeyDownEvent, OnKeyPressed, RoutingStrategies.Tunnel);
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => Focus());
        // Closing stops the model (a Live clip's engine with it); it is unhooked first, so the cleared caches fetch no thumbnails again.
        DetachedFromVisualTree += (_, _) =>
        {
            if (_vm is not { } vm) return;
            vm.PropertyChanged -= OnVmChanged;
            vm.Stop();
        };
    }

    /// <summary>
    /// The old model is unhooked before the new one is hooked so a replaced model no longer redraws
    /// this view; hooking comes before Load so changes that Load raises are seen.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as PhotoViewerViewModel;
        if (_vm == null) return;
        _vm.PropertyChanged += OnVmChanged;
        Refresh();
        RefreshStrip();
        _vm.Load();
    }

    /// <summary>需确认的删除（同播放器「更多」）：先提示，再点一次才真正删除；删完最后一张关闭查看器。</summary>
    private void DeleteCurrent()
    {
        if (!_deleteArmed)
        {
            _deleteArmed = true;
            _delete.Content = L.T("删除") + L.T("（再点一次删除）");
            return;
        }
        // Disarmed first so the button text is back to plain 删除 whatever the delete does next.
        DisarmDelete();
        _vm?.DeleteCurrent(() => CloseRequested?.Invoke(this, EventArgs.Empty));
    }

    private void DisarmDelete()
    {
        _deleteArmed = false;
        _delete.Content = L.T("删除");
    }

    /// <summary>
    /// EXIF is fetched only when the panel opens; Refresh then fills or clears its rows.
    /// </summary>
    private void ToggleExif()
    {
        _exif.IsVisible = !_exif.IsVisible;
        if (_exif.IsVisible) _vm?.LoadExif();
        Refresh();
    }

    private void OnKeyPressed(object? sender, KeyEventArgs e)
    {
        // The view has no text input or grid; an armed 删除 and the 信息 panel are its overlays.
        switch (PhotoKeyBindings.Resolve(e.Key, e.KeyModifiers, new PhotoKeyContext(false, _deleteArmed, _exif.IsVisible, false)))
        {
            case PhotoShortcutAction.CloseDeleteConfirm: DisarmDelete(); break;
            case PhotoShortcutAction.CloseInfo: ToggleExif(); break;
            case PhotoShortcutAction.CloseViewer: CloseRequested?.Invoke(this, EventArgs.Empty); break;
            case PhotoShortcutAction.Prev: _vm?.GoPrev(); break;
            case PhotoShortcutAction.Next: _vm?.GoNext(); break;
            case PhotoShortcutAction.ZoomIn: _vm?.ZoomIn(); break;
            case PhotoShortcutAction.ZoomOut: _vm?.ZoomOut(); break;
            // Unbound keys return without setting Handled, so they keep routing to the focused
            // control.
            default: return;
        }
        e.Handled = true;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Load() clears the EXIF on every image change, so an open 信息 panel loads the new image's after it.
        if (e.PropertyName == nameof(PhotoViewerViewModel.Current) && _exif.IsVisible) Dispatcher.UIThread.Post(() => _vm?.LoadExif());
        // A pending confirmation is dropped when the photo changes, so the second click cannot
        // delete a photo the first click was not for.
        if (e.PropertyName == nameof(PhotoViewerViewModel.Current) && _deleteArmed) DisarmDelete();
        // Refresh runs on every property change, but the strip is rebuilt only for these three,
        // since rebuilding recreates every tile.
        if (e.PropertyName is nameof(PhotoViewerViewModel.Items) or nameof(PhotoViewerViewModel.Index) or nameof(PhotoViewerViewModel.ThumbnailsVersion)) RefreshStrip();
        Refresh();
    }

    /// <summary>The thumbnail strip: one tile per photo (its thumbnail once loaded), the current one framed; a click shows that photo.</summary>
    private void RefreshStrip()
    {
        _strip.Children.Clear();
        if (_vm is not { } vm) return;
        for (var i = 0; i < vm.Items.Count; i++)
        {
            // A copy per pass, because the for-loop variable is shared by all passes and every
            // click would otherwise see its final value.
            var index = i;
            // Requested on every rebuild; a tile whose thumbnail is not ready shows no image until
            // a later ThumbnailsVersion change rebuilds the strip.
            vm.LoadThumbnail(vm.Items[i]);
            vm.TryGetThumbnail(vm.Items[i].Id, out var thumb);
            var tile = new Button
            {
                Width = 64, Height = 64, Padding = new Thickness(0), BorderThickness = new Thickness(2),
                BorderBrush = i == vm.Index ? Brushes.White : Brushes.Transparent,
                Content = new Image { Source = (thumb as AvaloniaDecodedImage)?.Bitmap, Stretch = Stretch.UniformToFill },
            };
            tile.Click += (_, _) => _vm?.GoTo(index);
            _strip.Children.Add(tile);
        }
    }

    private void Refresh()
    {
        if (_vm is not { } vm) return;
        _title.Text = vm.Current?.Name ?? "";
        _live.IsVisible = vm.IsLive;
        _delete.IsVisible = !vm.IsShareMode;
        // Only an AvaloniaDecodedImage yields a bitmap; any other decoded type, or none, leaves
        // the image empty.
        _image.Source = (vm.Image as AvaloniaDecodedImage)?.Bitmap;
        // 原始尺寸 lays the bitmap out at its own size (past the window's edges, for dragging); fit stretches it to the window.
        var size = vm.ViewMode == PhotoViewMode.Original ? _image.Source?.Size : null;
        (_image.Width, _image.Height) = (size?.Width ?? double.NaN, size?.Height ?? double.NaN);
        // Translation comes after scale and rotation, so a drag moves the picture by the pointer's
        // travel on screen whatever the zoom or angle.
        _image.RenderTransform = new TransformGroup
        {
            Children = { new ScaleTransform(vm.Scale, vm.Scale), new RotateTransform(vm.Rotation), new TranslateTransform(vm.Offset.Width, vm.Offset.Height) },
        };
        // An error message takes precedence over the loading text; with neither, the status is
        // blank.
        _status.Text = vm.ErrorMessage ?? (vm.IsLoading ? L.T("加载中…") : "");
        // Rows are rebuilt on every refresh, and only while the panel is open and the model has
        // EXIF data.
        _exif.Children.Clear();
        if (_exif.IsVisible && vm.ExifInfo is { } info)
            foreach (var (label, value) in PhotoExifRows.Build(info))
                _exif.Children.Add(new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Text = label + value });
    }
}
