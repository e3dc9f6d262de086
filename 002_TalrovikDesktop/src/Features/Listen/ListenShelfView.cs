using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Talrovik.Desktop.Features.Watch;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Contacts;
using Zalbelor.Net.Files;
using Zalbelor.Net.Listen;
using K = Talrovik.Desktop.Features.Listen.ListenViewKit;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// 我听页（侧栏路由 Listen，<see cref="ListenShelfViewModel"/>）：四栏书架，页内打开全部列表、搜索、筛选、详情、
/// 编辑与新建听单；返回时回到书架并刷新。
/// </summary>
public sealed class ListenShelfView : UserControl
{
    private readonly ContentControl _host = new();
    private ListenShelfViewModel? _vm;

    public ListenShelfView()
    {
        this.UseListenColors();
        Content = _host;
        DataContextChanged += (_, _) => Attach();
    }

    private ListenService Service => _vm!.Service;

    private void Attach()
    {
        if (DataContext is not ListenShelfViewModel vm || ReferenceEquals(vm, _vm)) return;
        _vm = vm;
        vm.PropertyChanged += (_, e) => { if (_host.Content is ShelfPage && e.PropertyName is nameof(vm.Sections) or nameof(vm.ErrorMessage)) ShowShelf(); };
        ShowShelf();
        _ = vm.LoadAsync();
    }

    private sealed class ShelfPage : DockPanel;

    internal void ShowShelf()
    {
        var vm = _vm!;
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(K.Error(this, vm.ErrorMessage));
        foreach (var section in Enum.GetValues<ListenSection>())
        {
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 4) };
            head.Children.Add(K.Label(this, L.T(section.Title()), 15, "X115.TextMain", Avalonia.Media.FontWeight.SemiBold));
            head.Children.Add(K.Label(this, vm.Count(section)?.ToString() ?? "", 12, "X115.TextMuted"));
            head.Children.Add(K.Action(this, "全部", () => ShowList(section)));
            body.Children.Add(head);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var item in vm.Items(section)) row.Children.Add(ItemCard(item, section == ListenSection.Collection));
            if (row.Children.Count == 0) row.Children.Add(K.Label(this, L.T("暂无内容"), 13, "X115.TextMuted"));
            body.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = row });
        }
        var search = new TextBox { Width = 220, PlaceholderText = L.T("搜索") };
        search.KeyDown += (_, e) => { if (e.Key == Key.Enter && search.Text?.Trim() is { Length: > 0 } kw) ShowSearch(kw); };
        var page = new ShelfPage();
        page.Children.Add(K.Page(this, L.T("我听"), null, body, search,
            K.Action(this, "筛选", () => ShowFilter()), K.Action(this, "新建听单", ShowCreate, true)));
        _host.Content = page;
    }

    private Button ItemCard(ListenItem item, bool collection) =>
        K.Card(this, item.CoverUrl, item.DisplayTitle, item.DurationText, () => ShowDetail(item.MultimediaId, item.DisplayTitle, item.CoverUrl, collection || item.IsMark), MediaDefaultThumbnailKind.Listen);

    private void Back()
    {
        ShowShelf();
        _ = _vm!.LoadAsync(force: true);
    }

    private void ShowList(ListenSection section)
    {
        var vm = new ListenFullListViewModel(Service, section);
        ItemsPage(L.T(section.Title()), vm, () => vm.Items, vm.LoadMore, () => vm.ErrorMessage ?? vm.ActionError, () => vm.HasMore, () => section switch
        {
            ListenSection.Recent => [K.Action(this, "清空", () => _ = vm.ClearRecentAsync())],
            ListenSection.Added => [K.Action(this, "最新在前", () => vm.Asc = false, !vm.Asc), K.Action(this, "最早在前", () => vm.Asc = true, vm.Asc)],
            _ => [],
        }, section == ListenSection.Recent ? (card, item) => K.WithLocContextMenu(card, (() => L.T("删除记录"), true, () => _ = vm.DeleteRecentAsync(item))) : null);
        _ = vm.LoadAsync();
    }

    private void ShowSearch(string keyword)
    {
        var vm = new ListenSearchViewModel(Service, keyword);
        ItemsPage(L.F("搜索「{0}」", keyword), vm, () => vm.Results, vm.LoadMore, () => vm.ErrorMessage, () => vm.HasMore);
        _ = vm.LoadAsync(reset: true);
    }

    private void ShowFilter(ListenFilterViewModel.FilterKind kind = ListenFilterViewModel.FilterKind.Style)
    {
        var vm = new ListenFilterViewModel(Service, kind, new DefaultPinyinInitialProvider());
        var scroll = new ScrollViewer();
        void Build()
        {
            var body = new StackPanel();
            var kinds = new WrapPanel();
            foreach (var k in Enum.GetValues<ListenFilterViewModel.FilterKind>())
                kinds.Children.Add(K.Action(this, k switch { ListenFilterViewModel.FilterKind.Style => "风格", ListenFilterViewModel.FilterKind.Artist => "人物", _ => "年代" }, () => ShowFilter(k), k == kind));
            body.Children.Add(kinds);
            var options = new WrapPanel { Margin = new Thickness(0, 8) };
            var more = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var extra = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            if (kind == ListenFilterViewModel.FilterKind.Style)
            {
                options.Children.Add(K.Action(this, "全部", () => vm.SelectStyle(null), vm.SelectedStyle == null));
                foreach (var t in vm.StyleRoots) options.Children.Add(K.Action(this, t.Name ?? "", () => vm.SelectStyle(t.Id), vm.SelectedStyle == t.Id));
                more.Children.Add(K.Action(this, "全部", () => vm.SelectSubType(null), vm.SelectedSubType == null));
                foreach (var t in vm.StyleChildren) more.Children.Add(K.Action(this, t.Name ?? "", () => vm.SelectSubType(t.Id), vm.SelectedSubType == t.Id));
            }
            else if (kind == ListenFilterViewModel.FilterKind.Artist)
            {
                options.Children.Add(K.Action(this, "全部", () => vm.SelectCategory(null), vm.SelectedCategoryId == null));
                foreach (var c in vm.Categories) options.Children.Add(K.Action(this, c.Name ?? "", () => vm.SelectCategory(c.Id), vm.SelectedCategoryId == c.Id));
                more.Children.Add(K.Action(this, "全部", () => vm.SelectCountry(null), vm.SelectedCountry == null));
                foreach (var r in vm.Regions) more.Children.Add(K.Action(this, r, () => vm.SelectCountry(r), vm.SelectedCountry == r));
                foreach (var n in vm.VisibleNames) extra.Children.Add(K.Action(this, n, () => vm.SelectName(n), vm.SelectedName == n));
                if (vm.FilteredNames.Count > vm.VisibleNames.Count) extra.Children.Add(K.Action(this, "更多", vm.ShowMorePeople));
            }
            else
            {
                options.Children.Add(K.Action(this, "全部", () => vm.SelectCollection(null), vm.SelectedCollection == null));
                options.Children.Add(K.Action(this, "合集", () => vm.SelectCollection(1), vm.SelectedCollection == 1));
                more.Children.Add(K.Action(this, "全部", () => vm.SelectYear(null), vm.SelectedYear == null));
                foreach (var y in vm.Years) more.Children.Add(K.Action(this, y, () => vm.SelectYear(y), vm.SelectedYear == y));
            }
            body.Children.Add(options);
            body.Children.Add(more);
            body.Children.Add(extra);
            body.Children.Add(K.Error(this, vm.ErrorMessage));
            body.Children.Add(Grid(vm.Results));
            body.Children.Add(new ContentControl { Content = vm.HasMore ? K.Action(this, "加载更多", () => vm.LoadMoreIfNeeded(vm.Results.Count - 1)) : null });
            var keyword = new TextBox { Width = 220, PlaceholderText = L.T("搜索"), Text = vm.Keyword };
            keyword.KeyDown += (_, e) => { if (e.Key == Key.Enter) { vm.Keyword = keyword.Text?.Trim() ?? ""; vm.SubmitKeyword(); } };
            _host.Content = K.Page(this, L.T("筛选"), Back, scroll, body, keyword);
        }
        vm.PropertyChanged += (_, _) => Build();
        Build();
        _ = vm.StartAsync();
    }

    private WrapPanel Grid(IEnumerable<ListenItem> items, Action<Control, ListenItem>? menu = null)
    {
        var grid = new WrapPanel();
        foreach (var item in items) { var card = ItemCard(item, false); menu?.Invoke(card, item); grid.Children.Add(card); }
        return grid;
    }

    private void ItemsPage(string title, INotifyPropertyChanged vm, Func<IReadOnlyList<ListenItem>> items, Action more, Func<string?> error, Func<bool> hasMore, Func<Control[]>? actions = null, Action<Control, ListenItem>? menu = null)
    {
        var scroll = new ScrollViewer();
        void Build() => _host.Content = K.Page(this, title, Back, scroll, new StackPanel { Children = { K.Error(this, error()), Grid(items(), menu), new ContentControl { Content = hasMore() ? K.Action(this, "加载更多", more) : null } } }, actions?.Invoke() ?? []);
        vm.PropertyChanged += (_, _) => Build();
        Build();
    }

    internal void ShowDetail(int id, string title, Uri? cover, bool collection)
    {
        var vm = new ListenDetailViewModel(Service, new ContactService(Service.Client), id, title, cover, collection);
        _host.Content = new ListenDetailView(vm, this);
        _ = vm.LoadAsync();
    }

    private void ShowCreate()
    {
        var vm = new ListenCreatePlaylistViewModel(Service);
        void Build()
        {
            var body = new StackPanel { Width = 420, HorizontalAlignment = HorizontalAlignment.Left };
            body.Children.Add(K.Field(vm.Title, "听单名称", t => vm.Title = t));
            body.Children.Add(K.Field(vm.Description, "简介", t => vm.Description = t, true));
            body.Children.Add(new WrapPanel { Margin = new Thickness(0, 0, 0, 8), Children = { K.Action(this, "选择封面", () => ShowPicker(ListenFilePickerViewModel.PickerMode.ImageSingle, null, f => { if (f.Count > 0) vm.SetCover(f[0]); }, (Control)_host.Content!)),
                K.Action(this, "清除", vm.ClearCover), K.Label(this, vm.CoverName ?? "", 13, "X115.TextSub") } });
            body.Children.Add(K.Error(this, vm.ErrorMessage));
            body.Children.Add(K.Action(this, "创建", () => _ = vm.CreateAsync(id => ShowDetail(id, vm.Title.Trim(), null, true)), true));
            _host.Content = K.Page(this, L.T("新建听单"), Back, body);
        }
        vm.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(vm.ErrorMessage) or nameof(vm.CoverName)) Build(); };
        Build();
    }

    internal void ShowEdit(ListenDetailViewModel detail)
    {
        if (detail.Detail is not { } d) return;
        var vm = new ListenEditViewModel(Service, d);
        string? coverName = null;
        int? role = null;
        var scroll = new ScrollViewer();
        void Build()
        {
            var body = new StackPanel { Width = 480, HorizontalAlignment = HorizontalAlignment.Left };
            body.Children.Add(K.Field(vm.Title, "名称", t => vm.Title = t));
            body.Children.Add(K.Field(vm.Description, "简介", t => vm.Description = t, true));
            body.Children.Add(new WrapPanel { Children = { K.Action(this, "选择封面", () => ShowPicker(ListenFilePickerViewModel.PickerMode.ImageSingle, null, f => { if (f.Count > 0) { coverName = f[0].Name; vm.SetCover(f[0]); } }, (Control)_host.Content!)),
                K.Label(this, coverName ?? "", 13, "X115.TextSub") } });
            body.Children.Add(new WrapPanel { Margin = new Thickness(0, 4, 0, 8), Children =
            {
                K.Action(this, vm.Country.Length > 0 ? vm.Country : "国家/地区", () => _host.Content = new WatchCountryRegionPickerPanel(vm.Country) { OnSelect = v => { vm.Country = v; Build(); }, OnCancel = Build }),
                K.Action(this, vm.Language.Length > 0 ? vm.Language : "语言", () => _host.Content = new WatchLanguagePickerPanel(vm.Language) { OnSelect = v => { vm.Language = v; Build(); }, OnCancel = Build }),
                K.Action(this, vm.ReleaseDate.Length > 0 ? vm.ReleaseDate : "发行日期", () => _host.Content = new ListenDatePickerPanel(DateTime.TryParse(vm.ReleaseDate, CultureInfo.InvariantCulture, out var day) ? day : DateTime.Today)
                    { OnConfirm = v => { vm.ReleaseDate = v.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); Build(); }, OnCancel = Build }),
            } });
            var types = new WrapPanel();
            foreach (var t in vm.AllTypes)
                types.Children.Add(K.Action(this, vm.TypeName(t.Id), () => vm.SelectedTypeIds = vm.SelectedTypeIds.Contains(t.Id)
                    ? vm.SelectedTypeIds.Where(x => x != t.Id).ToHashSet() : new HashSet<int>(vm.SelectedTypeIds) { t.Id }, vm.SelectedTypeIds.Contains(t.Id)));
            body.Children.Add(K.Label(this, L.T("类型"), 13, "X115.TextSub"));
            body.Children.Add(types);
            body.Children.Add(K.Action(this, "选择类型", () =>
            {
                var page = _host.Content;
                var picker = new ListenTypePickerView { DataContext = new ListenTypePickerViewModel(Service, vm.SelectedTypeIds) };
                picker.OnCancel = () => _host.Content = page;
                picker.OnConfirm = ids => { vm.SelectedTypeIds = new HashSet<int>(ids); _ = vm.LoadMetadataAsync(); Build(); };
                _host.Content = picker;
            }));
            body.Children.Add(K.Label(this, L.T("人物"), 13, "X115.TextSub"));
            foreach (var p in vm.People)
                body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { K.Label(this, $"{vm.CategoryName(p.CategoryId)}  {p.Name}", 14, "X115.TextMain"), K.Action(this, "删除", () => vm.RemovePerson(p.Id)) } });
            var roles = new WrapPanel { Margin = new Thickness(0, 4) };
            foreach (var c in vm.Categories) roles.Children.Add(K.Action(this, c.Name, () => { role = c.Id; Build(); }, role == c.Id));
            body.Children.Add(roles);
            var person = K.Field("", "人名，回车添加到所选角色", _ => { });
            person.KeyDown += (_, e) => { if (e.Key == Key.Enter && role is int r) vm.AddPerson(r, person.Text ?? ""); };
            var newRole = K.Field("", "新角色，回车添加", _ => { });
            newRole.KeyDown += async (_, e) => { if (e.Key == Key.Enter && await vm.AddCategoryAsync(newRole.Text ?? "") is int id) { role = id; Build(); } };
            body.Children.Add(person);
            body.Children.Add(newRole);
            body.Children.Add(K.Label(this, L.T("评分"), 13, "X115.TextSub"));
            foreach (var p in Enum.GetValues<ListenRatingPlatform>())
                body.Children.Add(K.Field(vm.Ratings.GetValueOrDefault((int)p) ?? "", p.Name(), v => vm.SetRating((int)p, v.Trim().Length == 0 ? null : v)));
            body.Children.Add(K.Error(this, vm.ErrorMessage));
            body.Children.Add(K.Action(this, "保存", () => _ = vm.SaveAsync(() => ShowDetail(d.Id, vm.Title, d.CoverUrl, detail.IsCollection)), true));
            _host.Content = K.Page(this, L.T("编辑"), () => ShowDetail(d.Id, d.Title ?? "", d.CoverUrl, detail.IsCollection), scroll, body);
        }
        vm.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(vm.AllTypes) or nameof(vm.SelectedTypeIds) or nameof(vm.ErrorMessage) or nameof(vm.CoverPickCode) or nameof(vm.People) or nameof(vm.Categories)) Build(); };
        Build();
        _ = vm.LoadMetadataAsync();
    }

    internal void ShowPicker(ListenFilePickerViewModel.PickerMode mode, Func<FileItem, bool>? pickable, Action<IReadOnlyList<FileItem>> picked, Control back)
    {
        var vm = new ListenFilePickerViewModel(new FileService(Service.Client), mode);
        _host.Content = new ListenFilePickerView { DataContext = vm, Pickable = pickable, OnConfirm = files => { _host.Content = back; picked(files); }, OnCancel = () => _host.Content = back };
    }

    /// <summary>添加子集：按关键词搜（排除 <paramref name="excludeId"/>），勾选后确定交回。</summary>
    internal void ShowRelatePicker(int excludeId, Action<IReadOnlyList<int>> picked, Control back)
    {
        var vm = new ListenRelateDetailPickerViewModel(Service, excludeId);
        var ticked = new HashSet<int>();
        var scroll = new ScrollViewer();
        void Build()
        {
            var keyword = new TextBox { Width = 220, PlaceholderText = L.T("搜索"), Text = vm.Keyword };
            keyword.KeyDown += (_, e) => { if (e.Key == Key.Enter) { vm.Keyword = keyword.Text?.Trim() ?? ""; vm.SubmitKeyword(); } };
            var body = new StackPanel { Children = { K.Error(this, vm.ErrorMessage) } };
            foreach (var item in vm.Results)
            {
                var check = new CheckBox { Content = new TextBlock { Text = item.DisplayTitle }, IsChecked = ticked.Contains(item.MultimediaId), Margin = new Thickness(0, 2) };
                check.IsCheckedChanged += (_, _) => { if (check.IsChecked == true) ticked.Add(item.MultimediaId); else ticked.Remove(item.MultimediaId); };
                body.Children.Add(check);
            }
            if (vm.HasMore) body.Children.Add(K.Action(this, "加载更多", vm.LoadMore));
            _host.Content = K.Page(this, L.T("添加子集"), () => _host.Content = back, scroll, body, keyword, K.Action(this, "确定", () => { _host.Content = back; picked([.. ticked]); }, true));
        }
        vm.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(vm.Results) or nameof(vm.HasMore) or nameof(vm.ErrorMessage)) Build(); };
        Build();
        _ = vm.StartAsync();
    }

    internal void Show(Control page) => _host.Content = page;

    internal void BackToShelf() => Back();
}
