/*
 * Builds the window's menu bar from AppMenuCommands.Definition and keeps it in step with an
 * AppMenuViewModel. Attach stores the view model, subscribes to its strings and enable-state
 * events, and builds the bar once. Rebuild recreates every MenuItem and records each one with its
 * command in _items. RefreshEnabled then updates enablement from that list without rebuilding the
 * tree.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace Talrovik.Desktop.Features.Main;

/// <summary>One menu command with its enable rule and shortcut.</summary>
public sealed class AppMenuItem
{
    public AppMenuItem(AppMenuCommand command, AppMenuEnable enable, KeyGesture? gesture = null, bool showAccelerator = true)
    {
        Command = command;
        Enable = enable;
        Gesture = gesture;
        ShowAccelerator = showAccelerator;
    }

    public AppMenuCommand Command { get; }
    public AppMenuEnable Enable { get; }
    public KeyGesture? Gesture { get; }
    /// <summary>False: the gesture works but its text is not shown in the menu.</summary>
    public bool ShowAccelerator { get; }
}

/// <summary>A group of items between separators.</summary>
public sealed record AppMenuSection(IReadOnlyList<AppMenuItem> Items);

/// <summary>A top-level menu.</summary>
public sealed record AppMenuTopLevel(AppMenuId Id, IReadOnlyList<AppMenuSection> Sections)
{
    public IEnumerable<AppMenuItem> AllItems => Sections.SelectMany(s => s.Items);
}

/// <summary>The in-window menu bar built from <see cref="AppMenuCommands.Definition"/>.</summary>
public sealed class AppMenuBar : Menu
{
    /// <summary>
    /// Every built item paired with its command. Each Rebuild rewrites it and RefreshEnabled reads
    /// it.
    /// </summary>
    private readonly List<(MenuItem Item, AppMenuCommand Command)> _items = new();
    private AppMenuViewModel? _vm;

    // Drawn with the Menu theme; a subclass has no theme of its own.
    protected override Type StyleKeyOverride => typeof(Menu);

    public void Attach(AppMenuViewModel vm)
    {
        ArgumentNullException.ThrowIfNull(vm);
        _vm = vm;
        // A strings change needs new headers, so the whole tree is rebuilt. An enable change only
        // toggles IsEnabled on the existing items.
        vm.StringsChanged += (_, _) => Rebuild();
        vm.EnabledChanged += (_, _) => RefreshEnabled();
        Rebuild();
    }

    private void Rebuild()
    {
        // Does nothing until Attach has set a view model.
        if (_vm is not { } vm) return;
        _items.Clear();
        var menus = new List<MenuItem>();
        foreach (var top in AppMenuCommands.Definition)
        {
            var children = new List<Control>();
            foreach (var section in top.Sections)
            {
                // A separator goes before a section only once some earlier item exists, so an
                // empty leading section adds none.
                if (children.Count > 0) children.Add(new Separator());
                foreach (var entry in section.Items)
                {
                    var command = entry.Command;
                    var item = new MenuItem
                    {
                        Header = vm.Strings.ItemTitle(command),
                        InputGesture = entry.ShowAccelerator ? entry.Gesture : null,
                    };
                    // Clicks go through vm.Invoke, so the view model decides what each command
                    // does.
                    item.Click += (_, _) => vm.Invoke(command);
                    _items.Add((item, command));
                    children.Add(item);
                }
            }
            menus.Add(new MenuItem { Header = vm.Strings.MenuTitle(top.Id), ItemsSource = children });
        }
        ItemsSource = menus;
        // Freshly built items start enabled, so the view model's rules are applied right after
        // building.
        RefreshEnabled();
    }

    private void RefreshEnabled()
    {
        if (_vm is not { } vm) return;
        foreach (var (item, command) in _items) item.IsEnabled = vm.IsEnabled(command);
    }
}
