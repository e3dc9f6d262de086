using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>图片查看器窗的内容：图片（缩放、旋转）、上一张/下一张、幻灯片、星标、下载、EXIF 与关闭。</summary>
public sealed class PhotoViewerView : UserControl
{
    private readonly Image _image = new() { Stretch = Stretch.Uniform, RenderTransformOrigin = RelativePoint.Center };
    private readonly TextBlock _status = new() { Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _title = new() { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0) };
    private readonly StackPanel _exif = new() { Width = 240, Margin = new Thickness(12), IsVisible = false };
    private readonly Button _live;
    private PhotoViewerViewModel? _vm;

    public event EventHandler? CloseRequested;

    /// <summary>Where <see cref="LivePhotoPlayer"/> puts a live photo's video view, over the picture.</summary>
    public ContentControl LiveVideoSink { get; } = new();

    public PhotoViewerView()
    {
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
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
        Add("旋转", () => _vm?.Rotate());
        Add("幻灯片", () => _vm?.ToggleSlideshow());
        Add("星标", () => _vm?.ToggleStar());
        Add("下载", () => _vm?.Download());
        _live = Add("Live", () => { if (_vm is { IsLivePlaying: true }) _vm.StopLive(); else _vm?.StartLive(); });
        Add("信息", ToggleExif);
        Add("关闭", () => CloseRequested?.Invoke(this, EventArgs.Empty));
        var bar = new DockPanel { Margin = new Thickness(8), Children = { buttons } };
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(_title);
        var root = new DockPanel { Background = Brushes.Black };
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(_exif, Dock.Right);
        root.Children.Add(bar);
        root.Children.Add(_exif);
        root.Children.Add(new Panel { ClipToBounds = true, Children = { _image, LiveVideoSink, _status } });
        Content = root;
        Focusable = true;
        // Tunnel routing sees the key before a focused button; focus is posted so keys reach the view once shown.
        AddHandler(KeyDownEvent, OnKeyPressed, RoutingStrategies.Tunnel);
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => Focus());
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as PhotoViewerViewModel;
        if (_vm == null) return;
        _vm.PropertyChanged += OnVmChanged;
        Refresh();
        _vm.Load();
    }

    private void ToggleExif()
    {
        _exif.IsVisible = !_exif.IsVisible;
        if (_exif.IsVisible) _vm?.LoadExif();
        Refresh();
    }

    private void OnKeyPressed(object? sender, KeyEventArgs e)
    {
        // The view has no text input, delete confirmation or grid; the 信息 panel is its only overlay.
        switch (PhotoKeyBindings.Resolve(e.Key, e.KeyModifiers, new PhotoKeyContext(false, false, _exif.IsVisible, false)))
        {
            case PhotoShortcutAction.CloseInfo: ToggleExif(); break;
            case PhotoShortcutAction.CloseViewer: CloseRequested?.Invoke(this, EventArgs.Empty); break;
            case PhotoShortcutAction.Prev: _vm?.GoPrev(); break;
            case PhotoShortcutAction.Next: _vm?.GoNext(); break;
            case PhotoShortcutAction.ZoomIn: _vm?.ZoomIn(); break;
            case PhotoShortcutAction.ZoomOut: _vm?.ZoomOut(); break;
            default: return;
        }
        e.Handled = true;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Load() clears the EXIF on every image change, so an open 信息 panel loads the new image's after it.
        if (e.PropertyName == nameof(PhotoViewerViewModel.Current) && _exif.IsVisible) Dispatcher.UIThread.Post(() => _vm?.LoadExif());
        Refresh();
    }

    private void Refresh()
    {
        if (_vm is not { } vm) return;
        _title.Text = vm.Current?.Name ?? "";
        _live.IsVisible = vm.IsLive;
        _image.Source = (vm.Image as AvaloniaDecodedImage)?.Bitmap;
        _image.RenderTransform = new TransformGroup
        {
            Children = { new ScaleTransform(vm.Scale, vm.Scale), new RotateTransform(vm.Rotation) },
        };
        _status.Text = vm.ErrorMessage ?? (vm.IsLoading ? L.T("加载中…") : "");
        _exif.Children.Clear();
        if (_exif.IsVisible && vm.ExifInfo is { } info)
            foreach (var (label, value) in PhotoExifRows.Build(info))
                _exif.Children.Add(new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Text = label + value });
    }
}
