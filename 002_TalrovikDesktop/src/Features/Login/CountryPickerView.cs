/*
 * Shows a login country picker sheet whose whole list is rebuilt from scratch by RefreshList
 * whenever the search text, the tab, the selection or the view model's country data changes. The
 * static Filter and MakeSections turn a CountryList, a search string and a tab into lettered
 * sections, and the instance methods turn those sections into card grids plus an index strip. The
 * view keeps one subscription to the bound LoginViewModel and swaps it on DataContext changes. It
 * drops the subscription on close. The chosen country is held locally until confirm passes it to
 * the view model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zalbelor.Net.Auth;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Login;

/// <summary>Native login-country selector sheet.</summary>
public partial class CountryPickerView : Window
{
    /// <summary>
    /// Tab labels in display order; SyncTabButtonStates relies on _tabButtons being built in this
    /// same order so that index i of both lists refers to the same tab.
    /// </summary>
    internal static readonly string[] Tabs = ["全部", "常用", "亚洲", "欧洲", "美洲"];

    private const string AllTab = "全部";
    private const string CommonTab = "常用";

    /// <summary>
    /// The view model whose PropertyChanged is currently hooked, kept so the handler can be removed
    /// from that exact instance even after DataContext has moved on.
    /// </summary>
    private LoginViewModel? _subscribedVm;

    /// <summary>
    /// Maps each lettered section key to its title control for index-strip scrolling; it is cleared
    /// and refilled on every RefreshList, so it only ever holds the sections now on screen.
    /// </summary>
    private readonly Dictionary<string, Control> _sectionAnchors = new(StringComparer.Ordinal);
    private readonly List<Button> _tabButtons = [];
    private string? _tab = AllTab;
    private Country _selected = Country.China;

    public CountryPickerView()
    {
        InitializeComponent();
        // The sheet's own close action is routed through OnCloseClick, so closing hides the picker
        // via the view model rather than closing the window directly.
        SecondaryWindowChrome.InstallSheet(this, SheetHeader, () => OnCloseClick(this, new RoutedEventArgs()));
        BuildTabButtons();
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) => RefreshList();
        Closed += (_, _) => Unsubscribe();
    }

    private LoginViewModel? Vm => DataContext as LoginViewModel;

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unhooking first keeps a previous view model from still triggering refreshes after the
        // DataContext is replaced or cleared.
        Unsubscribe();
        if (Vm is { } vm)
        {
            vm.PropertyChanged += OnVmPropertyChanged;
            _subscribedVm = vm;
            // The local selection starts from the view model's current SMS country; without a view
            // model it keeps its previous value.
            _selected = vm.SmsCountry;
        }
        RefreshList();
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name is the INotifyPropertyChanged convention for "everything changed",
        // so it also forces a rebuild.
        if (e.PropertyName is null or nameof(LoginViewModel.CountryData) or nameof(LoginViewModel.CountryLoadFailed))
            RefreshList();
    }

    private void Unsubscribe()
    {
        if (_subscribedVm is not null)
        {
            _subscribedVm.PropertyChanged -= OnVmPropertyChanged;
            _subscribedVm = null;
        }
    }

    /// <summary>
    /// Without a search, the tab decides the result: the common tab returns Cy as is, the all tab
    /// returns All as is, and any other label keeps the countries whose continent equals it. With a
    /// search, the tab is ignored and every country is matched on display name, name, English name,
    /// Ios2, Word or dialling code.
    /// </summary>
    internal static IReadOnlyList<Country> Filter(CountryList? data, string? search, string? tab, string appLanguage)
    {
        if (data is null)
            return [];
        var query = search?.Trim() ?? "";
        if (query.Length == 0)
        {
            if (string.Equals(tab, CommonTab, StringComparison.Ordinal))
                return data.Cy;
            if (string.Equals(tab, AllTab, StringComparison.Ordinal))
                return data.All;
            return CompleteCountries(data).Where(country =>
                string.Equals(CountryDisplay.Continent(country), tab, StringComparison.Ordinal)).ToList();
        }

        // The code match is an ordinal substring test on the plain digits, so "86" matches codes
        // 86 and 186 alike, while "+86" matches nothing.
        return CompleteCountries(data).Where(country =>
            Contains(CountryDisplay.For(country, appLanguage), query)
            || Contains(country.Name, query)
            || Contains(country.CountryEn, query)
            || Contains(country.Ios2, query)
            || Contains(country.Word, query)
            || country.Code.ToString(CultureInfo.InvariantCulture).Contains(query, StringComparison.Ordinal)).ToList();

        // Cy comes first, so a country present in both lists is kept once, as its Cy entry,
        // because DistinctBy keeps the first item per Id.
        static IEnumerable<Country> CompleteCountries(CountryList list) =>
            list.Cy.Concat(list.All).DistinctBy(country => country.Id, StringComparer.Ordinal);
    }

    internal static bool Contains(string value, string query) =>
        value.Contains(query, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The common tab with an empty search yields at most one section keyed CommonTab, unsorted.
    /// Every other case groups by the normalized initial of Word, orders the groups by SortKey and
    /// each group's countries by Name, all ordinal.
    /// </summary>
    internal static IReadOnlyList<(string Letter, IReadOnlyList<Country> Items)> MakeSections(
        CountryList data,
        string? search,
        string? tab,
        string appLanguage)
    {
        var items = Filter(data, search, tab, appLanguage);
        if ((search?.Trim() ?? "").Length == 0 && string.Equals(tab, CommonTab, StringComparison.Ordinal))
            return items.Count == 0 ? [] : [(CommonTab, items)];

        return items
            .GroupBy(country => CountryDisplay.NormalizedInitial(country.Word), StringComparer.Ordinal)
            .OrderBy(group => CountryDisplay.SortKey(group.Key), StringComparer.Ordinal)
            .Select(group => (group.Key, (IReadOnlyList<Country>)[.. group.OrderBy(country => country.Name, StringComparer.Ordinal)]))
            .ToList();
    }

    private void BuildTabButtons()
    {
        foreach (var label in Tabs)
        {
            var button = new Button { Name = $"CountryTab_{label}" };
            button.Classes.Add("plain");
            button.Classes.Add("countryTab");
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = label }.Loc());
            var indicator = new Border();
            indicator.Classes.Add("countryTabIndicator");
            content.Children.Add(indicator);
            button.Content = content;
            button.Click += (_, _) => SelectTab(label);
            _tabButtons.Add(button);
            TabBar.Children.Add(button);
        }
        SyncTabButtonStates();
    }

    private void SelectTab(string tab)
    {
        // Re-clicking the active tab returns early and skips a full list rebuild.
        if (string.Equals(_tab, tab, StringComparison.Ordinal))
            return;
        _tab = tab;
        SyncTabButtonStates();
        RefreshList();
    }

    private void SyncTabButtonStates()
    {
        for (var i = 0; i < _tabButtons.Count; i++)
            _tabButtons[i].Classes.Set("active", string.Equals(Tabs[i], _tab, StringComparison.Ordinal));
    }

    private void RefreshList()
    {
        // Returns while the named controls are not available, so early calls are harmless.
        if (ListHost is null)
            return;
        var vm = Vm;
        var data = vm?.CountryData;
        // With no view model the display language falls back to "zh-Hans".
        var appLanguage = vm?.AppLanguage ?? "zh-Hans";
        var search = SearchBox.Text;

        ClearSearchButton.IsVisible = !string.IsNullOrEmpty(search);
        LoadingLabel.IsVisible = data is null && vm?.CountryLoadFailed != true;
        ListHost.Children.Clear();
        IndexList.Items.Clear();
        _sectionAnchors.Clear();
        // The footer is synced before the null-data return, so the current selection still shows
        // while countries are loading or after loading failed.
        SyncSelectedFooter(appLanguage);
        if (data is null) return;

        var query = search?.Trim() ?? "";
        // Only the all tab without a search gets the extra recents and common grids above the
        // lettered sections. These use plain SectionLabel headers, so they get no anchor and no
        // index entry, and the common grid is added even when Cy is empty.
        if (string.Equals(_tab, AllTab, StringComparison.Ordinal) && query.Length == 0)
        {
            var recents = vm?.RecentCountries() ?? [];
            if (recents.Count > 0)
            {
                ListHost.Children.Add(SectionLabel("最近使用"));
                ListHost.Children.Add(CardGrid(recents, appLanguage));
            }
            ListHost.Children.Add(SectionLabel("常用国家/地区"));
            ListHost.Children.Add(CardGrid(data.Cy, appLanguage));
        }

        var sections = MakeSections(data, search, _tab, appLanguage);
        if (sections.Count == 0)
        {
            var empty = new TextBlock { Text = "没有匹配的国家/地区", FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 40, 0, 40) };
            empty.Classes.Add("textMuted");
            ListHost.Children.Add(empty.Loc());
            return;
        }

        foreach (var (letter, items) in sections)
        {
            var title = SectionTitle(letter);
            _sectionAnchors[letter] = title;
            ListHost.Children.Add(title);
            ListHost.Children.Add(CardGrid(items, appLanguage));
        }
        // The index strip is filled only when there are at least two sections, since a single
        // section needs no jumping.
        if (sections.Count > 1)
            foreach (var (letter, _) in sections)
                IndexList.Items.Add(IndexButton(letter));
    }

    private void SyncSelectedFooter(string appLanguage)
    {
        SelectedCountryFlag.Text = CountryDisplay.FlagEmoji(_selected);
        SelectedCountryLabel.Text = CountryDisplay.For(_selected, appLanguage);
        SelectedCountryCode.Text = "+" + _selected.Code.ToString(CultureInfo.InvariantCulture);
    }

    private static TextBlock SectionLabel(string text)
    {
        var label = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeight.Medium, Margin = new Thickness(20, 4, 20, 6) };
        label.Classes.Add("textSub");
        return label.Loc();
    }

    private static Border SectionTitle(string letter)
    {
        var title = new TextBlock { Text = letter, FontSize = 12, FontWeight = FontWeight.Medium };
        title.Classes.Add("textMuted");
        // The common-tab section gets a localized text binding; lettered titles show the letter as
        // is.
        if (string.Equals(letter, CommonTab, StringComparison.Ordinal))
            title.LocText(CommonTab);
        return new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(20, 0x9A, 0xA5, 0xB1)),
            Padding = new Thickness(20, 6, 20, 4),
            Margin = new Thickness(0, 6, 0, 4),
            Child = title,
        };
    }

    private UniformGrid CardGrid(IReadOnlyList<Country> items, string appLanguage)
    {
        // Cards are laid out five per row.
        var grid = new UniformGrid { Columns = 5, Margin = new Thickness(20, 0, 20, 10) };
        foreach (var country in items)
            grid.Children.Add(CountryCard(country, appLanguage));
        return grid;
    }

    private Button CountryCard(Country country, string appLanguage)
    {
        // Selection is fixed into the border when the card is built, so changing it requires a
        // rebuild, which SelectCard performs.
        var isSelected = string.Equals(country.Id, _selected.Id, StringComparison.Ordinal);
        var card = new Border
        {
            Height = 48,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 0, 10, 0),
            BorderThickness = new Thickness(1),
        };
        // The border brush is bound to a resource observable rather than set once, so it follows
        // resource changes such as a theme switch.
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable(isSelected ? "DORVIDOR.Brand" : "DORVIDOR.CardBorder"));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(new TextBlock { Text = CountryDisplay.FlagEmoji(country), FontSize = 20, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        var texts = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, [Grid.ColumnProperty] = 1 };
        var name = new TextBlock { Text = CountryDisplay.For(country, appLanguage), FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Classes.Add("textMain");
        texts.Children.Add(name);
        var code = new TextBlock { Text = "+" + country.Code.ToString(CultureInfo.InvariantCulture), FontSize = 11 };
        code.Classes.Add("textMuted");
        texts.Children.Add(code);
        grid.Children.Add(texts);
        card.Child = grid;
        var button = new Button
        {
            Margin = new Thickness(0, 0, 10, 10),
            Content = card,
        };
        button.Classes.Add("plain");
        button.Click += (_, _) => SelectCard(country);
        return button;
    }

    private void SelectCard(Country country)
    {
        _selected = country;
        // Selecting only updates the local choice and redraws; nothing reaches the view model
        // until confirm.
        RefreshList();
    }

    private Button IndexButton(string letter)
    {
        var button = new Button
        {
            Content = letter,
            FontSize = 10,
            FontWeight = FontWeight.Medium,
            Width = 20,
            Height = 13,
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Bind(Button.ForegroundProperty, button.GetResourceObservable("DORVIDOR.Brand"));
        button.Classes.Add("plain");
        button.Click += (_, _) => ScrollToLetter(letter);
        return button;
    }

    private void ScrollToLetter(string letter)
    {
        // A letter without a current anchor, for example after the list was rebuilt with other
        // sections, is ignored.
        if (_sectionAnchors.TryGetValue(letter, out var anchor))
            anchor.BringIntoView();
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e) => RefreshList();

    private void OnClearSearchClick(object? sender, RoutedEventArgs e) => SearchBox.Text = "";

    /// <summary>
    /// Starts a reload through the view model, and the list redraws once CountryData or
    /// CountryLoadFailed is raised; the returned task is not awaited here.
    /// </summary>
    private void OnRetryLoadClick(object? sender, RoutedEventArgs e) => Vm?.LoadCountriesAsync();

    private void OnConfirmClick(object? sender, RoutedEventArgs e) => Vm?.ConfirmCountry(_selected);

    /// <summary>
    /// Only clears ShowCountryPicker on the view model; with no view model bound, nothing happens.
    /// </summary>
    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is not null)
            Vm.ShowCountryPicker = false;
    }
}
