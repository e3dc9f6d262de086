/*
 * A date-picker panel that holds three pieces of state: the selected day, the first day of the
 * visible month, and the first year of a 20-year page. After every click the handler changes that
 * state and calls Rebuild, which throws away the header, body and footer controls and builds them
 * again. The header arrows step by a month, a year or a whole page, depending on the mode. The
 * year and month titles switch the body between a 42-cell day grid, a 12-month grid and a 20-year
 * grid. Choosing a month or a year returns to the day grid. The footer's quick chips jump straight
 * to a date, and confirm passes the selected day to OnConfirm.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Layout;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Listen;

// 主听「选择日期」浮层内容，对标网页 DatePickerDialog（头部年月导航 / 月份网格 / 年面板）。
public sealed class ListenDatePickerPanel : UserControl
{
    /// <summary>
    /// Sets how far a year page reaches and how page starts are aligned. BuildYearView lays the
    /// years out as 4 columns by 5 rows, so any other value needs a different row count.
    /// </summary>
    private const int YearsPerPage = 20;

    /// <summary>
    /// The three hosts stay fixed in the layout stack; each Rebuild step replaces only the children
    /// of its own host.
    /// </summary>
    private readonly Panel _headerHost = new();
    /// <summary>
    /// Sets a minimum height of 260 for the body, whichever of the three views it holds.
    /// </summary>
    private readonly Panel _contentHost = new() { MinHeight = 260 };
    private readonly Panel _quickHost = new();

    private Mode _mode = Mode.Day;
    private DateTime _date;     // 当前选中日
    /// <summary>
    /// Always the first day of a month: every assignment builds day 1, or calls AddMonths on a
    /// day-1 value.
    /// </summary>
    private DateTime _visible;  // 当前显示的月份（首日）
    /// <summary>
    /// Always a multiple of YearsPerPage. In year mode it is paged on its own without touching
    /// _visible.
    /// </summary>
    private int _decadeStart;   // 年面板起始年

    public ListenDatePickerPanel(DateTime date)
    {
        ListenViewKit.UseListenColors(this);
        _date = date.Date;
        _visible = new DateTime(date.Year, date.Month, 1);
        // Example: 2024 / 20 = 101, and 101 * 20 = 2020, so the page covers 2020–2039.
        _decadeStart = PageStart(date.Year);

        var stack = new StackPanel { Spacing = 0, Margin = new Thickness(16), Width = 500 };
        stack.Children.Add(_headerHost);
        stack.Children.Add(_contentHost);
        // A one-pixel divider between the body and the quick-select row.
        stack.Children.Add(new Border { Height = 1, Margin = new Thickness(0, 8, 0, 0), Background = ListenViewKit.Brush(this, "X115.Hairline") });
        _quickHost.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(_quickHost);

        var card = new Border { Child = stack };
        // 资源节点重绑定
        card.Bind(Border.BackgroundProperty, this.GetResourceObservable("X115.SurfaceElevated"));
        Content = card;

        // 主题明暗切换时重建一次（画刷按切换瞬间的 variant 烤进静态 Background）。
        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, Rebuild);

        // Runs after all three hosts are in the stack, so the first build fills controls that are
        // already in place.
        Rebuild();
    }

    // 确认时返回纯日历日（午夜）。
    public DateTime SelectedDate => _date;
    /// <summary>
    /// Called with _date, read at the moment of the click, when confirm is pressed. If it is null,
    /// the click does nothing.
    /// </summary>
    public Action<DateTime>? OnConfirm { get; set; }
    /// <summary>
    /// Called when the cancel button is pressed; this panel does not change any state when that
    /// happens.
    /// </summary>
    public Action? OnCancel { get; set; }
    public Action? OnClear { get; set; }

    private int VisYear => _visible.Year;
    private int VisMonth => _visible.Month;

    /// <summary>
    /// Integer division drops the remainder before multiplying back, so any year maps to the start
    /// of its page.
    /// </summary>
    private static int PageStart(int year) => year / YearsPerPage * YearsPerPage;

    /// <summary>
    /// The order only decides which host is refreshed first. Each step clears its own host, so
    /// calling Rebuild again never stacks duplicate controls.
    /// </summary>
    private void Rebuild()
    {
        RebuildHeader();
        RebuildContent();
        RebuildQuickRow();
    }

    private void RebuildHeader()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 10) };

        var left = BuildNavButton(ClientIconAsset.ArrowLeft, StepBack);
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        var middle = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        // Year mode shows the page range, formatted with invariant culture so no group separator
        // appears (for example "2020-2039"). The other modes show the localized visible year.
        string yearTitle = _mode == Mode.Year ? FormattableString.Invariant($"{_decadeStart}-{_decadeStart + YearsPerPage - 1}") : L.F("{0}年", VisYear);
        var yearBtn = ListenViewKit.PlainButton(BuildHeaderLabel(yearTitle, _mode == Mode.Year));
        // The year title switches between Year and Day. Pressed while in Month mode, it jumps
        // straight to Year.
        yearBtn.Click += (_, _) => { _mode = _mode == Mode.Year ? Mode.Day : Mode.Year; Rebuild(); };
        middle.Children.Add(yearBtn);
        var monthBtn = ListenViewKit.PlainButton(BuildHeaderLabel(L.F("{0}月", VisMonth), _mode == Mode.Month));
        monthBtn.Click += (_, _) => { _mode = _mode == Mode.Month ? Mode.Day : Mode.Month; Rebuild(); };
        middle.Children.Add(monthBtn);
        Grid.SetColumn(middle, 1);
        grid.Children.Add(middle);

        var right = BuildNavButton(ClientIconAsset.ArrowRight, StepForward);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        _headerHost.Children.Clear();
        _headerHost.Children.Add(grid);
    }

    private Border BuildHeaderLabel(string text, bool active)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        row.Children.Add(new TextBlock { Text = text, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = active ? ListenViewKit.Brush(this, "X115.Brand") : ListenViewKit.Brush(this, "X115.TextMain"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        row.Children.Add(ListenViewKit.Icon(this, ClientIconAsset.ArrowDown, 10, active ? "X115.Brand" : "X115.TextMuted"));
        return new Border
        {
            Height = 32,
            Padding = new Thickness(10, 0),
            CornerRadius = new CornerRadius(8),
            Background = active ? BrandTint() : Brushes.Transparent,
            Child = row,
        };
    }

    private IBrush BrandTint(double opacity = 0.1) => ListenViewKit.Tint(this, "X115.Brand", opacity);

    private Button BuildNavButton(ClientIconAsset asset, Action action)
    {
        var btn = new Button
        {
            Content = ListenViewKit.Icon(this, asset, 14, "X115.TextSub"),
            Width = 36,
            Height = 36,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(1),
            BorderBrush = ListenViewKit.Brush(this, "X115.InputBorder"),
            CornerRadius = new CornerRadius(8),
            Padding = default,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        btn.Click += (_, _) => action();
        return btn;
    }

    /// <summary>
    /// Only the view moves; _date stays unchanged. Day mode goes back a month, Month mode goes back
    /// a year, and Year mode goes back a full 20-year page.
    /// </summary>
    private void StepBack()
    {
        switch (_mode)
        {
            case Mode.Day: ShiftMonth(-1); break;
            // SetVisible also moves _decadeStart to the page of the new year.
            case Mode.Month: SetVisible(year: VisYear - 1); break;
            case Mode.Year: _decadeStart -= YearsPerPage; break;
        }
        Rebuild();
    }

    private void StepForward()
    {
        switch (_mode)
        {
            case Mode.Day: ShiftMonth(1); break;
            case Mode.Month: SetVisible(year: VisYear + 1); break;
            case Mode.Year: _decadeStart += YearsPerPage; break;
        }
        Rebuild();
    }

    private void RebuildContent()
    {
        _contentHost.Children.Clear();
        // The default arm covers Day mode.
        Control body = _mode switch
        {
            Mode.Month => BuildMonthView(),
            Mode.Year => BuildYearView(),
            _ => BuildDayView(),
        };
        _contentHost.Children.Add(body);
    }

    private StackPanel BuildDayView()
    {
        var stack = new StackPanel { Spacing = 4 };

        var weekdayRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*") };
        // Pairs each weekday text function with its column index 0–6.
        foreach (var (i, key) in Weekdays.Select((k, i) => (i, k)))
        {
            var wd = Talrovik.Desktop.Localization.LocBindings.LocText(new TextBlock { FontSize = 12, Foreground = ListenViewKit.Brush(this, "X115.TextMuted"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center }, key);
            Grid.SetColumn(wd, i);
            weekdayRow.Children.Add(wd);
        }
        stack.Children.Add(weekdayRow);

        // 周日起始、固定 6 行（42 格）。
        int daysFromSunday = (int)_visible.DayOfWeek;
        var firstCell = _visible.AddDays(-daysFromSunday);
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*,*,*"), RowDefinitions = new RowDefinitions("*,*,*,*,*,*") };
        for (int i = 0; i < 42; i++)
        {
            var day = firstCell.AddDays(i);
            var cell = BuildDayCell(day);
            // Index 10 lands in row 1 (10 / 7) and column 3 (10 % 7).
            Grid.SetColumn(cell, i % 7);
            Grid.SetRow(cell, i / 7);
            grid.Children.Add(cell);
        }
        stack.Children.Add(grid);
        return stack;
    }

    private Button BuildDayCell(DateTime day)
    {
        // Only the calendar dates are compared, so any time part is ignored.
        bool selected = day.Date == _date.Date;
        // Cells from the previous and next month still show, dimmed, and can still be clicked.
        bool inMonth = day.Year == _visible.Year && day.Month == _visible.Month;
        var panel = new Panel { Width = 40, Height = 40 };
        if (selected)
            panel.Children.Add(new Ellipse { Width = 40, Height = 40, Fill = ListenViewKit.Brush(this, "X115.Brand") });
        panel.Children.Add(new TextBlock
        {
            Text = day.Day.ToString(CultureInfo.InvariantCulture),
            FontSize = 15,
            FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = selected ? Brushes.White : (inMonth ? ListenViewKit.Brush(this, "X115.TextMain") : ListenViewKit.Tint(this, "X115.TextMuted", 0.55)),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        });
        var btn = ListenViewKit.PlainButton(panel);
        btn.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        btn.Margin = new Thickness(1);
        btn.Click += (_, _) =>
        {
            _date = day.Date;
            // Clicking a dimmed cell also moves the visible month and the year page to that day,
            // so the new selection shows up inside its own month.
            if (!inMonth) { _visible = new DateTime(day.Year, day.Month, 1); _decadeStart = PageStart(day.Year); }
            Rebuild();
        };
        return btn;
    }

    private Grid BuildMonthView()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
            RowDefinitions = new RowDefinitions("*,*,*"),
            Margin = new Thickness(8, 16, 8, 0),
        };
        for (int m = 1; m <= 12; m++)
        {
            // A C# for-loop variable is shared by every iteration. Without this copy, every click
            // handler would see m after the loop ends, which is 13.
            int month = m;
            // Keeps the visible year, switches to the chosen month, and returns to the day grid.
            var btn = BuildGridChoice(L.F("{0}月", m), m == VisMonth, () => { SetVisible(month: month); _mode = Mode.Day; Rebuild(); });
            // Lays the months out as 4 columns by 3 rows; month 7 goes to row 1, column 2.
            Grid.SetColumn(btn, (m - 1) % 4);
            Grid.SetRow(btn, (m - 1) / 4);
            grid.Children.Add(btn);
        }
        return grid;
    }

    private Grid BuildYearView()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
            RowDefinitions = new RowDefinitions("*,*,*,*,*"),
            Margin = new Thickness(8, 12, 8, 0),
        };
        // Fills a 4×5 grid; index 19 lands in row 4, column 3.
        for (int i = 0; i < YearsPerPage; i++)
        {
            int y = _decadeStart + i;
            // The year variable is declared inside the loop body, so each handler captures its own
            // value. The visible month is kept, and the view returns to the day grid.
            var btn = BuildGridChoice(y.ToString(CultureInfo.InvariantCulture), y == VisYear, () => { SetVisible(year: y); _mode = Mode.Day; Rebuild(); });
            Grid.SetColumn(btn, i % 4);
            Grid.SetRow(btn, i / 4);
            grid.Children.Add(btn);
        }
        return grid;
    }

    /// <summary>
    /// The selected entry gets the brand fill with white text; the rest use the search-background
    /// fill.
    /// </summary>
    private Button BuildGridChoice(string title, bool selected, Action action)
    {
        var btn = new Button
        {
            Content = new TextBlock { Text = title, FontSize = 14, FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal, Foreground = selected ? Brushes.White : ListenViewKit.Brush(this, "X115.TextMain"), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center },
            Margin = new Thickness(5),
            Padding = new Thickness(0, 14),
            CornerRadius = new CornerRadius(8),
            Background = selected ? ListenViewKit.Brush(this, "X115.Brand") : ListenViewKit.Brush(this, "X115.SearchBg"),
            BorderThickness = default,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        btn.Click += (_, _) => action();
        return btn;
    }

    // 左侧快捷选择（今天 / 昨天 / 本月 / 本年），右侧取消 / 确定。
    private void RebuildQuickRow()
    {
        var chips = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        chips.Children.Add(Talrovik.Desktop.Localization.LocBindings.Loc(ListenViewKit.Label(this, "快捷选择", 12, "X115.TextSub", FontWeight.Normal)));
        // Each chip's date comes from a function that runs at click time, so DateTime.Today is
        // read when the chip is pressed, not when the row was built.
        chips.Children.Add(BuildQuickChip(() => L.T("今天"), () => DateTime.Today));
        chips.Children.Add(BuildQuickChip(() => L.T("昨天"), () => DateTime.Today.AddDays(-1)));
        // "This month" selects the first day of the current month, and "this year" selects January
        // 1.
        chips.Children.Add(BuildQuickChip(() => L.T("本月"), () => FirstOfMonth(DateTime.Today)));
        chips.Children.Add(BuildQuickChip(() => L.T("本年"), () => new DateTime(DateTime.Today.Year, 1, 1)));

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        };
        var cancel = ListenViewKit.ModalButton(this, () => L.T("取消"), false);
        cancel.Click += (_, _) => OnCancel?.Invoke();
        footer.Children.Add(cancel);
        var confirm = ListenViewKit.ModalButton(this, () => L.T("确定"), true);
        // _date is read when the click happens, so the confirmed value reflects the last selection
        // made before that click.
        confirm.Click += (_, _) => OnConfirm?.Invoke(_date);
        footer.Children.Add(confirm);

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetColumn(chips, 0);
        row.Children.Add(chips);
        Grid.SetColumn(footer, 2);
        row.Children.Add(footer);

        _quickHost.Children.Clear();
        _quickHost.Children.Add(row);
    }

    private Button BuildQuickChip(Func<string> title, Func<DateTime> value)
    {
        var btn = new Button
        {
            Content = Talrovik.Desktop.Localization.LocBindings.LocText(new TextBlock { FontSize = 12, Foreground = ListenViewKit.Brush(this, "X115.TextMain"), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, title),
            Height = 28,
            Padding = new Thickness(10, 0),
            CornerRadius = new CornerRadius(6),
            Background = ListenViewKit.Brush(this, "X115.SearchBg"),
            BorderThickness = default,
            MinWidth = 0,
            MinHeight = 0,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        btn.Click += (_, _) =>
        {
            // Each quick chip sets all four state fields together, so the day, the visible month
            // and the year page agree, and the view switches back to the day grid.
            var d = value();
            _date = d.Date;
            _visible = FirstOfMonth(d);
            _decadeStart = PageStart(d.Year);
            _mode = Mode.Day;
            Rebuild();
        };
        return btn;
    }

    private static DateTime FirstOfMonth(DateTime d) => new(d.Year, d.Month, 1);

    /// <summary>
    /// AddMonths on a first-of-month value stays on day 1 and carries across years: January 2024
    /// minus 1 gives December 2023. Going before year 1 or past year 9999 throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private void ShiftMonth(int n) => _visible = _visible.AddMonths(n);

    /// <summary>
    /// A null argument keeps that part of the current visible month. The day is fixed at 1, so any
    /// year and month pair gives a valid date, and the year page is realigned to the resulting
    /// year.
    /// </summary>
    private void SetVisible(int? year = null, int? month = null)
    {
        int y = year ?? _visible.Year;
        int m = month ?? _visible.Month;
        _visible = new DateTime(y, m, 1);
        _decadeStart = PageStart(y);
    }

    // 对标 DatePickerDialog 周日起始网格
    private static readonly Func<string>[] Weekdays = { () => L.T("日"), () => L.T("一"), () => L.T("二"), () => L.T("三"), () => L.T("四"), () => L.T("五"), () => L.T("六") };

    /// <summary>
    /// Chooses which body view is built and what the header arrows step by.
    /// </summary>
    private enum Mode { Day, Month, Year }
}
