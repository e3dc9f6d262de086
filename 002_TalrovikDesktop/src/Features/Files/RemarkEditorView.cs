/*
 * Implements a remark editor dialog whose formatting tools don't render styles: they rewrite the
 * plain TextBox text, wrapping the selection in Markdown or HTML markup or prefixing whole lines.
 * Setting Title, Quote or InitialMarkdown calls Rebuild, which recreates the entire layout into
 * RootHost but reuses the one _editor instance, so typed text and selection survive. While
 * InitialMarkdown is null, the edit area shows a spinner and Save is disabled. The color palette
 * and link input share PopupHost through ShowPopup and HidePopup, and Rebuild also hides it. Only
 * the Save path calls OnSave, with trimmed text; the close button, Cancel and Escape call OnCancel
 * and leave the text alone.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files
{
    /// <summary>
    /// 备注编辑弹窗：
    /// 标题 + 右上关闭、可选的引用框、工具栏（撤销/重做、加粗/斜体/下划线/删除线、
    /// 文字/背景色卡、无序/有序列表、链接、清除格式）、正文编辑区 + 细线、
    /// 左侧「支持富文本格式」提示 + 取消/保存。
    ///
    /// Avalonia 的 TextBox 是纯文本框：工具栏按钮按「选区」插入
    /// Markdown 标记（粗体即包 **、字色/背景色用 span style 包裹）。点「保存」时调用 OnSave，
    /// 绝不自动保存；取消/关闭/ESC 不保存不改动。
    /// </summary>
    public partial class RemarkEditorView : UserControl
    {
        /// <summary>
        /// Resolves named theme brushes for this control; every styled element below asks it by
        /// key.
        /// </summary>
        readonly ThemeBrush _theme;
        /// <summary>
        /// Created once and only re-parented on each Rebuild, so its text, selection and
        /// placeholder outlive every layout rebuild.
        /// </summary>
        readonly TextBox _editor;

        // 8 色色卡
        static readonly string[] Colors = { "#1A2734", "#FF3B30", "#FF9500", "#FFCC00", "#34C759", "#2777F8", "#AF52DE", "#8E8E93" };

        /// <summary>
        /// Null means content hasn't arrived yet: Rebuild shows a spinner instead of the editor and
        /// disables Save.
        /// </summary>
        string _initialMarkdown;
        string _title;
        /// <summary>
        /// Starts empty, so the quote box stays hidden until a non-empty quote is set.
        /// </summary>
        string _quote = "";

        public RemarkEditorView()
        {
            // Must run before Rebuild, which writes RootHost and, through HidePopup, PopupHost.
            InitializeComponent();
            _theme = new ThemeBrush(this);
            // AcceptsReturn lets Enter insert '\n', which PrefixSelectedLines splits on.
            _editor = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
            KeyDown += OnKeyDown;
            // First build: _initialMarkdown is still null, so the spinner shows.
            Rebuild();
        }

        public string InitialMarkdown
        {
            get => _initialMarkdown;
            // The editor gets "" for null, but the field keeps null, so the spinner stays until a
            // real string (even "") arrives and Rebuild swaps in the editor.
            set { _initialMarkdown = value; _editor.Text = value ?? ""; Rebuild(); }
        }

        public Action<string> OnSave { get; set; }
        public Action OnCancel { get; set; }

        public string Title
        {
            get => _title;
            // Changing the title rebuilds the whole layout, not just the header text.
            set { _title = value; Rebuild(); }
        }

        public string Placeholder
        {
            // Goes straight to the reused editor, so no rebuild is needed.
            get => _editor.PlaceholderText ?? "";
            set => _editor.PlaceholderText = value;
        }

        public string Quote
        {
            get => _quote;
            set { _quote = value; Rebuild(); }
        }

        // 测试钩子
        internal string EditorText
        {
            // Null text reads as "", so the editing helpers can always slice and index it.
            get => _editor.Text ?? "";
            set => _editor.Text = value;
        }

        /// <summary>
        /// Trims before handing off, e.g. "  note\n" is saved as "note"; nothing happens if OnSave
        /// is unset.
        /// </summary>
        internal void Save() => OnSave?.Invoke(EditorText.Trim());

        // ---- 富文本编辑动作（插入 Markdown 标记） ----

        internal void WrapSelection(string prefix, string suffix)
        {
            // Wraps the selection in prefix and suffix, then reselects the inner text. Example:
            // "hello world" with 6..11 selected and "**" gives "hello **world**", with 8..13
            // selected again.
            string text = EditorText;
            // SelectionStart can be past SelectionEnd after a backward selection, so the two are
            // ordered first.
            int start = Math.Min(_editor.SelectionStart, _editor.SelectionEnd);
            int end = Math.Max(_editor.SelectionStart, _editor.SelectionEnd);
            start = Math.Clamp(start, 0, text.Length);
            // Clamping end to at least start keeps the slice valid; an empty selection inserts
            // both markers with the caret between them.
            end = Math.Clamp(end, start, text.Length);
            string selected = text[start..end];
            string replacement = prefix + selected + suffix;
            _editor.Text = string.Concat(text.AsSpan(0, start), replacement, text.AsSpan(end));
            // Reselecting the inner text lets a second action nest inside, e.g. bold then italic
            // gives "***world***".
            _editor.SelectionStart = start + prefix.Length;
            _editor.SelectionEnd = start + prefix.Length + selected.Length;
            // Puts focus back in the editor after a toolbar click.
            _editor.Focus();
        }

        /// <summary>
        /// Widens the selection to whole lines and prefixes each line with "- " or a number.
        /// </summary>
        internal void PrefixSelectedLines(bool ordered)
        {
            string text = EditorText;
            int start = Math.Clamp(Math.Min(_editor.SelectionStart, _editor.SelectionEnd), 0, text.Length);
            int end = Math.Clamp(Math.Max(_editor.SelectionStart, _editor.SelectionEnd), start, text.Length);
            // Searching from start-1 keeps a caret that sits just before a line's '\n' on that
            // line; the +1 turns "no newline found" (-1) into 0.
            int lineStart = text.LastIndexOf('\n', Math.Max(start - 1, 0)) + 1;
            // With start 0 the search begins at index 0, and a leading '\n' there would push
            // lineStart to 1, so the first line is forced.
            if (start == 0)
            {
                lineStart = 0;
            }
            // The newline at or after end closes the last selected line; with none, the block runs
            // to the end of the text.
            int lineEnd = text.IndexOf('\n', end);
            if (lineEnd < 0)
            {
                lineEnd = text.Length;
            }
            // Example: "buy\nsell" fully selected gives "1. buy\n2. sell" when ordered and "-
            // buy\n- sell" otherwise; numbering starts at 1 on each call.
            var lines = text[lineStart..lineEnd].Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string prefix = ordered ? $"{i + 1}. " : "- ";
                lines[i] = prefix + lines[i];
            }

            string replacement = string.Join("\n", lines);
            _editor.Text = string.Concat(text.AsSpan(0, lineStart), replacement, text.AsSpan(lineEnd));
            // The new selection covers the whole rewritten block, prefixes included.
            _editor.SelectionStart = lineStart;
            _editor.SelectionEnd = lineStart + replacement.Length;
            _editor.Focus();
        }

        /// <summary>清除格式：只去掉选区内的 Markdown 标记与 HTML 标签，保留链接的可见文字。</summary>
        internal void RemoveFormatFromSelection()
        {
            string text = EditorText;
            int start = Math.Clamp(Math.Min(_editor.SelectionStart, _editor.SelectionEnd), 0, text.Length);
            int end = Math.Clamp(Math.Max(_editor.SelectionStart, _editor.SelectionEnd), start, text.Length);
            // An empty selection changes nothing, unlike WrapSelection, which still inserts
            // markers.
            if (end == start)
            {
                return;
            }

            string cleaned = text[start..end];
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\[([^\]]*)\]\([^)]*\)", "$1");
            // Drops opening and closing tags that begin with a letter, such as <u>, </u> and the
            // <span style=…> wrappers from the color palette.
            cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"</?[A-Za-z][^>]*>", "");
            // Removes every "**", "~~" and "*" in the selection; list prefixes such as "- " and
            // "1. " aren't touched.
            cleaned = cleaned.Replace("**", "", StringComparison.Ordinal)
                .Replace("~~", "", StringComparison.Ordinal)
                .Replace("*", "", StringComparison.Ordinal);

            _editor.Text = string.Concat(text.AsSpan(0, start), cleaned, text.AsSpan(end));
            _editor.SelectionStart = start;
            // Reselects the cleaned span, which is shorter than the original when markup was
            // removed.
            _editor.SelectionEnd = start + cleaned.Length;
            _editor.Focus();
        }

        // ---- 渲染 ----

        void Rebuild()
        {
            // 先把编辑器从旧的外壳里摘下来，否则重建时 Border 还持有它、新 Grid 放不进去
            if (_editor.Parent is Border oldEditorHost)
            {
                oldEditorHost.Child = null;
            }
            HidePopup();   // 重建后残留的弹层也一并摘掉
            // Rows are header, quote, toolbar, editor (fills the rest), hairline and footer; the
            // Auto quote row collapses when no quote is added.
            var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto") };

            // ---- 标题栏 ----
            var header = new Panel { Height = 56 };
            header.Children.Add(new TextBlock
            {
                Text = _title,
                FontSize = 17,
                FontWeight = FontWeight.SemiBold,
                Foreground = _theme.B("TextMain"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });

            var closeGroup = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            closeGroup.Children.Add(PanelUi.Text(_theme, "按ESC关闭", 13, "TextMuted").Loc());
            closeGroup.Children.Add(PanelUi.Icon(_theme, ClientIconAsset.Close, 12, "TextMuted"));
            var closeButton = PanelUi.PlainButton(closeGroup, L.T("关闭"));
            closeButton.HorizontalAlignment = HorizontalAlignment.Right;
            closeButton.VerticalAlignment = VerticalAlignment.Center;
            closeButton.Margin = new Thickness(0, 0, 20, 0);
            // Closing only calls OnCancel; the editor text is left as it is.
            closeButton.Click += (_, _) => OnCancel?.Invoke();
            header.Children.Add(closeButton);
            Grid.SetRow(header, 0);
            grid.Children.Add(header);

            // ---- 引用框（仅在有引用时出现） ----
            if (_quote.Length > 0)
            {
                var quoteText = new TextBlock
                {
                    Text = _quote,
                    FontSize = 13,
                    LineHeight = 20.8,
                    Foreground = _theme.B("TextSub"),
                    TextWrapping = TextWrapping.Wrap
                };
                // Past 76 px, roughly 3.7 lines at the 20.8 line height, the quote scrolls
                // vertically instead of growing.
                var quoteScroll = new ScrollViewer
                {
                    Content = quoteText,
                    MaxHeight = 76,
                    HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                    VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
                };
                var quoteBox = new Border
                {
                    Background = _theme.B("SearchBg"),
                    BorderBrush = _theme.B("Brand"),
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(12, 10),
                    Margin = new Thickness(22, 12, 22, 0),
                    Name = "RemarkQuote",
                    Child = quoteScroll
                };
                Grid.SetRow(quoteBox, 1);
                grid.Children.Add(quoteBox);
            }

            // ---- 工具栏 ----
            var toolbar = BuildToolbar();
            // A new toolbar, with new click handlers, is built on every rebuild.
            Grid.SetRow(toolbar, 2);
            grid.Children.Add(toolbar);

            // ---- 编辑区 ----
            // 内容还没到时先挂个加载环顶上，有内容后再换成可编辑的编辑器。
            Control editorArea;
            // Only null counts as not loaded; an empty string shows the editor.
            if (_initialMarkdown == null)
            {
                editorArea = LoadingSpinner.Regular();
            }
            else
            {
                // Brushes are reapplied on every rebuild, so the reused editor picks up the
                // current theme values.
                _editor.Background = _theme.B("SurfaceElevated");
                _editor.Foreground = _theme.B("TextMain");
                _editor.CaretBrush = _theme.B("Brand");
                editorArea = _editor;
            }
            // A fresh Border each time; this is the host that the next Rebuild detaches the editor
            // from.
            var editorHost = new Border { Child = editorArea };
            Grid.SetRow(editorHost, 3);
            grid.Children.Add(editorHost);

            // ---- 细线 ----
            var hairline = new Border { Height = 1, Background = _theme.B("EditorHairline") };
            Grid.SetRow(hairline, 4);
            grid.Children.Add(hairline);

            // ---- 页脚 ----
            var footer = new Grid { Height = 64, ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(22, 0) };
            // Left side of the footer: info icon and rich-text hint.
            var hint = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                VerticalAlignment = VerticalAlignment.Center
            };
            hint.Children.Add(PanelUi.Icon(_theme, ClientIconAsset.Info, 16, "Placeholder"));
            hint.Children.Add(PanelUi.Text(_theme, "支持富文本格式", 13, "TextMuted").Loc());
            Grid.SetColumn(hint, 0);
            footer.Children.Add(hint);

            var footerRight = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            footerRight.Children.Add(FooterButton(L.T("取消"), false, () => OnCancel?.Invoke()));
            // Save is passed as a method group, so clicking reads the editor text at that moment.
            var saveButton = FooterButton(L.T("保存"), true, Save);
            saveButton.Margin = new Thickness(4, 0, 0, 0);
            // Disabled while the spinner shows, so Save can't fire before content is loaded.
            saveButton.IsEnabled = _initialMarkdown != null;
            footerRight.Children.Add(saveButton);
            Grid.SetColumn(footerRight, 2);
            footer.Children.Add(footerRight);
            Grid.SetRow(footer, 5);
            grid.Children.Add(footer);

            // Replacing RootHost's child discards the previous grid along with its buttons and
            // handlers.
            RootHost.Child = grid;
        }

        // ---- 工具栏 ----

        Border BuildToolbar()
        {
            // Buttons in groups (history, inline styles and colors, lists, link and clear), split
            // by thin separators.
            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Undo and redo go to the TextBox's own history.
            row.Children.Add(IconTool("Client/editor/undo", L.T("撤销"), () => _editor.Undo()));
            row.Children.Add(IconTool("Client/editor/redo", L.T("重做"), () => _editor.Redo()));
            row.Children.Add(Separator());
            // Bold and italic use Markdown asterisks, underline uses an HTML <u> tag, and
            // strikethrough uses "~~".
            row.Children.Add(IconTool("Client/editor/bold", L.T("加粗"), () => WrapSelection("**", "**")));
            row.Children.Add(IconTool("Client/editor/italic", L.T("斜体"), () => WrapSelection("*", "*")));
            row.Children.Add(IconTool("Client/editor/underline", L.T("下划线"), () => WrapSelection("<u>", "</u>")));
            row.Children.Add(IconTool("Client/editor/strikethrough", L.T("删除线"), () => WrapSelection("~~", "~~")));
            // The color tools don't wrap right away; they open the palette, and the chosen swatch
            // does the wrapping.
            row.Children.Add(IconTool("Client/editor/font", L.T("文字颜色"), () => ShowColorPalette(foreground: true)));
            row.Children.Add(IconTool("Client/editor/paint_bucket", L.T("背景色"), () => ShowColorPalette(foreground: false)));
            row.Children.Add(Separator());
            row.Children.Add(IconTool("Client/editor/unordered_list", L.T("无序列表"), () => PrefixSelectedLines(ordered: false)));
            row.Children.Add(IconTool("Client/editor/list", L.T("有序列表"), () => PrefixSelectedLines(ordered: true)));
            row.Children.Add(Separator());
            row.Children.Add(IconTool("Client/editor/link", L.T("链接"), ShowLinkEditor));
            row.Children.Add(IconTool("Client/editor/clear_formatting", L.T("清除格式"), RemoveFormatFromSelection));
            return new Border
            {
                Padding = new Thickness(14, 8),
                Background = _theme.B("ToolbarBg"),
                BorderThickness = new Thickness(0, 1),
                BorderBrush = _theme.B("EditorHairline"),
                Child = row
            };
        }

        /// <summary>
        /// A 20 px icon centered in the shared 34×34 button shell.
        /// </summary>
        Button IconTool(string assetPath, string tooltip, Action onClick)
        {
            var icon = new ClientIcon
            {
                AssetPath = assetPath,
                Size = 20,
                Foreground = _theme.B("EditorToolbarIcon"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return ToolButtonShell(icon, tooltip, onClick);
        }

        /// <summary>34×34 悬停高亮按钮壳。</summary>
        Button ToolButtonShell(Control content, string tooltip, Action onClick)
        {
            // Zero padding and zero minimum sizes keep the fixed 34×34 size from being enlarged by
            // theme defaults.
            var button = new Button
            {
                Content = content,
                Width = 34,
                Height = 34,
                Padding = new Thickness(0),
                MinWidth = 0,
                MinHeight = 0,
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            // Hover paints the highlight brush, and leaving resets the button to transparent.
            button.PointerEntered += (_, _) => button.Background = _theme.B("EditorToolbarHover");
            button.PointerExited += (_, _) => button.Background = Brushes.Transparent;
            ToolTip.SetTip(button, tooltip);
            button.Click += (_, _) => onClick();
            return button;
        }

        /// <summary>
        /// Primary buttons use the brand fill with OnBrand text; the others use the elevated
        /// surface with a border.
        /// </summary>
        Button FooterButton(string title, bool primary, Action onClick)
        {
            var button = new Button
            {
                Content = new TextBlock
                {
                    Text = title,
                    FontSize = 14,
                    Foreground = primary ? _theme.B("OnBrand") : _theme.B("TextMain"),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                Height = 40,
                MinHeight = 0,
                MinWidth = 0,
                Padding = new Thickness(22, 0),
                CornerRadius = new CornerRadius(8),
                Background = primary ? _theme.B("Brand") : _theme.B("SurfaceElevated"),
                BorderBrush = primary ? Brushes.Transparent : _theme.B("EditorFieldBorder"),
                BorderThickness = new Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            // The starting background is captured so PointerExited restores exactly the fill
            // chosen above.
            IBrush idle = button.Background;
            IBrush hover = primary ? _theme.B("BrandHover") : _theme.B("EditorCancelHover");
            button.PointerEntered += (_, _) => button.Background = hover;
            button.PointerExited += (_, _) => button.Background = idle;
            button.Click += (_, _) => onClick();
            return button;
        }

        /// <summary>
        /// A 1×20 vertical divider between toolbar groups.
        /// </summary>
        Border Separator()
        {
            return new Border
            {
                Width = 1,
                Height = 20,
                Margin = new Thickness(6, 0),
                Background = _theme.B("EditorSep"),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        // ---- 色卡 & 链接弹层 ----

        void ShowColorPalette(bool foreground)
        {
            // Lays out one round 20 px swatch button per entry in Colors inside a 132-wide
            // wrapping panel.
            var grid = new WrapPanel { Width = 132, Orientation = Orientation.Horizontal };
            foreach (string hex in Colors)
            {
                var swatch = new Ellipse { Width = 20, Height = 20, Margin = new Thickness(3) };
                swatch.Fill = new SolidColorBrush(Color.Parse(hex));
                swatch.Stroke = _theme.B("HelpCardBorder");
                swatch.StrokeThickness = 1;
                var button = PanelUi.PlainButton(swatch, hex);
                string picked = hex;
                button.Click += (_, _) =>
                {
                    // Example: selecting "warn" and picking #FF3B30 as text color gives <span
                    // style="color:#FF3B30">warn</span>; the background tool writes
                    // background-color instead.
                    string tag = foreground ? $"color:{picked}" : $"background-color:{picked}";
                    WrapSelection($"<span style=\"{tag}\">", "</span>");
                    // The palette closes after a single pick.
                    HidePopup();
                };
                grid.Children.Add(button);
            }
            // 148 is the 132-wide panel plus the popup's 8 px padding on each side.
            ShowPopup(grid, 148);
        }

        void ShowLinkEditor()
        {
            var panel = new StackPanel { Width = 264, Spacing = 8, Orientation = Orientation.Vertical };
            var input = new TextBox
            {
                Text = "https://",
                PlaceholderText = L.T("输入链接地址，如 https://…"),
                FontSize = 13,
                Height = 34,
                MinHeight = 0,
                Padding = new Thickness(10, 0),
                CornerRadius = new CornerRadius(6),
                BorderBrush = _theme.B("EditorFieldBorder"),
                BorderThickness = new Thickness(1),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(input);
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttons.Children.Add(PanelUi.PcModalButton(_theme, () => L.T("取消"), false, HidePopup));
            buttons.Children.Add(PanelUi.PcModalButton(_theme, () => L.T("确定"), true, () =>
            {
                // An empty or blank URL closes the popup without touching the text.
                string url = (input.Text ?? "").Trim();
                // The popup is hidden first, and the wrap then returns focus to the editor.
                HidePopup();
                if (url.Length > 0)
                {
                    WrapSelection("[", "](" + url + ")");
                }
            }));
            panel.Children.Add(buttons);
            // 280 is the 264-wide panel plus 8 px padding on each side.
            ShowPopup(panel, 280);
        }

        /// <summary>
        /// Styles and places the shared overlay at a fixed offset below the toolbar whichever tool
        /// opened it; setting Child replaces any popup already open, so only one shows at a time.
        /// </summary>
        void ShowPopup(Control content, double width)
        {
            PopupHost.Width = width;
            PopupHost.Padding = new Thickness(8);
            PopupHost.CornerRadius = new CornerRadius(8);
            PopupHost.Background = _theme.B("SurfaceElevated");
            PopupHost.BorderThickness = new Thickness(1);
            PopupHost.BorderBrush = _theme.B("EditorSep");
            PopupHost.HorizontalAlignment = HorizontalAlignment.Left;
            PopupHost.VerticalAlignment = VerticalAlignment.Top;
            PopupHost.Margin = new Thickness(14, 110, 0, 0);
            PopupHost.Child = content;
            PopupHost.IsVisible = true;
        }

        void HidePopup()
        {
            PopupHost.IsVisible = false;
            // Clearing the child lets the next ShowPopup start from new content.
            PopupHost.Child = null;
        }

        void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Escape is marked handled and treated like Cancel, so nothing is saved.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                OnCancel?.Invoke();
            }
        }
    }
}
