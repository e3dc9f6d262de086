/*
 * Builds the dialog shown when a move collides with existing names in the target folder. It lists
 * every conflicting item in a scrollable, virtualized list and offers one strategy shared by all
 * same-name files and another shared by all same-name folders. The whole visual tree is
 * regenerated from _prompt and the two chosen actions whenever Prompt is set, an option is picked
 * or the theme variant changes. Confirm turns the choices into a map from source fid to action for
 * OnConfirm. Type-mismatch conflicts get no entry and are only described in a note.
 */
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 移动冲突处理表单：展示冲突明细，并分别为同名文件与同名文件夹选择处理策略。
/// </summary>
public partial class MoveConflictView : UserControl
{
    /// <summary>
    /// Built from this control and passed to every PanelUi helper so named brushes such as
    /// "TextSub" or "Brand" resolve against it.
    /// </summary>
    private readonly ThemeBrush _theme;
    private MoveConflictPrompt? _prompt;
    /// <summary>
    /// Replaced on each rebuild by the current list's virtualizer, and null while there is no
    /// prompt, so MaterializedConflictRowCount then reports 0.
    /// </summary>
    private FixedLineVirtualizer? _conflictVirtualizer;

    /// <summary>
    /// Applied to every FileFile conflict on confirm; the folder action below is applied to every
    /// FolderFolder conflict.
    /// </summary>
    private MoveConflictAction _fileAction = MoveConflictAction.KeepBoth;
    private MoveConflictAction _folderAction = MoveConflictAction.KeepBoth;

    internal int MaterializedConflictRowCount
        => _conflictVirtualizer?.MaterializedLineCount ?? 0;

    public MoveConflictView()
    {
        _theme = new ThemeBrush(this);
        InitializeComponent();
        // Registers Rebuild so the whole tree, and every brush looked up through _theme, is
        // regenerated when the theme variant changes.
        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, Rebuild);
    }

    public MoveConflictPrompt? Prompt
    {
        get => _prompt;
        set
        {
            _prompt = value;
            // Both choices return to KeepBoth before rebuilding, so choices made for an earlier
            // prompt never carry over and the radio dots start on KeepBoth.
            _fileAction = MoveConflictAction.KeepBoth;
            _folderAction = MoveConflictAction.KeepBoth;
            Rebuild();
        }
    }

    /// <summary>确认（键到处理方式）。</summary>
    public Action<IReadOnlyDictionary<string, MoveConflictAction>>? OnConfirm { get; set; }
    public Action? OnCancel { get; set; }

    /// <summary>
    /// With no prompt this is empty, so every count below is zero; each filtered list re-runs its
    /// query on every access rather than caching.
    /// </summary>
    private IReadOnlyList<MoveConflict> Conflicts => _prompt?.Check.Conflicts ?? Array.Empty<MoveConflict>();
    private List<MoveConflict> FileConflicts => Conflicts.Where(c => c.Kind == MoveConflictKind.FileFile).ToList();
    private List<MoveConflict> FolderConflicts => Conflicts.Where(c => c.Kind == MoveConflictKind.FolderFolder).ToList();
    private List<MoveConflict> MismatchConflicts => Conflicts.Where(c => c.Kind.IsTypeMismatch()).ToList();

    internal void Confirm()
    {
        // Keys are fids compared ordinally (case-sensitive). If the same fid appeared in both
        // lists, the folder action would overwrite the file action. Example: two FileFile
        // conflicts with Replace and one FolderFolder with Merge give three entries; a mismatch
        // conflict adds none.
        var map = new Dictionary<string, MoveConflictAction>(StringComparer.Ordinal);
        foreach (var c in FileConflicts) map[c.SourceFid] = _fileAction;
        foreach (var c in FolderConflicts) map[c.SourceFid] = _folderAction;
        OnConfirm?.Invoke(map);
    }

    private void Rebuild()
    {
        // Cleared before the null check so a prompt-less view keeps no stale virtualizer.
        _conflictVirtualizer = null;
        if (_prompt is null)
        {
            RootHost.Child = null;
            return;
        }

        var stack = new StackPanel { Orientation = Orientation.Vertical };

        var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = PanelUi.Text(_theme, "同名文件冲突", 15, "TextMain", FontWeight.SemiBold).Loc();
        Grid.SetColumn(title, 0);
        head.Children.Add(title);
        var close = PanelUi.CloseButton(_theme, () => OnCancel?.Invoke());
        Grid.SetColumn(close, 1);
        head.Children.Add(close);
        stack.Children.Add(new Border
        {
            Padding = new Thickness(20, 16, 20, 0),
            Child = head,
        });

        var summary = new TextBlock
        {
            FontSize = 12,
            Foreground = _theme.B("TextSub"),
            TextWrapping = TextWrapping.Wrap,
        };
        // The count is read inside the lambda, so the text is built from the prompt that is
        // current when it is produced.
        summary.LocText(() => L.F("目标目录已存在 {0} 个同名项目，请选择处理方式", Conflicts.Count));
        stack.Children.Add(new Border
        {
            Padding = new Thickness(20, 6, 20, 0),
            Child = summary,
        });

        // The 36-pixel line height matches the fixed Height of each ConflictRow, and rows are
        // created from their index only when the virtualizer needs them. With the 216 MaxHeight
        // below, six rows (6 × 36) show before scrolling.
        var virtualizer = new FixedLineVirtualizer(Conflicts.Count, 36, index => ConflictRow(Conflicts[index]));
        _conflictVirtualizer = virtualizer;
        stack.Children.Add(new Border
        {
            Padding = new Thickness(20, 12, 20, 0),
            Child = new Border
            {
                MaxHeight = 216,
                CornerRadius = new CornerRadius(6),
                Background = _theme.B("SurfaceElevated"),
                BorderThickness = new Thickness(1),
                BorderBrush = _theme.B("InputBorder"),
                Child = virtualizer.Scroll,
            },
        });

        var actions = new StackPanel { Orientation = Orientation.Vertical, Spacing = 12 };
        // A picker appears only when its kind has at least one conflict. The click callback stores
        // the new action and rebuilds the whole tree so the radio dots redraw.
        if (FileConflicts.Count > 0)
            actions.Children.Add(StrategyPicker(L.F("同名文件（{0}）", FileConflicts.Count),
                _fileAction,
                new (MoveConflictAction, string)[]
                {
                        (MoveConflictAction.KeepBoth, L.T("保留两者（自动重命名）")),
                        (MoveConflictAction.Replace, L.T("替换目标文件")),
                },
                action => { _fileAction = action; Rebuild(); }));
        if (FolderConflicts.Count > 0)
            actions.Children.Add(StrategyPicker(L.F("同名文件夹（{0}）", FolderConflicts.Count),
                _folderAction,
                new (MoveConflictAction, string)[]
                {
                        (MoveConflictAction.KeepBoth, L.T("保留两者（自动重命名）")),
                        (MoveConflictAction.Merge, L.T("合并到目标文件夹")),
                },
                action => { _folderAction = action; Rebuild(); }));
        // Mismatched items have no picker. The note tells the user they will be renamed, and
        // Confirm leaves them out of the map.
        if (MismatchConflicts.Count > 0)
        {
            var note = new TextBlock
            {
                FontSize = 12,
                Foreground = _theme.B("TextSub"),
                TextWrapping = TextWrapping.Wrap,
            };
            note.LocText(() => L.F("另有 {0} 个项目与目标同名但类型不同（文件↔文件夹），将自动重命名",
                MismatchConflicts.Count));
            actions.Children.Add(note);
        }

        stack.Children.Add(new Border
        {
            Padding = new Thickness(20, 14, 20, 0),
            Child = actions,
        });

        var foot = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        foot.Children.Add(PanelUi.PcModalButton(_theme, () => L.T("取消"), false, () => OnCancel?.Invoke()));
        foot.Children.Add(PanelUi.PcModalButton(_theme, () => L.T("继续移动"), true, Confirm));
        stack.Children.Add(new Border
        {
            Padding = new Thickness(20, 16, 20, 18),
            Child = foot,
        });

        RootHost.Child = stack;
    }

    private Grid ConflictRow(MoveConflict conflict)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Height = 36,
            Margin = new Thickness(12, 0),
        };
        // The icon follows SourceIsFolder rather than Kind, so a mismatch row shows the moved
        // item's own type.
        var icon = conflict.SourceIsFolder
            ? FileTypeThumb.Folder(26, conflict.SourceName)
            : FileTypeThumb.ForName(conflict.SourceName, false, 26);
        icon.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(icon, 0);
        row.Children.Add(icon);

        // Sits in the star column between the two Auto columns; the ellipsis keeps long names from
        // pushing the kind label out.
        var name = new TextBlock
        {
            Text = conflict.SourceName,
            FontSize = 13,
            Foreground = _theme.B("TextMain"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 10, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(name, 1);
        row.Children.Add(name);

        var kind = PanelUi.Text(_theme, KindLabel(conflict.Kind), 11, "TextMuted");
        Grid.SetColumn(kind, 2);
        row.Children.Add(kind);

        return row;
    }

    /// <summary>
    /// Any kind other than the two same-type kinds falls to the type-mismatch label.
    /// </summary>
    private static string KindLabel(MoveConflictKind kind) => kind switch
    {
        MoveConflictKind.FileFile => L.T("同名文件"),
        MoveConflictKind.FolderFolder => L.T("同名文件夹"),
        _ => L.T("类型不同"),
    };

    private StackPanel StrategyPicker(string title, MoveConflictAction selected,
        (MoveConflictAction Action, string Label)[] options, Action<MoveConflictAction> onPick)
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 6 };
        stack.Children.Add(PanelUi.Text(_theme, title, 12, "TextMain", FontWeight.Medium));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        foreach (var o in options)
        {
            // Exactly one option is drawn as selected when `selected` matches one of the offered
            // actions.
            bool on = selected == o.Action;
            var label = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                VerticalAlignment = VerticalAlignment.Center,
            };
            label.Children.Add(RadioDot(on));
            label.Children.Add(PanelUi.Text(_theme, o.Label, 12, "TextMain"));
            var button = PanelUi.PlainButton(label);
            var picked = o.Action;
            // Clicking only reports the action through onPick; the highlight changes after the
            // caller rebuilds the picker.
            button.Click += (_, _) => onPick(picked);
            row.Children.Add(button);
        }
        stack.Children.Add(row);
        return stack;
    }

    /// <summary>单选点：空心圈，选中时圈色加深 + 实心点。</summary>
    private Panel RadioDot(bool on)
    {
        // The 13-pixel outer ring and the centered 7-pixel inner dot leave a 3-pixel gap on each
        // side ((13 − 7) / 2).
        var dot = new Panel { Width = 13, Height = 13, VerticalAlignment = VerticalAlignment.Center };
        dot.Children.Add(new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 13,
            Height = 13,
            Stroke = on ? _theme.B("Brand") : _theme.B("TextMuted"),
            StrokeThickness = 1.5,
            Fill = Brushes.Transparent,
        });
        if (on)
        {
            dot.Children.Add(new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = _theme.B("Brand"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        return dot;
    }
}
