/*
 * Builds a grid of file panes from the workspace view model and keeps it in step with it.
 * Attaching a workspace subscribes to its change notifications and rebuilds the grid. A layout
 * change rebuilds every pane, an active-pane change only updates flags on the existing panes, and
 * a sidebar change refreshes each pane's detail sidebar. Focusing a pane writes its index back as
 * the workspace's active pane. Cycling goes through the view model first and then focuses the pane
 * at the new index.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// The files page: one <see cref="FilesView"/> per pane of <see cref="FilesWorkspaceViewModel"/>,
/// laid out by its <see cref="FilesPaneLayout"/>; only the active pane takes the app-menu commands.
/// </summary>
public sealed class FilesWorkspaceView : UserControl
{
    /// <summary>
    /// The workspace this view is subscribed to, kept so the handler can be detached when the data
    /// context changes.
    /// </summary>
    private FilesWorkspaceViewModel? _workspace;
    /// <summary>
    /// Indexed like ws.Models, so a pane's position here is also its active-pane number.
    /// </summary>
    private FilesView[] _panes = [];

    public int PaneCount => _workspace?.PaneCount ?? 1;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous workspace first, otherwise it would keep rebuilding this view
        // after being replaced.
        if (_workspace is not null) _workspace.PropertyChanged -= OnWorkspaceChanged;
        _workspace = DataContext as FilesWorkspaceViewModel;
        if (_workspace is not null) _workspace.PropertyChanged += OnWorkspaceChanged;
        Rebuild();
    }

    private void OnWorkspaceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(FilesWorkspaceViewModel.Layout)) Rebuild();
        else if (e.PropertyName == nameof(FilesWorkspaceViewModel.ActivePane)) MarkActive();
        else if (e.PropertyName == nameof(FilesWorkspaceViewModel.DetailSidebarExpandedPanes))
            foreach (var pane in _panes) pane.RefreshDetailSidebar();
    }

    /// <summary>Moves the active pane by one (Ctrl+Tab); false when there is only one pane.</summary>
    public bool TryCycleActivePane(int direction)
    {
        if (_workspace is null || !_workspace.CycleActivePane(direction)) return false;
        _panes[_workspace.ActivePane].Focus();
        return true;
    }

    private void MarkActive()
    {
        for (int i = 0; i < _panes.Length; i++)
        {
            // Only the pane whose index equals ActivePane handles global commands; with no
            // workspace every pane gets false.
            _panes[i].HandlesGlobalCommands = i == _workspace?.ActivePane;
            _panes[i].RefreshWorkspaceChrome();
        }
    }

    private void Rebuild()
    {
        // Without a workspace the page shows nothing and no panes are kept.
        if (_workspace is not { } ws) { Content = null; _panes = []; return; }
        int count = ws.PaneCount;
        _panes = new FilesView[count];
        var grid = new Grid();
        // Cells (column, row, column span, row span) per layout on a grid of at most 4 x 4.
        (int c, int r, int cs, int rs)[] cells = ws.Layout switch
        {
            FilesPaneLayout.Columns2 => [(0, 0, 1, 1), (1, 0, 1, 1)],
            FilesPaneLayout.Columns3 => [(0, 0, 1, 1), (1, 0, 1, 1), (2, 0, 1, 1)],
            FilesPaneLayout.Columns4 => [(0, 0, 1, 1), (1, 0, 1, 1), (2, 0, 1, 1), (3, 0, 1, 1)],
            FilesPaneLayout.Rows2 => [(0, 0, 1, 1), (0, 1, 1, 1)],
            FilesPaneLayout.Rows3 => [(0, 0, 1, 1), (0, 1, 1, 1), (0, 2, 1, 1)],
            FilesPaneLayout.Rows4 => [(0, 0, 1, 1), (0, 1, 1, 1), (0, 2, 1, 1), (0, 3, 1, 1)],
            FilesPaneLayout.Quad => [(0, 0, 1, 1), (1, 0, 1, 1), (0, 1, 1, 1), (1, 1, 1, 1)],
            FilesPaneLayout.LeadingOneTrailingTwo => [(0, 0, 1, 2), (1, 0, 1, 1), (1, 1, 1, 1)],
            FilesPaneLayout.LeadingTwoTrailingOne => [(0, 0, 1, 1), (0, 1, 1, 1), (1, 0, 1, 2)],
            FilesPaneLayout.TopOneBottomTwo => [(0, 0, 2, 1), (0, 1, 1, 1), (1, 1, 1, 1)],
            FilesPaneLayout.TopTwoBottomOne => [(0, 0, 1, 1), (1, 0, 1, 1), (0, 1, 2, 1)],
            _ => [(0, 0, 1, 1)],
        };
        int columns = 1, rows = 1;
        // Grid size is the furthest cell edge. For example, TopOneBottomTwo gives columns = max(1,
        // 0+2) = 2 and rows = max(1, 1+1) = 2, so a 2 x 2 grid whose top pane spans both columns.
        foreach (var (c, r, cs, rs) in cells) { columns = Math.Max(columns, c + cs); rows = Math.Max(rows, r + rs); }
        for (int i = 0; i < columns; i++) grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        for (int i = 0; i < rows; i++) grid.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
        // Creates only as many panes as both the model count and the layout's cells allow.
        for (int i = 0; i < count && i < cells.Length; i++)
        {
            // Copies the loop variable so each focus handler captures its own index rather than
            // the shared one.
            int index = i;
            var pane = new FilesView { DataContext = ws.Models[i], WorkspaceHost = this, HandlesGlobalCommands = i == ws.ActivePane };
            pane.Workspace = ws;
            // Focusing a pane makes it the workspace's active pane.
            pane.GotFocus += (_, _) => ws.ActivePane = index;
            var (c, r, cs, rs) = cells[i];
            Grid.SetColumn(pane, c); Grid.SetRow(pane, r); Grid.SetColumnSpan(pane, cs); Grid.SetRowSpan(pane, rs);
            grid.Children.Add(pane);
            _panes[i] = pane;
        }
        Content = grid;
    }
}
