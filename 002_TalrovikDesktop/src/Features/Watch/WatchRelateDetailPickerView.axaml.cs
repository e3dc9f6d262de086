/*
 * Builds the whole picker in code into four hosts (header, search bar, result list and footer) and
 * rebuilds parts of it whenever the bound view model raises PropertyChanged. A DataContext change
 * moves the subscription to the new view model and rebuilds everything, and the first attach with
 * a view model present calls StartAsync once. Typed text flows into Keyword, and Keyword flows
 * back into the box only when the two differ, so the two sides do not echo each other. Clicking a
 * row toggles its selection in the view model, which rebuilds the header count, the rows and the
 * footer. The confirm button hands the view model's ids to OnConfirm, while cancel and close call
 * OnCancel.
 */
namespace Talrovik.Desktop.Features.Watch {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Media;
    using Avalonia.Threading;
    using Avalonia.VisualTree;
    using System.Linq;
    using Zalbelor.Net.Watch;
    using Talrovik.Desktop.Localization;
    using Talrovik.Desktop.UI;

    /// <summary>
    /// 关联详情搜索选择面板：搜索多媒体条目、多选后确认，回传所选 id。
    /// 上方搜索框 + 下方无限滚动列表，关键词搜索由 <see cref="WatchRelateDetailPickerViewModel"/>
    /// 负责；视图只做状态驱动 —— 搜索框文本受 Keyword 同步、清空按钮随文本显隐。
    /// </summary>
    public partial class WatchRelateDetailPickerView : UserControl {

        /// <summary>
        /// The view model this view is subscribed to, kept so the handler can be detached from it
        /// when DataContext changes.
        /// </summary>
        private WatchRelateDetailPickerViewModel _vm;
        /// <summary>
        /// Set only when a view model was present at attach, so StartAsync runs at most once per
        /// view; if DataContext is still null at attach, a later attach tries again.
        /// </summary>
        private bool _startTriggered;

        /// <summary>
        /// Both fields are replaced on every RebuildSearchBar and nulled when there is no view
        /// model, so the sync methods reach the current controls or do nothing.
        /// </summary>
        private TextBox _searchBox;
        private Button _searchClearButton;

        public WatchRelateDetailPickerView() {
            InitializeComponent();
            // Colours are looked up by key when the controls are built, so a theme variant change
            // rebuilds all four areas through RebuildAll.
            ThemeVariantRebuild.RebuildOnThemeVariantChange(this, RebuildAll);
        }

        /// <summary>
        /// 确认回调，主线程上被调用，参数是所选条目 id 列表。
        /// </summary>
        public Action<IReadOnlyList<int>> OnConfirm { get; set; }

        /// <summary>取消回调，主线程上被调用。</summary>
        public Action OnCancel { get; set; }

        private WatchRelateDetailPickerViewModel Vm => _vm;

        protected override void OnDataContextChanged(EventArgs e) {
            base.OnDataContextChanged(e);
            // Detach from the old view model first; otherwise it would keep driving rebuilds of
            // this view alongside the new one.
            if (_vm != null) {
                _vm.PropertyChanged -= OnViewModelPropertyChanged;
            }
            _vm = DataContext as WatchRelateDetailPickerViewModel;
            if (_vm != null) {
                _vm.PropertyChanged += OnViewModelPropertyChanged;
            }
            // Runs even when the new DataContext is not a picker view model: the header and footer
            // are still built, while the search host and list are emptied.
            RebuildAll();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
            base.OnAttachedToVisualTree(e);
            // 仅首次进树加载
            if (!_startTriggered) {
                WatchRelateDetailPickerViewModel vm = _vm;
                if (vm != null) {
                    _startTriggered = true;
                    vm.StartAsync();
                }
            }
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e) {
            switch (e.PropertyName) {
                // A null property name means every property may have changed, so everything is
                // rebuilt.
                case null:
                    RebuildAll();
                    break;
                // A Keyword change only touches the search box and the clear button; the list
                // changes when other properties report new results.
                case nameof(WatchRelateDetailPickerViewModel.Keyword):
                    // 同步搜索框避免错位
                    SyncSearchBox();
                    break;
                // Selection changes affect the header badge, the row check marks and the footer
                // count. The list keeps its scroll position so that toggling a row far down does
                // not jump back to the top.
                case nameof(WatchRelateDetailPickerViewModel.Selected):
                case nameof(WatchRelateDetailPickerViewModel.SelectedCount):
                    RebuildHeader();
                    RebuildContentKeepingScroll();
                    RebuildFooter();
                    break;
                // Every other property, such as loading state or results, rebuilds the list from
                // scratch.
                default:
                    RebuildContent();
                    break;
            }
        }

        private void RebuildContentKeepingScroll() {
            ScrollViewer old = FindContentScroll();
            // A missing viewer yields the zero vector, which is the same as being at the top, so
            // nothing is restored in that case. For example, an offset of (0, 640), which is ten
            // 64px rows down, is reapplied to the new viewer.
            Vector offset = old != null ? old.Offset : default;
            RebuildContent();
            if (offset != default) {
                // The new list has no extent until it is laid out, so the offset is applied afterwards.
                Dispatcher.UIThread.Post(() => {
                    ScrollViewer fresh = FindContentScroll();
                    if (fresh != null) {
                        fresh.Offset = offset;
                    }
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Takes the first ScrollViewer found under the list host, or null when there is none, for
        /// example while the host holds a loading or empty block.
        /// </summary>
        private ScrollViewer FindContentScroll() =>
            ContentHost.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();

        /// <summary>
        /// Each step replaces only its own host's child, so the order does not change the result.
        /// </summary>
        private void RebuildAll() {
            RebuildHeader();
            RebuildSearchBar();
            RebuildContent();
            RebuildFooter();
        }

        private IBrush Brush(string key) => WatchViewKit.Brush(this, key);

        private void RebuildHeader() {
            // The star column between the badge and the close button pushes the button to the
            // right edge.
            Grid header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto")};

            // 标题
            var titleTb = WatchViewKit.Text(this, "关联详情", 15, "X115.TextMain", FontWeight.SemiBold).Loc();
            Grid.SetColumn(titleTb, 0);
            header.Children.Add(titleTb);

            // 已选计数徽章
            var vm = Vm;
            // The badge appears only when at least one item is selected; otherwise column 1 stays
            // empty.
            if (vm != null && vm.SelectedCount > 0) {
                // The count is read inside the lambda when the text is produced, and the header is
                // rebuilt whenever the selection changes.
                TextBlock countTb = WatchViewKit.Text(this, string.Empty, 12, "X115.TextMuted").LocText(
                    () => L.F("已选 {0}", vm.SelectedCount));
                countTb.Margin = new Thickness(8, 0, 0, 0);
                Grid.SetColumn(countTb, 1);
                header.Children.Add(countTb);
            }

            // 关闭按钮
            var closeBtn = WatchViewKit.IconButton(this,
                ClientIconAsset.Close, () => L.T("关闭"),
                () => OnCancel?.Invoke(), "X115.TextSub");
            Grid.SetColumn(closeBtn, 3);
            header.Children.Add(closeBtn);

            HeaderHost.Padding = new Thickness(20, 16, 20, 14);
            HeaderHost.Child = header;
        }

        private void RebuildSearchBar() {
            var vm = Vm;
            // With no view model, the fields are cleared so that SyncSearchBox and SyncClearButton
            // become no-ops.
            if (vm == null) {
                _searchBox = null;
                _searchClearButton = null;
                SearchHost.Child = null;
                return;
            }

            // 搜索框（无外边框，嵌在 SearchBg 容器里）
            _searchBox = new TextBox { Text = vm.Keyword };
            _searchBox.FontSize = 13;
            _searchBox.Background = Brushes.Transparent;
            _searchBox.BorderThickness = new Thickness(0);
            _searchBox.Padding = new Thickness(0);
            _searchBox.VerticalAlignment = VerticalAlignment.Center;
            _searchBox.VerticalContentAlignment = VerticalAlignment.Center;
            _searchBox.LocWatermark("搜索详情");
            // 文本 → ViewModel
            _searchBox.PropertyChanged += (_, args) => {
                // PropertyChanged fires for every TextBox property; only Text changes matter here.
                if (args.Property != TextBox.TextProperty) {
                    return;
                }
                // Reads the current view model at event time instead of the one captured when the
                // box was built.
                WatchRelateDetailPickerViewModel boundVm = Vm;
                if (boundVm == null) {
                    return;
                }
                string newText = _searchBox.Text ?? "";
                // Keyword is assigned only when it actually differs. That assignment triggers
                // SyncSearchBox, which then finds matching text and leaves the box alone, so the
                // round trip stops there.
                if (!string.Equals(boundVm.Keyword, newText, StringComparison.Ordinal)) {
                    boundVm.Keyword = newText;
                }
                SyncClearButton(newText);
            };
            // 回车立即搜索
            _searchBox.KeyDown += (_, args) => {
                // Typing only updates Keyword, while Enter asks the view model to run the search
                // at once.
                if (args.Key == Key.Enter) {
                    vm.SubmitKeyword();
                }
            };

            Grid inner = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")};
            var glass = WatchViewKit.Icon(this, ClientIconAsset.Search, 12, "X115.TextMuted");
            glass.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(glass, 0);
            inner.Children.Add(glass);
            Grid.SetColumn(_searchBox, 1);
            inner.Children.Add(_searchBox);
            _searchClearButton = WatchViewKit.PlainButton(
                WatchViewKit.Icon(this, ClientIconAsset.Close, 13, "X115.TextMuted"),
                () => L.T("清空"));
            // Initial visibility follows the keyword; afterwards SyncClearButton keeps it in step.
            _searchClearButton.IsVisible = vm.Keyword.Length > 0;
            _searchClearButton.Click += (_, _) => {
                // Emptying the box already sets Keyword to empty through the text handler and
                // hides this button. Keyword is then forced empty before SubmitKeyword searches
                // again.
                TextBox box = _searchBox;
                if (box != null) {
                    box.Text = "";
                }
                vm.Keyword = "";
                vm.SubmitKeyword();
            };
            Grid.SetColumn(_searchClearButton, 2);
            inner.Children.Add(_searchClearButton);

            SearchHost.Padding = new Thickness(20, 12);
            SearchHost.Child = new Border {
                Height = 34,
                Padding = new Thickness(12, 0),
                CornerRadius = new CornerRadius(8),
                Background = Brush("X115.SearchBg"),
                Child = inner
            };
        }

        /// <summary>把当前 ViewModel.Keyword 同步回搜索框文本（避免回环 setter 导致 caret 跳到末尾）。</summary>
        private void SyncSearchBox() {
            // A missing view model counts as an empty keyword, which also hides the clear button.
            string keyword = Vm?.Keyword ?? "";
            TextBox box = _searchBox;
            if (box != null) {
                if (!string.Equals(box.Text ?? "", keyword, StringComparison.Ordinal)) {
                    box.Text = keyword;
                }
            }
            SyncClearButton(keyword);
        }

        private void SyncClearButton(string keyword) {
            Button btn = _searchClearButton;
            if (btn != null) {
                btn.IsVisible = keyword.Length > 0;
            }
        }

        private void RebuildContent() {
            // Clearing first means every early return below, including the one for no view model,
            // leaves the host empty.
            ContentHost.Children.Clear();
            var vm = Vm;
            if (vm == null) return;

            bool loading = vm.IsLoading;
            bool empty = vm.Results.Count == 0;

            // The spinner replaces the list only when nothing is loaded yet; a load that runs
            // while results exist keeps the list visible.
            if (loading && empty) {
                ContentHost.Children.Add(WatchViewKit.Loading());
                return;
            }
            // The message depends on the keyword: with no keyword it shows the generic no-items
            // text, and with "abc" it shows the not-found text containing abc.
            if (empty) {
                ContentHost.Children.Add(WatchViewKit.StateBlock(this, ClientIconAsset.Video, () =>
                    vm.Keyword.Length == 0
                        ? L.T("暂无可关联的详情")
                        : L.F("没有找到「{0}」相关详情", vm.Keyword), null, "X115.TextMuted", "X115.TextSub", "X115.TextMuted"));
                return;
            }

            int count = vm.Results.Count;
            // Must equal the Height of the row Grid built in BuildRow, because the virtualizer
            // positions rows by this fixed value.
            const double rowHeight = 64;

            // Rows are built on demand from their index. While LoadingMore is set, a 44px spinner
            // border is added at the end with a matching height of 44, and otherwise the height is
            // 0.
            FixedLineVirtualizer list = new FixedLineVirtualizer(
                count, rowHeight, index => BuildRow(vm, vm.Results[index]),
                null, 4, 0,
                vm.LoadingMore
                    ? new Border { Height = 44, Child = WatchViewKit.Loading() }
                    : null,
                vm.LoadingMore ? 44 : 0);
            // Reaching the end of the scroll calls LoadMore to fetch the next page.
            ContentHost.Children.Add(WatchViewKit.OnScrolledToEnd(list.Scroll, vm.LoadMore));
        }

        /// <summary>
        /// 详情行。
        /// 18px 勾选圆 + 40×40 封面 + 标题/艺术家。整行可点击切换选中态。
        /// </summary>
        private Button BuildRow(WatchRelateDetailPickerViewModel vm, WatchItem item) {
            // The selected state is read once when the row is built; a toggle shows up through the
            // rebuild triggered by the selection properties.
            bool selected = vm.IsSelected(item.Id);

            // The row height of 64 matches rowHeight in RebuildContent.
            Grid row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), Height = 64, Margin = new Thickness(20, 0) };

            Control check = WatchViewKit.CheckCircle(this, selected, 18, "X115.Brand", "X115.CrumbSep");
            check.Margin = new Thickness(0, 0, 10, 0);
            Grid.SetColumn(check, 0);
            row.Children.Add(check);

            var cover = WatchViewKit.CardCover(this, item.CoverUrl, false, 40, null, "X115.SearchBg", "X115.TextMuted");
            cover.Margin = new Thickness(0, 0, 10, 0);
            cover.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cover, 1);
            row.Children.Add(cover);

            // 标题与艺术家（艺术家可空）
            StackPanel body = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            var title = new TextBlock { 
                Text = item.DisplayTitle, 
                FontSize = 13, 
                Foreground = Brush("X115.TextMain"), 
                MaxLines = 1, 
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The title is cut to one line with an ellipsis, so the tooltip carries the full text.
            ToolTip.SetTip(title, item.DisplayTitle);
            body.Children.Add(title);
            String artist = item.Artist;
            // A null or empty artist leaves the title alone on the row, centred vertically.
            if (artist != null && artist.Length > 0) {
                body.Children.Add(new TextBlock {
                    Text = artist,
                    FontSize = 11,
                    Foreground = Brush("X115.TextSub"),
                    MaxLines = 1,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
            }
            Grid.SetColumn(body, 2);
            row.Children.Add(body);

            // 行整体可点击切换选中态
            var rowBox = new Border {
                Background = selected ? Brush("X115.ActiveBg") : Brushes.Transparent,
                Child = row
            };
            Button btn = WatchViewKit.PlainButton(rowBox);
            btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // Only the view model is changed here; it raises the selection change that rebuilds
            // the rows and counts.
            btn.Click += (_, _) => vm.ToggleSelection(item.Id);
            return btn;
        }

        private void RebuildFooter() {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10 };
            row.Children.Add(WatchViewKit.ModalButton(this, () => L.T("取消"), false,
                () => OnCancel?.Invoke(), "X115.Brand", "X115.TextMain", "X115.InputBorder"));
            // The count is captured when the footer is built, which happens again on every
            // selection change. With three items selected, the label gets " (3)" appended.
            int count = Vm?.SelectedCount ?? 0;
            Button confirm = WatchViewKit.ModalButton(this,
                () => L.T("确认关联") + (count == 0 ? "" : $" ({count})"),
                true, () => OnConfirm?.Invoke(Vm?.ConfirmedMultimediaIds() ?? Array.Empty<int>()), "X115.Brand", "X115.TextMain", "X115.InputBorder");
            // 未选中禁用确认
            confirm.IsEnabled = count > 0;
            // With nothing selected, the button is disabled and drawn at half opacity.
            confirm.Opacity = count == 0 ? 0.5 : 1.0;
            row.Children.Add(confirm);
            FooterHost.Padding = new Thickness(20, 14);
            FooterHost.Child = row;
        }
    }
}
