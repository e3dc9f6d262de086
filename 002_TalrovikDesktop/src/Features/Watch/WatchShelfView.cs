/*
 * Builds the watch shelf page in code and swaps whole pages into one ContentControl host: shelf,
 * full list, search, filter, detail, edit, new collection, file picker and person picker. Each
 * page creates its own view model, subscribes to its PropertyChanged event and rebuilds its entire
 * control tree on change instead of using bindings. Back returns to the shelf and forces a reload.
 * Pickers remember the host content they replaced and put it back. Service calls go through the
 * shelf view model that is attached from the DataContext.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Features.Listen;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Files;
using Zalbelor.Net.Watch;
using K = Talrovik.Desktop.Features.Listen.ListenViewKit;

namespace Talrovik.Desktop.Features.Watch;

/// <summary>
/// 我看页（侧栏路由 Watch，<see cref="WatchShelfViewModel"/>）：四栏书架，页内打开全部列表、搜索、筛选、详情、
/// 编辑与新建合集；详情按码率拉选集（<see cref="WatchPlaylistBuilder"/>）交给视频播放器。
/// </summary>
public sealed class WatchShelfView : UserControl
{
    /// <summary>
    /// The only visual child; every page replaces its Content, so one page is live at a time.
    /// </summary>
    private readonly ContentControl _host = new();
    private WatchShelfViewModel? _vm;

    public WatchShelfView()
    {
        this.UseWatchColors();
        Content = _host;
        DataContextChanged += (_, _) => Attach();
    }

    private WatchService Service => _vm!.Service;

    private void Attach()
    {
        // Ignores contexts that are not a shelf view model and repeat assignments of the same
        // instance, so the subscription and the first load happen once per view model.
        if (DataContext is not WatchShelfViewModel vm || ReferenceEquals(vm, _vm)) return;
        _vm = vm;
        // Rebuilds only while the shelf itself is shown; the ShelfPage type is how this handler
        // tells the shelf apart from the other pages.
        vm.PropertyChanged += (_, e) => { if (_host.Content is ShelfPage && e.PropertyName is nameof(vm.Sections) or nameof(vm.ErrorMessage)) ShowShelf(); };
        ShowShelf();
        _ = vm.LoadAsync();
    }

    /// <summary>
    /// An empty subclass that exists only for the type check in Attach.
    /// </summary>
    private sealed class ShelfPage : DockPanel;

    /// <summary>
    /// Recent, Collection and Added get their own titles; every other section falls to the default
    /// title.
    /// </summary>
    private static string Title(WatchSection s) => s switch
    {
        WatchSection.Recent => "最近观看", WatchSection.Collection => "我的合集", WatchSection.Added => "最近添加", _ => "还未看过",
    };

    private void ShowShelf()
    {
        var vm = _vm!;
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(K.Error(this, vm.ErrorMessage));
        // Adds one header and one horizontally scrolling card row per enum value, in declaration
        // order. A null count shows as blank, and an empty row shows a placeholder label.
        foreach (var section in Enum.GetValues<WatchSection>())
        {
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 8, 0, 4) };
            head.Children.Add(K.Label(this, L.T(Title(section)), 15, "X115.TextMain", FontWeight.SemiBold));
            head.Children.Add(K.Label(this, vm.Count(section)?.ToString(CultureInfo.InvariantCulture) ?? "", 12, "X115.TextMuted"));
            head.Children.Add(K.Action(this, "全部", () => ShowList(section)));
            body.Children.Add(head);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // Cards in the collection row open their detail as a collection.
            foreach (var item in vm.Items(section)) row.Children.Add(ItemCard(item, section == WatchSection.Collection));
            if (row.Children.Count == 0) row.Children.Add(K.Label(this, L.T("暂无内容"), 13, "X115.TextMuted"));
            body.Children.Add(new ScrollViewer { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = row });
        }
        var search = new TextBox { Width = 220, PlaceholderText = L.T("搜索") };
        // Enter on empty or whitespace-only text does nothing; otherwise the trimmed keyword opens
        // a search page.
        search.KeyDown += (_, e) => { if (e.Key == Key.Enter && search.Text?.Trim() is { Length: > 0 } kw) ShowSearch(kw); };
        var page = new ShelfPage();
        page.Children.Add(K.Page(this, L.T("我看"), null, body, search,
            K.Action(this, "筛选", () => ShowFilter(WatchFilterViewModel.Kind.Style)), K.Action(this, "新建合集", ShowCreate, true)));
        _host.Content = page;
    }

    /// <summary>
    /// The detail opens as a collection if the card sits in the collection row or the item itself
    /// is marked.
    /// </summary>
    private Button ItemCard(WatchItem item, bool collection) =>
        K.Card(this, item.CoverUrl, item.DisplayTitle, item.DurationText, () => ShowDetail(item.MultimediaId, collection || item.IsMark), MediaDefaultThumbnailKind.Watch);

    /// <summary>
    /// Forces a shelf reload so that edits, deletions and new collections made on other pages show
    /// up.
    /// </summary>
    private void Back()
    {
        ShowShelf();
        _ = _vm!.LoadAsync(force: true);
    }

    private WrapPanel Grid(IEnumerable<WatchItem> items, Action<Control, WatchItem>? menu = null)
    {
        var grid = new WrapPanel();
        // Grid cards always pass false for the collection flag, so they depend on IsMark alone.
        foreach (var item in items) { var card = ItemCard(item, false); menu?.Invoke(card, item); grid.Children.Add(card); }
        return grid;
    }

    /// <summary>
    /// Shared shell for paged lists. The error, grid and load-more button are rebuilt in full from
    /// the getters on every property change of vm, while the same ScrollViewer is reused across
    /// rebuilds.
    /// </summary>
    private void ItemsPage(string title, INotifyPropertyChanged vm, Func<IReadOnlyList<WatchItem>> items, Action more, Func<string?> error, Func<bool> hasMore, Func<Control[]>? actions = null, Action<Control, WatchItem>? menu = null)
    {
        var scroll = new ScrollViewer();
        void Build() => _host.Content = K.Page(this, title, Back, scroll, new StackPanel { Children = { K.Error(this, error()), Grid(items(), menu), new ContentControl { Content = hasMore() ? K.Action(this, "加载更多", more) : null } } }, actions?.Invoke() ?? []);
        vm.PropertyChanged += (_, _) => Build();
        Build();
    }

    private void ShowList(WatchSection section)
    {
        var vm = new WatchFullListViewModel(Service, section);
        // Load errors take precedence over action errors. Recent gets a clear action and a delete
        // menu on each card. Added gets two sort buttons, and Asc decides which one is
        // highlighted. Other sections get no actions.
        ItemsPage(L.T(Title(section)), vm, () => vm.Items, vm.LoadMore, () => vm.ErrorMessage ?? vm.ActionError, () => vm.HasMore, () => section switch
        {
            WatchSection.Recent => [K.Action(this, "清空", () => _ = vm.ClearRecentAsync())],
            WatchSection.Added => [K.Action(this, "最新在前", () => vm.SetAsc(false), !vm.Asc), K.Action(this, "最早在前", () => vm.SetAsc(true), vm.Asc)],
            _ => [],
        }, section == WatchSection.Recent ? (card, item) => K.WithLocContextMenu(card, (() => L.T("删除记录"), true, () => _ = vm.DeleteRecentAsync(item))) : null);
        // Loading starts only after the first build, so the page appears empty and then fills in
        // through rebuilds.
        _ = vm.LoadAsync();
    }

    private void ShowSearch(string keyword)
    {
        var vm = new WatchSearchViewModel(Service, keyword);
        ItemsPage(L.F("搜索「{0}」", keyword), vm, () => vm.Results, vm.LoadMore, () => vm.ErrorMessage, () => vm.HasMore);
        // reset: true starts the search from the first page of results.
        _ = vm.LoadAsync(reset: true);
    }

    private void ShowFilter(WatchFilterViewModel.Kind kind)
    {
        var vm = new WatchFilterViewModel(Service, kind);
        var scroll = new ScrollViewer();
        void Build()
        {
            var body = new StackPanel();
            var kinds = new WrapPanel();
            // Kind buttons restart the filter page with a new view model through a recursive call,
            // and the current kind is highlighted. Any kind other than Style or Artist gets the
            // third label.
            foreach (var k in Enum.GetValues<WatchFilterViewModel.Kind>())
                kinds.Children.Add(K.Action(this, k switch { WatchFilterViewModel.Kind.Style => "类型", WatchFilterViewModel.Kind.Artist => "人物", _ => "年代" }, () => ShowFilter(k), k == kind));
            body.Children.Add(kinds);
            var options = new WrapPanel { Margin = new Thickness(0, 8) };
            var more = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var extra = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Style fills root and sub-type rows. Artist fills category, country and name rows.
            // The remaining kind fills a collection toggle and a year row. The first two rows
            // start with an all choice that selects null.
            if (kind == WatchFilterViewModel.Kind.Style)
            {
                options.Children.Add(K.Action(this, "全部", () => vm.SelectStyle(null), vm.SelectedStyle == null));
                foreach (var t in vm.StyleRoots) options.Children.Add(K.Action(this, t.Name, () => vm.SelectStyle(t.Id), vm.SelectedStyle == t.Id));
                more.Children.Add(K.Action(this, "全部", () => vm.SelectSubType(null), vm.SelectedSubType == null));
                foreach (var t in vm.StyleChildren) more.Children.Add(K.Action(this, t.Name, () => vm.SelectSubType(t.Id), vm.SelectedSubType == t.Id));
            }
            else if (kind == WatchFilterViewModel.Kind.Artist)
            {
                options.Children.Add(K.Action(this, "全部", () => vm.SelectCategory(null), vm.SelectedCategoryId == null));
                foreach (var c in vm.Categories) options.Children.Add(K.Action(this, c.Name, () => vm.SelectCategory(c.Id), vm.SelectedCategoryId == c.Id));
                more.Children.Add(K.Action(this, "全部", () => vm.SelectCountry(null), vm.SelectedCountry == null));
                foreach (var r in vm.Regions) more.Children.Add(K.Action(this, r, () => vm.SelectCountry(r), vm.SelectedCountry == r));
                foreach (var n in vm.Names) extra.Children.Add(K.Action(this, n, () => vm.SelectName(n), vm.SelectedName == n));
            }
            else
            {
                options.Children.Add(K.Action(this, "全部", () => vm.SelectCollection(null), vm.SelectedCollection == null));
                // The collection filter is 1 when on and null when off.
                options.Children.Add(K.Action(this, "合集", () => vm.SelectCollection(1), vm.SelectedCollection == 1));
                more.Children.Add(K.Action(this, "全部", () => vm.SelectYear(null), vm.SelectedYear == null));
                foreach (var y in vm.Years) more.Children.Add(K.Action(this, y, () => vm.SelectYear(y), vm.SelectedYear == y));
            }
            body.Children.Add(options);
            body.Children.Add(more);
            body.Children.Add(extra);
            body.Children.Add(K.Error(this, vm.ErrorMessage));
            body.Children.Add(Grid(vm.Results));
            // Passes the index of the last loaded result to LoadMoreIfNeeded.
            body.Children.Add(new ContentControl { Content = vm.HasMore ? K.Action(this, "加载更多", () => vm.LoadMoreIfNeeded(vm.Results.Count - 1)) : null });
            var keyword = new TextBox { Width = 220, PlaceholderText = L.T("搜索"), Text = vm.Keyword };
            // The keyword is written to the view model only on Enter, trimmed, and then submitted.
            keyword.KeyDown += (_, e) => { if (e.Key == Key.Enter) { vm.Keyword = keyword.Text?.Trim() ?? ""; vm.SubmitKeyword(); } };
            _host.Content = K.Page(this, L.T("筛选"), Back, scroll, body, keyword);
        }
        vm.PropertyChanged += (_, _) => Build();
        Build();
        // Starts loading after the first build; the results arrive through rebuilds.
        _ = vm.StartAsync();
    }

    private void ShowCreate()
    {
        var vm = new WatchCreateCollectionViewModel(Service);
        void Build()
        {
            var body = new StackPanel { Width = 420, HorizontalAlignment = HorizontalAlignment.Left };
            body.Children.Add(K.Field(vm.Title, "合集名称", t => vm.Title = t));
            body.Children.Add(K.Field(vm.Description, "简介", t => vm.Description = t, true));
            // The picker returns to whatever page was showing. Only the first picked file becomes
            // the cover, and an empty pick is ignored.
            body.Children.Add(new WrapPanel { Margin = new Thickness(0, 0, 0, 8), Children = { K.Action(this, "选择封面", () => ShowPicker(f => { if (f.Count > 0) vm.SetCover(f[0]); }, _host.Content as Control, ListenFilePickerViewModel.PickerMode.ImageSingle)),
                K.Action(this, "清除", vm.ClearCover), K.Label(this, vm.CoverName ?? "", 13, "X115.TextSub") } });
            body.Children.Add(K.Error(this, vm.ErrorMessage));
            // On success, the callback opens the new collection's detail with the collection flag
            // set.
            body.Children.Add(K.Action(this, "创建", () => _ = vm.CreateAsync(id => ShowDetail(id, true)), true));
            _host.Content = K.Page(this, L.T("新建合集"), Back, body);
        }
        // Rebuilds only for error and cover changes; title and description are written back by the
        // field callbacks, so typing does not replace the fields.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(vm.ErrorMessage) or nameof(vm.CoverName)) Build(); };
        Build();
    }

    /// <summary>详情：信息、选集（按码率取全）、播放第一集或点选一集、添加视频文件、编辑、合集开关、删除。</summary>
    private async void ShowDetail(int id, bool collection)
    {
        // A placeholder page shows while loading, and body is shown only after both calls succeed.
        var body = new StackPanel { Spacing = 6 };
        _host.Content = K.Page(this, L.T("详情"), Back, new StackPanel());
        WatchDetail detail;
        IReadOnlyList<WatchPlaylistEntry> playlist;
        try
        {
            detail = await Service.DetailAsync(id).ConfigureAwait(true);
            // A null playlist counts as no episodes. If either call fails, the page is replaced
            // with the error's user-facing message. ConfigureAwait(true) resumes on the captured
            // context, where the control changes after it run.
            playlist = await WatchPlaylistBuilder.CollectionPlaylistAsync(Service, id).ConfigureAwait(true) ?? [];
        }
        catch (Exception ex)
        {
            _host.Content = K.Page(this, L.T("详情"), Back, K.Error(this, Zalbelor.Net.Networking.ApiClient.UserFacingMessage(ex)));
            return;
        }
        // Context handed to the player; its size is the sum of all episode sizes.
        var share = new WatchDetailShareContext(id, WatchChannel.Watch, detail.Title, detail.CoverUrl, playlist.Sum(p => p.Size));
        // Opens the chosen episode with the full playlist, then sends a recently-watched mark. The
        // mark is sent even when K.VideoPlayer is null.
        void Play(WatchPlaylistEntry entry) { K.VideoPlayer?.Open(AsFile(entry), playlist, share); _ = _vm!.MarkRecentWatchedAsync(id, entry.FileId); }
        // Runs a service call, then either the given continuation or a reload of this detail.
        // Errors are inserted at the top of the current body instead.
        async void Run(Func<Task> action, Action? done = null)
        {
            try { await action().ConfigureAwait(true); (done ?? (() => ShowDetail(id, collection)))(); }
            catch (Exception ex) { body.Children.Insert(0, K.Error(this, Zalbelor.Net.Networking.ApiClient.UserFacingMessage(ex))); }
        }
        body.Children.Add(K.Label(this, detail.Description, 13, "X115.TextSub"));
        body.Children.Add(K.Label(this, string.Join(" / ", detail.Types.Select(t => t.Name)), 12, "X115.TextMuted"));
        // Known platform ids use the enum's name, and unknown ones fall back to the name from the
        // server. Ratings print with the invariant culture, so 8.5 never becomes 8,5.
        body.Children.Add(K.Label(this, string.Join("  ", detail.Ratings.Select(r => $"{(Enum.IsDefined((WatchRatingPlatform)r.PlatformId) ? ((WatchRatingPlatform)r.PlatformId).Name() : r.PlatformName)} {r.Rating.ToString(CultureInfo.InvariantCulture)}")), 12, "X115.TextMuted"));
        var actions = new WrapPanel { Margin = new Thickness(0, 8) };
        actions.Children.Add(K.Action(this, "播放", () => { if (playlist.Count > 0) Play(playlist[0]); }, true));
        // Files are added by id; the picker restores this detail page before the call and the
        // reload.
        actions.Children.Add(K.Action(this, "添加视频", () => ShowPicker(files => Run(() => Service.AddFilesAsync(id, files.Select(f => f.Id).ToList(), false)), _host.Content as Control)));
        actions.Children.Add(K.Action(this, "编辑", () => ShowEdit(detail, collection)));
        // The captured flag is flipped before the call, so the reloaded page opens with the new
        // state.
        actions.Children.Add(K.Action(this, collection ? "移出合集" : "设为合集", () => { collection = !collection; Run(() => Service.SetCollectionAsync(id, collection)); }));
        // Deleting goes back to the shelf instead of reloading the deleted detail.
        actions.Children.Add(K.Action(this, "删除", () => Run(() => Service.DeleteDetailAsync(id), Back)));
        body.Children.Add(actions);
        body.Children.Add(K.Label(this, L.F("共 {0} 集", playlist.Count), 13, "X115.TextSub"));
        foreach (var entry in playlist) body.Children.Add(K.Row(this, entry.Name, WatchItem.FormatDuration(entry.PlayDuration), () => Play(entry)));
        _host.Content = K.Page(this, detail.Title, Back, body);
    }

    /// <summary>选集一项转成播放器要的文件条目。</summary>
    internal static FileItem AsFile(WatchPlaylistEntry entry) => new()
    {
        Id = entry.FileId, ParentId = "", Name = entry.Name, PickCode = entry.PickCode, Size = entry.Size, IsFolder = false,
        Ext = WatchItem.DeriveExt(entry.Name), ThumbUrl = entry.CoverUrl, PlayDuration = (int)entry.PlayDuration, VideoDefinition = entry.Definition,
    };

    /// <summary>
    /// Replaces the host with a file picker and restores back on confirm or cancel. On confirm,
    /// back is restored before picked runs, so picked can navigate on its own.
    /// </summary>
    private void ShowPicker(Action<IReadOnlyList<FileItem>> picked, Control? back, ListenFilePickerViewModel.PickerMode mode = ListenFilePickerViewModel.PickerMode.VideoMulti)
    {
        // The picker gets a file service built on the watch service's client.
        var vm = new ListenFilePickerViewModel(new FileService(Service.Client), mode);
        _host.Content = new ListenFilePickerView { DataContext = vm, OnConfirm = files => { _host.Content = back; picked(files); }, OnCancel = () => _host.Content = back };
    }

    private void ShowEdit(WatchDetail detail, bool collection)
    {
        var vm = new WatchEditViewModel(Service, detail);
        // The cover file name is kept in this closure for display; the rebuild itself is triggered
        // by the CoverPickCode change.
        string? coverName = null;
        var scroll = new ScrollViewer();
        void Build()
        {
            var body = new StackPanel { Width = 480, HorizontalAlignment = HorizontalAlignment.Left };
            body.Children.Add(K.Field(vm.Title, "名称", t => vm.Title = t));
            body.Children.Add(K.Field(vm.Description, "简介", t => vm.Description = t, true));
            body.Children.Add(new WrapPanel { Children = { K.Action(this, "选择封面", () => ShowPicker(f => { if (f.Count > 0) { coverName = f[0].Name; vm.SetCover(f[0]); } }, _host.Content as Control, ListenFilePickerViewModel.PickerMode.ImageSingle)),
                K.Label(this, coverName ?? "", 13, "X115.TextSub") } });
            // Country, language and release date each open a panel that replaces the host and
            // calls Build on select or cancel, and each shows a placeholder label while empty. The
            // date panel starts at the stored date if it parses, otherwise today, and writes back
            // as yyyy-MM-dd.
            body.Children.Add(new WrapPanel { Margin = new Thickness(0, 4, 0, 8), Children =
            {
                K.Action(this, vm.Country.Length > 0 ? vm.Country : "国家/地区", () => _host.Content = new WatchCountryRegionPickerPanel(vm.Country) { OnSelect = v => { vm.Country = v; Build(); }, OnCancel = Build }),
                K.Action(this, vm.Language.Length > 0 ? vm.Language : "语言", () => _host.Content = new WatchLanguagePickerPanel(vm.Language) { OnSelect = v => { vm.Language = v; Build(); }, OnCancel = Build }),
                K.Action(this, vm.ReleaseDate.Length > 0 ? vm.ReleaseDate : "上映日期", () => _host.Content = new ListenDatePickerPanel(DateTime.TryParse(vm.ReleaseDate, CultureInfo.InvariantCulture, out var day) ? day : DateTime.Today)
                    { OnConfirm = v => { vm.ReleaseDate = v.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); Build(); }, OnCancel = Build }),
            } });
            var types = new WrapPanel();
            // Each type chip toggles by assigning a new set instead of editing the current one, so
            // the setter receives a new value.
            foreach (var t in vm.AllTypes)
                types.Children.Add(K.Action(this, vm.TypeName(t.Id), () => vm.SelectedTypeIds = vm.SelectedTypeIds.Contains(t.Id)
                    ? vm.SelectedTypeIds.Where(x => x != t.Id).ToHashSet() : new HashSet<int>(vm.SelectedTypeIds) { t.Id }, vm.SelectedTypeIds.Contains(t.Id)));
            body.Children.Add(K.Label(this, L.T("类型"), 13, "X115.TextSub"));
            body.Children.Add(types);
            var newType = K.Field("", "新类型，回车添加", _ => { });
            // Enter sends the typed text to AddTypeAsync; the field is not cleared here.
            newType.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = vm.AddTypeAsync(newType.Text ?? ""); };
            body.Children.Add(newType);
            body.Children.Add(K.Action(this, "选择类型", () =>
            {
                // The current page is captured so that cancel returns exactly to it. Confirm
                // replaces the selection, reloads metadata and rebuilds.
                var page = _host.Content;
                var picker = new ListenTypePickerView { DataContext = new WatchTypePickerViewModel(Service, vm.SelectedTypeIds) };
                picker.OnCancel = () => _host.Content = page;
                picker.OnConfirm = ids => { vm.SelectedTypeIds = new HashSet<int>(ids); _ = vm.LoadMetadataAsync(); Build(); };
                _host.Content = picker;
            }));
            body.Children.Add(K.Label(this, L.T("人物"), 13, "X115.TextSub"));
            foreach (var p in vm.People) body.Children.Add(K.Label(this, $"{vm.CategoryName(p.CategoryId)}  {p.Name}", 14, "X115.TextMain"));
            // After the person picker confirms, metadata is reloaded and the edit page is rebuilt.
            body.Children.Add(K.Action(this, "选择人物", () => ShowPersonPicker(vm, () => { _ = vm.LoadMetadataAsync(); Build(); })));
            body.Children.Add(K.Label(this, L.T("评分"), 13, "X115.TextSub"));
            foreach (var p in Enum.GetValues<WatchRatingPlatform>())
                body.Children.Add(K.Field(vm.Ratings.GetValueOrDefault((int)p) ?? "", p.Name(), v =>
                {
                    // Ratings are replaced with a copy so the view model receives a new
                    // dictionary. Blank input removes that platform's entry, and any other text is
                    // stored as typed.
                    var next = new Dictionary<int, string>(vm.Ratings);
                    if (v.Trim().Length == 0) next.Remove((int)p); else next[(int)p] = v;
                    vm.Ratings = next;
                }));
            // Validation messages take precedence over service errors.
            body.Children.Add(K.Error(this, vm.ValidationMessage ?? vm.ErrorMessage));
            // Save returns to the detail page when it succeeds, while the page's back action goes
            // there without saving.
            body.Children.Add(K.Action(this, "保存", () => _ = vm.SaveAsync(() => ShowDetail(detail.Id, collection)), true));
            _host.Content = K.Page(this, L.T("编辑"), () => ShowDetail(detail.Id, collection), scroll, body);
        }
        // Only these property names trigger a rebuild, so typing in the text fields is not
        // interrupted.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(vm.AllTypes) or nameof(vm.SelectedTypeIds) or nameof(vm.ErrorMessage) or nameof(vm.ValidationMessage) or nameof(vm.CoverPickCode) or nameof(vm.Categories)) Build(); };
        Build();
        _ = vm.LoadMetadataAsync();
    }

    /// <summary>人物：角色与人名（右键重命名、删除），勾选后「确定」把所选交回编辑页并记入最近使用。</summary>
    private void ShowPersonPicker(WatchEditViewModel edit, Action done)
    {
        // The page to return to on back, captured before the picker replaces it.
        var page = _host.Content;
        // Starts from the editor's current people as category and name pairs.
        var vm = new WatchPersonPickerViewModel(Service, edit.People.Select(p => (p.CategoryId, p.Name)));
        (string Title, string Name, Func<string, Task> Ok)? ask = null;
        var scroll = new ScrollViewer();
        // Stores the dialog's title, initial name and save action, then rebuilds so the input card
        // appears over the page.
        void Ask(string title, string name, Func<string, Task> ok) { ask = (title, name, ok); Build(); }
        // A selectable chip whose context menu offers rename, through Ask, and delete, which runs
        // without being awaited.
        void Chip(WrapPanel panel, string text, Action click, bool on, string renameTitle, string name, Func<string, Task> rename, Func<Task> delete)
        {
            var chip = K.Action(this, text, click, on);
            K.WithLocContextMenu(chip, (() => L.T("重命名"), false, () => Ask(renameTitle, name, rename)), (() => L.T("删除"), true, () => _ = delete()));
            panel.Children.Add(chip);
        }
        void Build()
        {
            var body = new StackPanel();
            body.Children.Add(K.Error(this, vm.ErrorMessage));
            var recents = new WrapPanel();
            // Recent ids that no longer resolve to a person are dropped by the type filter, and
            // the section is hidden when none remain.
            foreach (var p in vm.Recents.Select(vm.PersonById).OfType<WatchPersonEntry>())
                recents.Children.Add(K.Action(this, p.Name, () => vm.Toggle(p.Id), vm.Selected.Contains(p.Id)));
            if (recents.Children.Count > 0) body.Children.Add(new StackPanel { Children = { K.Label(this, L.T("最近使用"), 13, "X115.TextSub"), recents } });
            var roles = new WrapPanel { Margin = new Thickness(0, 8) };
            roles.Children.Add(K.Action(this, "全部", () => vm.ActiveRole = null, vm.ActiveRole == null));
            foreach (var c in vm.Categories)
                Chip(roles, c.Name, () => vm.ActiveRole = c.Id, vm.ActiveRole == c.Id, "重命名角色", c.Name, t => vm.RenameRoleAsync(c.Id, t), () => vm.DeleteRoleAsync(c.Id));
            body.Children.Add(roles);
            var people = new WrapPanel();
            foreach (var p in vm.VisiblePersons)
                Chip(people, $"{vm.RoleName(p.CategoryId)} {p.Name}", () => vm.Toggle(p.Id), vm.Selected.Contains(p.Id), "重命名人物", p.Name,
                    t => vm.RenamePersonAsync(p.CategoryId, p.Name, t), () => vm.DeletePersonAsync(p.CategoryId, p.Name));
            body.Children.Add(people);
            var name = K.Field("", "人名，回车添加到所选角色", _ => { });
            name.KeyDown += (_, e) => { if (e.Key == Key.Enter) vm.AddPerson(name.Text ?? ""); };
            var role = K.Field("", "新角色，回车添加", _ => { });
            role.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = vm.AddRoleAsync(role.Text ?? ""); };
            body.Children.Add(new StackPanel { Width = 480, HorizontalAlignment = HorizontalAlignment.Left, Children = { name, role } });
            var view = K.Page(this, L.T("选择人物"), () => _host.Content = page, scroll, body, K.Action(this, "确定", () =>
            {
                // Saves the recents, replaces the editor's people wholesale with the picker's
                // result, then calls done.
                vm.PersistRecents();
                edit.People = [];
                foreach (var (c, n) in vm.Result) edit.AddPerson(c, n);
                done();
            }, true));
            // While a dialog is pending, the page is wrapped in a panel with the input card on
            // top. Save and cancel both clear it, and save also fires the stored action without
            // awaiting it.
            _host.Content = ask is not { } a ? view : new Panel
            {
                Children = { view, K.InputDialogCard(this, L.T(a.Title), "名称", L.T("保存"), a.Name, t => { ask = null; _ = a.Ok(t); Build(); }, () => { ask = null; Build(); }) },
            };
        }
        // Any property change rebuilds the whole picker, and a pending dialog survives because ask
        // lives outside Build.
        vm.PropertyChanged += (_, _) => Build();
        Build();
        _ = vm.LoadAsync();
    }
}
