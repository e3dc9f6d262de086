/*
 * Handles pointer, keyboard and size events for the files view and builds its toolbar and
 * shortcut-folder buttons. A tap that lands outside interactive controls clears the selection.
 * Host width picks one of three toolbar variants; each is built once on first need, cached in
 * _tiers, added to ToolbarHost, and shown while the other children are hidden. Search handlers
 * close the history popup, then start view-model tasks without awaiting them. Shortcut pills and
 * open buttons keep their ShortcutFolder in Tag, and shared click handlers read it back to open
 * that folder's Id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

public partial class FilesView
{
    /// <summary>
    /// Value-equality key: two keys match only when model, directory, view mode, search id and
    /// search page are all equal, so the same directory in another view mode or on another search
    /// page gives a different key.
    /// </summary>
    private readonly record struct DirectoryScrollKey(
        FilesViewModel Model,
        string DirectoryId,
        FilesViewModel.FileViewMode ViewMode,
        Guid? SearchId,
        int? SearchPage);

    /// <summary>拖拽落点目录：Id 即迁移目标父目录；Name 仅用于日志与调试。</summary>
    internal sealed record FolderRowDropTarget(string Id, string Name, IReadOnlyList<string> MovingIds);

    /// <summary>
    /// Drag payload pairing the dragged item ids with the directory ids they come from.
    /// </summary>
    internal sealed record CrumbDragValue(IReadOnlyList<string> Ids, IReadOnlyList<string> SourceDirectoryIds);

    /// <summary>选区操作条目。<see cref="Info"/> 为查看信息类（图标为 Web info）。</summary>
    internal sealed record SelectionOp(string Title, ClientIconAsset Icon, bool Info, Action Action);

    /// <summary>
    /// Tunnel-phase tap handler on the root: it sees taps before child controls do and clears the
    /// selection unless the tap hit something interactive inside RootGrid.
    /// </summary>
    private void OnRootTunnel(
        object a,
        TappedEventArgs args
    ) {
        FilesViewModel? viewModel = Vm;
        // With nothing selected there is nothing to clear, so the hit test is skipped.
        if (viewModel == null || viewModel.Selection.Count == 0) {
            return;
        }
        Control host = RootGrid;
        // A source that is not a Visual cannot be hit-tested, so that tap clears the selection.
        Visual? visual = args.Source as Visual;
        if (visual != null && HitsInteractive(visual, host)) {
            return;
        }

        viewModel.ClearSelection();
    }

    /// <summary>
    /// Thin wrapper over Avalonia's DoDragDropAsync; the result is the effect the drop target
    /// accepted, or None.
    /// </summary>
    private static async Task<DragDropEffects> StartNativeDrag(
        PointerPressedEventArgs args,
        IDataTransfer transfer,
        DragDropEffects effects
    ) => await DragDrop.DoDragDropAsync(args, transfer, effects);

    /// <summary>
    /// Does nothing when AppServices.Instance is null.
    /// </summary>
    private static void ShowCloudArchiveGuide(string? desc) {
        AppServices? services = AppServices.Instance;
        if (services == null) {
            return;
        }
        // `with` builds a copy carrying the custom description, so the shared CloudArchive config
        // stays unchanged; null or empty text keeps the default.
        MembershipGuideConfig config = !string.IsNullOrEmpty(desc)
            ? MembershipGuideConfig.CloudArchive with { Desc = desc }
            : MembershipGuideConfig.CloudArchive;
        services.ShowMembershipGuide(config);
    }

    /// <summary>OneDrive 式工具栏：三档在 Host 容器测宽下切换（Full ≥720 / Compact 390–720 / Narrow &lt;390）。</summary>
    private readonly Dictionary<FilesToolbarTier, Control>
        _tiers = new Dictionary<FilesToolbarTier, Control>();

    private void OnHostSizeChanged(
        object a,
        SizeChangedEventArgs args
    ) {
        ApplyToolbarTierByWidth(args.NewSize.Width);
    }

    /// <summary>
    /// Lazy cache: the first request for a tier builds it and appends it to host, and later
    /// requests return that same control. Full builds the full toolbar, Compact the compact one,
    /// and Minimal or any other value the compact builder in narrow mode.
    /// </summary>
    private Control GetOrCreateTier(
        FilesToolbarTier tier,
        FilesViewModel vm,
        Grid host
    ) {
        if (_tiers.TryGetValue(tier, out var control)) {
            return control;
        }
        Control created = tier switch {
            FilesToolbarTier.Full => BuildFullToolbar(vm),
            FilesToolbarTier.Compact => BuildCompactToolbar(vm, false),
            _ => BuildCompactToolbar(vm, true)
        };
        _tiers[tier] = created;
        host.Children.Add(created);

        return created;
    }

    private void ApplyToolbarTierByWidth(double width) {
        // A zero or negative width comes before the host is measured and is ignored, so the
        // current toolbar stays.
        if (width <= 0d) {
            return;
        }
        Grid host = ToolbarHost;
        FilesViewModel? vm = Vm;
        if (vm == null) {
            return;
        }
        // Thresholds: 800 gives Full, 720 gives Full, 500 gives Compact, 390 gives Compact and 389
        // gives Minimal.
        FilesToolbarTier target = (width >= 720d)
            ? FilesToolbarTier.Full
            : (width >= 390d) ? FilesToolbarTier.Compact : FilesToolbarTier.Minimal;
        Control visible = GetOrCreateTier(target, vm, host);
        // Every host child other than the chosen tier is hidden, including tiers built earlier,
        // which stay in the tree for reuse.
        foreach (Control child in host.Children) {
            child.IsVisible = child == visible;
        }
    }

    private void OnSearchKeyDown(
        object a,
        KeyEventArgs args
    ) {
        // Vm is assumed set while the search box can take input.
        FilesViewModel vm = Vm!;
        if (args.Key != Key.Enter) {
            return;
        }

        CloseSearchHistory();
        // The task is discarded, so the key handler returns before the search ends; Handled stops
        // Enter from routing on.
        _ = vm.PerformSearchAsync();
        args.Handled = true;
    }

    /// <summary>×：清输入框与搜索状态。</summary>
    private void OnSearchClear(
        object? sender,
        RoutedEventArgs e
    ) {
        FilesViewModel vm = Vm!;
        CloseSearchHistory();
        // Closes the history popup before clearing, the same order as the Enter path.
        _ = vm.ClearSearchInputAsync();
    }

    private Button MakeToolbarTextButton(
        string label,
        string? iconKey,
        Action action,
        bool primary = false
    ) {
        // The factory supplies the label and optional icon content; label is also used as the
        // tooltip.
        var payload = UI.ToolbarChromeFactory.CreateTextToolbarPayload(label, iconKey);
        Button button = new Button {
            Content = payload.Content,
            Padding = new Thickness(12.0, 6.0),
            MinHeight = 36.0,
            Margin = new Thickness(0.0, 2.0, 0.0, 0.0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.Classes.Add("toolbar-pill");
        ToolTip.SetTip(button, label);
        // The hover brush is resolved once at creation; leaving always resets to transparent, so a
        // background set elsewhere is lost after hover.
        IBrush hover = Brush("X115.BtnHoverBg");
        button.PointerEntered += delegate {
            button.Background = hover;
        };
        button.PointerExited += delegate {
            button.Background = Brushes.Transparent;
        };
        button.Click += delegate {
            action();
        };

        return button;
    }

    /// <summary>
    /// Active toggles keep the active background on both enter and exit, so hover shows no change;
    /// inactive ones go to the hover brush and back to transparent.
    /// </summary>
    private Control MakeToolbarToggleButton(
        string label,
        string? iconKey,
        bool active,
        Action action
    ) {
        var payload = UI.ToolbarChromeFactory.CreateTextToolbarPayload(label, iconKey);
        Button button = new Button {
            Content = payload.Content,
            Padding = new Thickness(12.0, 6.0),
            MinHeight = 36.0,
            Margin = new Thickness(2.0, 0.0, 0.0, 0.0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.Classes.Add("toolbar-pill");
        if (active) {
            button.Classes.Add("toolbar-pill-active");
        }
        ToolTip.SetTip(button, label);
        IBrush normal = active ? Brush("X115.ToolbarPillActiveBg") : Brushes.Transparent;
        IBrush hover = active ? Brush("X115.ToolbarPillActiveBg") : Brush("X115.BtnHoverBg");
        button.PointerEntered += delegate {
            button.Background = hover;
        };
        button.PointerExited += delegate {
            button.Background = normal;
        };
        button.Click += delegate {
            action();
        };

        return button;
    }

    /// <summary>
    /// Unlike the factories above, the hover brush is looked up on each enter, and exit restores
    /// the caller's brush.
    /// </summary>
    private void WireHoverButton(
        Button button,
        IBrush normal,
        Action action
    ) {
        button.PointerEntered += delegate {
            button.Background = Brush("X115.BtnHoverBg");
        };
        button.PointerExited += delegate {
            button.Background = normal;
        };
        button.Click += delegate {
            action();
        };
    }

    /// <summary>
    /// Click opens targetId without awaiting; hover swaps the label to the brand colour and exit
    /// restores TextSub.
    /// </summary>
    private void WireTargetButton(
        FilesViewModel vm,
        string targetId,
        Button button,
        TextBlock text
    ) {
        button.Click += delegate {
            _ = vm.OpenDirectoryAsync(targetId);
        };
        button.PointerEntered += delegate {
            button.Background = Brush("X115.BtnHoverBg");
            text.Foreground = Brush("X115.Brand");
        };
        button.PointerExited += delegate {
            button.Background = Brushes.Transparent;
            text.Foreground = Brush("X115.TextSub");
        };
    }

    private Button CreateShortcutPill(
        ShortcutFolder shortcut,
        FilesViewModel vm,
        bool active
    ) {
        // Fully rounded pill (radius 999); active pills use brand colours and a semibold label.
        Avalonia.Controls.Button pill = new Button {
            Tag = shortcut,
            Padding = new Thickness(10.0, 4.0),
            Height = 24.0,
            MaxWidth = 170.0,
            Margin = new Avalonia.Thickness(0, 0, 0, 0),
            Background = active
                ? Brush("X115.BrandBg")
                : Brush("X115.SearchBg"),
            CornerRadius = new CornerRadius(999.0),
            FontSize = 12.0,
            Foreground = active
                ? Brush("X115.Brand")
                : Brush("X115.Text")
        };
        pill.Click += OnShortcutPillClick;
        // The tooltip shows the folder Id, while the label shows a shortened name.
        ToolTip.SetTip(pill, shortcut.Id);
        pill.PointerEntered += (a, b) => {
            // Active pills ignore hover so their highlight is never replaced.
            if (!active) {
                pill.Background = Brush("X115.BtnHoverBg");
            }
        };
        pill.PointerExited += (a, b) => {
            if (!active) {
                pill.Background = Brush("X115.SearchBg");
            }
        };
        pill.Content = new Border {
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            Child = new TextBlock {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 12.0,
                FontWeight = active ? FontWeight.SemiBold : FontWeight.Normal,
                Foreground = active
                    ? Brush("X115.Brand")
                    : Brush("X115.Text"),
                Text = shortcut.Name.Truncate(16)
            }
        };

        return pill;
    }

    private Button CreateShortcutOpenButton(
        ShortcutFolder shortcut
    ) {
        Button button = new Button {
            Tag = shortcut,
            Width = 28.0,
            Height = 24.0,
            MinWidth = 28.0,
            Padding = new Thickness(0),
            Margin = new Avalonia.Thickness(0, 0, 0, 0),
            Background = Brush("X115.SearchBg"),
            CornerRadius = new CornerRadius(999.0),
            Content = new Image {
                Width = 14.0,
                Height = 14.0,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        // Loads the icon into the Image from the two named assets.
        AppIconView.ApplyImageAssets(button.Content, "nav-files_nav_red.png", "nav-files_nav.png");
        // Opens the same folder as a pill click but skips the drag check, because this button is
        // not affected by the strip's drag.
        button.Click += OnShortcutOpenClick;
        ToolTip.SetTip(button, L.T("打开此文件夹"));
        return button;
    }

    private void OnShortcutPillClick(
        object? sender,
        RoutedEventArgs e
    ) {
        FilesViewModel? vm = Vm;
        if (vm == null) {
            return;
        }
        // After a horizontal drag-scroll of the strip, ClickSuppressed blocks the click that ends
        // the drag, so scrolling does not also open a folder.
        HorizontalDragScroll? drag = _shortcutDrag;
        if (drag is { ClickSuppressed: true }) {
            return;
        }
        // The folder comes from the sender's Tag set at creation; a missing or wrong Tag is
        // ignored.
        ShortcutFolder? shortcut = (sender as Control)?.Tag as ShortcutFolder;
        if (shortcut == null) {
            return;
        }
        _ = vm.OpenDirectoryAsync(shortcut.Id);
    }

    private void OnShortcutOpenClick(
        object? sender,
        RoutedEventArgs e
    ) {
        FilesViewModel? vm = Vm;
        if (vm == null) {
            return;
        }
        ShortcutFolder? shortcut = (sender as Control)?.Tag as ShortcutFolder;
        if (shortcut == null) {
            return;
        }
        _ = vm.OpenDirectoryAsync(shortcut.Id);
    }

    /// <summary>
    /// Removes the folder from _shortcuts by its Id; it needs no view model, only the Tag.
    /// </summary>
    private void OnShortcutRemoveClick(
        object? sender,
        RoutedEventArgs e
    ) {
        ShortcutFolder? target = (sender as Control)?.Tag as ShortcutFolder;
        if (target == null) {
            return;
        }

        _shortcuts.Remove(target.Id);
    }
}
