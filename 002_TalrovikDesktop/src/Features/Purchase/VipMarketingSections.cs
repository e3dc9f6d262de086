/*
 * Builds a scrolling-page block of static marketing sections plus a service comparison table taken
 * from a purchase catalog, all as Avalonia controls created in code. The constructor stacks four
 * builders in a fixed order. Three of them render hard-coded tuple arrays into equal-width grids
 * or a wrap panel, and the decorative title row is shared with other code through the internal
 * DecoTitle. The comparison table alone reads the catalog: it filters VIP products, turns each
 * product's detail messages into title-keyed rows, and lays them out on pixel-fixed columns so
 * that header and body cells line up. No state is kept after construction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Purchase;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>
/// Marketing blocks below the member cards. All artwork is bundled rendition
/// icons (ColorIcon), so pixels match the official assets regardless of OS.
/// </summary>
public sealed class VipMarketingSections : UserControl
{
    // Comparison-table column metrics: fixed-width service column so every
    // product column lines up regardless of row titles.
    private const double RowTitleWidth = 168;
    /// <summary>
    /// Width in pixels of each product column, used both for the column definitions and as the
    /// explicit width of header names and cell content.
    /// </summary>
    private const double ColWidth = 108;

    /// <summary>
    /// The catalog is optional: with null, the comparison section still shows its title but no
    /// table. The section order in the children list is the order on screen, with 40 pixels between
    /// sections.
    /// </summary>
    public VipMarketingSections(PurchaseCatalog? catalog = null)
    {
        Content = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 40,
            Margin = new Thickness(0, 8, 0, 0),
            Children =
            {
                SecurityCertBlock(),
                CoreBenefitsBlock(),
                DigitalLifeBlock(),
                ComparisonTableBlock(catalog),
            },
        };
    }

    // ---- decorative section title ----------------------------------------

    internal static StackPanel DecoTitle(string title, string? leadingIcon = null)
    {
        // Children go in a fixed left-to-right order: a deco line, the optional icon, the
        // localized title, then the same deco line flipped. The panel is centred, so the title
        // sits between two symmetric ornaments.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        panel.Children.Add(DecoLine(mirrored: false));
        // A null icon name leaves out the icon, and the 15-pixel spacing then applies only between
        // the lines and the title.
        if (leadingIcon is not null)
        {
            var icon = PurchaseSection.Icon(leadingIcon, 24);
            icon.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(icon);
        }
        panel.Children.Add(PurchaseSection.LocText(title, 20, VipTheme.TextMain,
            Avalonia.Media.FontWeight.Bold));
        panel.Children.Add(DecoLine(mirrored: true));

        return panel;
    }

    /// <summary>
    /// Returns the thin ornament used on either side of section titles. The mirrored copy is
    /// flipped horizontally so both ornaments point toward the title.
    /// </summary>
    private static ColorIcon DecoLine(bool mirrored)
    {
        var icon = PurchaseSection.Icon("compare_title_deco", 69);
        icon.Height = 6; // width keeps the ~69:6 native aspect
        icon.VerticalAlignment = VerticalAlignment.Center;
        if (mirrored)
        {
            // A scale of -1 on X flips the icon around its render-transform origin, which by
            // default is the control centre, so the flipped icon stays in its own layout slot.
            icon.RenderTransform = new ScaleTransform(-1, 1);
        }

        return icon;
    }

    /// <summary>
    /// Creates a single-row grid whose columns all take one star share of the width. With six
    /// columns, for example, each gets one sixth of the width left after spacing. A count of zero
    /// yields a grid with no column definitions.
    /// </summary>
    private static Grid EqualColumns(int count, double spacing = 0)
    {
        var grid = new Grid { ColumnSpacing = spacing };
        for (var i = 0; i < count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        }

        return grid;
    }

    /// <summary>
    /// Both settings are needed: HorizontalAlignment centres the text block in its slot, and
    /// TextAlignment centres each wrapped or explicit line inside the block.
    /// </summary>
    private static TextBlock Centered(TextBlock text)
    {
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.TextAlignment = TextAlignment.Center;
        return text;
    }

    // ---- 安全资质顶格认证 ---------------------------------------------------

    private static readonly (string Icon, string Title, string Sub)[] SecurityItems =
    [
        ("iso_certification", "ISO27018", "公有云个人信息保护"),
        ("iso_certification", "ISO27701", "隐私信息管理"),
        ("iso_certification", "ISO27001", "信息安全管理"),
        ("mlps_level_3_certification", "公安部", "“等保三级”认证"),
        ("trusted_cloud_service_certification", "信通院", "“可信云服务”认证"),
        ("csa_star_certification", "CSA-STAR", "云安全评估"),
    ];

    /// <summary>
    /// The row gets one star column per entry in SecurityItems, so adding or removing a tuple
    /// changes the column count with no other edit. Each cell stacks a 40-pixel icon, a semibold
    /// name and a smaller subtitle.
    /// </summary>
    private static StackPanel SecurityCertBlock()
    {
        var block = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 18,
            Children =
            {
                DecoTitle("安全资质顶格认证", "security_qualification"),
                Centered(PurchaseSection.LocText(
                    "平台已通过多项信息安全、隐私保护与云服务相关认证",
                    13, VipTheme.TextSub, Avalonia.Media.FontWeight.Normal)),
            },
        };

        var row = EqualColumns(SecurityItems.Length);
        for (var i = 0; i < SecurityItems.Length; i++)
        {
            var (icon, title, sub) = SecurityItems[i];
            var iconControl = PurchaseSection.Icon(icon, 40);
            iconControl.HorizontalAlignment = HorizontalAlignment.Center;
            var cell = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    iconControl,
                    Centered(PurchaseSection.LocText(title, 14, VipTheme.TextMain,
                        Avalonia.Media.FontWeight.SemiBold)),
                    Centered(PurchaseSection.LocText(sub, 12, VipTheme.TextSub,
                        Avalonia.Media.FontWeight.Normal)),
                },
            };
            // Each cell must be assigned its own column index, or every cell would stack in column
            // 0.
            Grid.SetColumn(cell, i);
            row.Children.Add(cell);
        }

        // ClipToBounds together with the 14-pixel corner radius keeps the elevated background and
        // the children inside the rounded outline.
        block.Children.Add(new Border
        {
            Child = row,
            Padding = new Thickness(0, 20),
            Background = PurchaseSection.Brush(VipTheme.SurfaceElevated),
            BorderBrush = PurchaseSection.Brush(VipTheme.Hairline),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            ClipToBounds = true,
        });

        return block;
    }

    // ---- 核心权益 ---------------------------------------------------------

    private static readonly (string Icon, string Title, string Sub)[] BenefitItems =
    [
        ("benefit_long_space", "存储空间", "灵活扩容，按需选择"),
        ("benefit_no_delete", "安全存储", "数据安全隐私"),
        ("benefit_cloud_download", "超强云下载", "告别挂机，省时省电"),
        ("benefit_video_preview", "视频在线预览", "工作生活视频畅快播放"),
        ("benefit_iso_play", "ISO原文件播放", "省掉播放机，苹果端已支持"),
        ("benefit_multi_device_sync", "多端同步", "手机、电脑、平板、电视端"),
    ];

    /// <summary>
    /// Uses the same equal-column layout as the certification block but with larger 48-pixel icons
    /// and no surrounding border, so the benefits sit directly on the page background.
    /// </summary>
    private static StackPanel CoreBenefitsBlock()
    {
        var block = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 22,
            Children =
            {
                DecoTitle("核心权益"),
            },
        };

        var row = EqualColumns(BenefitItems.Length);
        for (var i = 0; i < BenefitItems.Length; i++)
        {
            var (icon, title, sub) = BenefitItems[i];
            var iconControl = PurchaseSection.Icon(icon, 48);
            iconControl.HorizontalAlignment = HorizontalAlignment.Center;
            // The bottom margin adds 6 pixels to the stack's own 6-pixel spacing, so the gap under
            // the icon is wider than the gap between title and subtitle.
            iconControl.Margin = new Thickness(0, 0, 0, 6);
            var cell = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    iconControl,
                    Centered(PurchaseSection.LocText(title, 15, VipTheme.TextMain,
                        Avalonia.Media.FontWeight.Bold)),
                    Centered(PurchaseSection.LocText(sub, 12, VipTheme.TextMuted,
                        Avalonia.Media.FontWeight.Normal)),
                },
            };
            Grid.SetColumn(cell, i);
            row.Children.Add(cell);
        }

        block.Children.Add(row);
        return block;
    }

    // ---- 115生活，数字生活平台 ----------------------------------------------

    private static readonly (string Icon, string Title, string Description)[] DigitalCards =
    [
        ("vip_storage_space", "存储空间", "多种容量可选\n满足不同存储需求"),
        ("vip_initial_space_capacity", "超大初始空间", "5PB/1PB/15GB\n超大初始存储空间"),
        ("vip_high_speed_download", "高速传输", "VIP专享传输通道\n下载文件更快"),
        ("vip_large_file_upload", "大文件上传", "最大可支持115GB\n超大单文件上传"),
        ("vip_download", "支持云下载", "通过添加云下载\n支持云下载最大500GB/次的超大种子文件"),
    ];

    private static readonly (string Icon, string Title, string Description)[] DigitalMore =
    [
        ("vip_shared_file_limit", "分享/接收海量文件", "单次最多可支持分享/接收/共享10万个文件"),
        ("vip_online_cloud_extract", "在线云解压", "月费及以上VIP支持免下载在线预览或下载压缩包内的文件"),
        ("vip_online_edit_document", "在线新建/编辑文档", "支持在线新建/编辑文档，工作更高效"),
        ("vip_online_preview_video", "在线预览视频", "VIP尊享在线预览视频，无需下载即可在线观看"),
        ("vip_video_4k_hd_transcode", "视频4K超清转码", "所有VIP支持4K超清转码，尊享在线高品质视频体验"),
        ("vip_video_5x_speed", "视频4倍速", "支持多种倍速播放(0.5～4.0倍)，自由切换播放速度"),
        ("vip_video_cast", "视频投屏", "支持一键投屏，大屏体验更佳"),
        ("vip_video_pip", "视频画中画", "视频可缩小至后台播放，观影操作两不误"),
        ("vip_custom_subtitles", "自定义字幕", "支持视频自定义字幕上传及操作设置"),
    ];

    /// <summary>
    /// Builds two tiers. The first is a row of bordered cards, one per DigitalCards entry, ordered
    /// title, description, icon. The second is a wrap panel of smaller feature items from
    /// DigitalMore.
    /// </summary>
    private static StackPanel DigitalLifeBlock()
    {
        var block = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 22,
            Children =
            {
                DecoTitle("115生活，数字生活平台"),
            },
        };

        // The 16-pixel column spacing leaves a visible gap between the card borders. The star
        // columns give every card the same width.
        var row = EqualColumns(DigitalCards.Length, spacing: 16);
        for (var i = 0; i < DigitalCards.Length; i++)
        {
            var (icon, title, desc) = DigitalCards[i];
            var descText = Centered(PurchaseSection.LocText(desc, 12, VipTheme.TextSub,
                Avalonia.Media.FontWeight.Normal));
            descText.TextWrapping = TextWrapping.Wrap;
            // A minimum height of 34 reserves about two lines of 12-point text. Short descriptions
            // then still push the icon down by the same minimum amount, and descriptions that wrap
            // further grow past it.
            descText.MinHeight = 34;
            descText.VerticalAlignment = VerticalAlignment.Top;
            var iconControl = PurchaseSection.Icon(icon, 44);
            iconControl.HorizontalAlignment = HorizontalAlignment.Center;
            iconControl.Margin = new Thickness(0, 4, 0, 0);
            var cell = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 8,
                Children =
                {
                    Centered(PurchaseSection.LocText(title, 15, VipTheme.TextMain,
                        Avalonia.Media.FontWeight.Bold)),
                    descText,
                    iconControl,
                },
            };
            // Cards use the selected-card gradient as background instead of a flat brush. As in
            // the certification block, clipping keeps the gradient inside the rounded corners.
            var cardBorder = new Border
            {
                Child = cell,
                Padding = new Thickness(0, 18),
                Background = VipTheme.CardSelectedGradient,
                BorderBrush = PurchaseSection.Brush(VipTheme.CardBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                ClipToBounds = true,
            };
            Grid.SetColumn(cardBorder, i);
            row.Children.Add(cardBorder);
        }

        block.Children.Add(row);

        // Secondary VIP-feature row: icon + title + detail copy.
        var grid = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 236,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        foreach (var (icon, title, desc) in DigitalMore)
        {
            var iconControl = PurchaseSection.Icon(icon, 40);
            iconControl.HorizontalAlignment = HorizontalAlignment.Center;
            var descText = Centered(PurchaseSection.LocText(desc, 12, VipTheme.TextMuted,
                Avalonia.Media.FontWeight.Normal));
            descText.TextWrapping = TextWrapping.Wrap;
            // The description is limited to two lines so that long copy cannot make one item much
            // taller than its neighbours.
            descText.MaxLines = 2;
            var item = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Spacing = 6,
                Margin = new Thickness(8, 0, 8, 20),
                Children =
                {
                    iconControl,
                    Centered(PurchaseSection.LocText(title, 14, VipTheme.TextMain,
                        Avalonia.Media.FontWeight.SemiBold)),
                    descText,
                },
            };
            grid.Children.Add(item);
        }

        block.Children.Add(grid);
        return block;
    }

    // ---- 服务对比表 ---------------------------------------------------------

    // The video recording row is hidden: the native app ships no screen
    // recorder, so it isn't advertised as an in-app feature.
    private static readonly HashSet<string> HiddenComparisonTitles = new(StringComparer.Ordinal)
    {
        "视频录制/截图",
    };

    /// <summary>
    /// Text empty means the product has the feature with no extra detail, and CellView then shows
    /// only a check mark.
    /// </summary>
    private sealed record ComparisonCell(string Text);

    /// <summary>
    /// Cells is keyed by product Id. A product with no entry has no detail message carrying this
    /// title.
    /// </summary>
    private sealed record ComparisonRowData(
        string Title,
        IReadOnlyDictionary<string, ComparisonCell> Cells);

    /// <summary>
    /// Nothing beyond the title is added when no products pass the filter. Otherwise the header
    /// comes first, then one row per distinct detail title, with every odd index (the second,
    /// fourth and so on) drawn striped.
    /// </summary>
    private static StackPanel ComparisonTableBlock(PurchaseCatalog? catalog)
    {
        var block = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 22,
            Children =
            {
                DecoTitle("服务对比"),
            },
        };

        var products = ComparisonProducts(catalog);
        if (products.Length is 0) return block;

        var table = new StackPanel { Orientation = Orientation.Vertical };
        table.Children.Add(ComparisonHeader(products));
        var rows = ComparisonRows(products);
        for (var i = 0; i < rows.Length; i++)
        {
            table.Children.Add(RenderComparisonRow(rows[i], products, i % 2 == 1));
        }

        // Left alignment lets the border take the table's natural fixed width instead of
        // stretching, so the rounded outline hugs the last product column.
        var outer = new Border
        {
            Child = table,
            BorderBrush = PurchaseSection.Brush(VipTheme.Hairline),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        // The columns have fixed pixel widths, so many products can exceed the page width.
        // Horizontal scrolling appears only then, and vertical scrolling is disabled so the table
        // shows at full height.
        block.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = outer,
        });

        return block;
    }

    /// <summary>
    /// Keeps VIP-tab products that are not joint packages and have at least one detail icon,
    /// because those messages are the only source of table rows. A null catalog yields an empty
    /// array.
    /// </summary>
    private static PurchaseProduct[] ComparisonProducts(PurchaseCatalog? catalog)
    {
        return catalog?.Products(PurchaseTab.Vip)
                   .Where(product => !product.IsJointPackage && product.DetailIcons.Count > 0)
                   .ToArray()
               ?? Array.Empty<PurchaseProduct>();
    }

    /// <summary>
    /// Pivots per-product detail messages into rows keyed by title. Each message is normalised from
    /// CRLF to LF and split into trimmed lines. The first non-empty line becomes the row title, and
    /// the non-empty lines after the first split entry are joined with LF as the cell text. For
    /// example, "Space\r\n 1TB \n" gives title "Space" and text "1TB". A message with only a title
    /// gives an empty text, shown as a bare check mark.
    /// </summary>
    private static ComparisonRowData[] ComparisonRows(PurchaseProduct[] products)
    {
        var cellsByTitle = new Dictionary<string, Dictionary<string, ComparisonCell>>(StringComparer.Ordinal);

        foreach (var product in products)
        {
            foreach (var detail in product.DetailIcons)
            {
                var lines = detail.Message.Replace("\r\n", "\n", StringComparison.Ordinal)
                    .Split('\n', StringSplitOptions.TrimEntries);
                var title = lines.FirstOrDefault(line => line.Length > 0);
                if (string.IsNullOrEmpty(title) || HiddenComparisonTitles.Contains(title)) continue;

                var message = string.Join('\n', lines.Skip(1).Where(line => line.Length > 0));
                if (!cellsByTitle.TryGetValue(title, out var cells))
                {
                    cells = new Dictionary<string, ComparisonCell>(StringComparer.Ordinal);
                    cellsByTitle.Add(title, cells);
                }

                // Indexed assignment, not Add, so if one product carries the same title twice the
                // later detail replaces the earlier one without throwing.
                cells[product.Id] = new ComparisonCell(message);
            }
        }

        return cellsByTitle.Select(pair => new ComparisonRowData(pair.Key, pair.Value)).ToArray();
    }

    /// <summary>
    /// The first column is RowTitleWidth plus 14 pixels, 182 in total, which covers the 14-pixel
    /// left margin used by both the header label and the row titles. Four products therefore give a
    /// 182 + 4 × 108 = 614-pixel table.
    /// </summary>
    private static Grid TableColumns(int productCount)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(RowTitleWidth + 14, GridUnitType.Pixel));
        for (var i = 0; i < productCount; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(ColWidth, GridUnitType.Pixel));
        }

        return grid;
    }

    /// <summary>
    /// Builds the header on the same column layout as the body rows, so product names sit exactly
    /// above their cells. Product i goes in column i + 1 because column 0 holds the row-title
    /// label.
    /// </summary>
    private static Grid ComparisonHeader(PurchaseProduct[] products)
    {
        var header = TableColumns(products.Length);
        header.Height = 48;
        header.Background = PurchaseSection.Brush(VipTheme.CardFooterBg);

        var rowHeaderText = PurchaseSection.LocText("VIP服务", 13, VipTheme.TextMain,
            Avalonia.Media.FontWeight.SemiBold);
        rowHeaderText.Margin = new Thickness(14, 0, 0, 0);
        Grid.SetColumn(rowHeaderText, 0);
        header.Children.Add(rowHeaderText);

        for (var i = 0; i < products.Length; i++)
        {
            var name = Centered(PurchaseSection.Text(products[i].Name, 12, VipTheme.TextMain,
                Avalonia.Media.FontWeight.Medium));
            name.TextWrapping = TextWrapping.Wrap;
            name.MaxLines = 2;
            // The name is given the full column width so that wrapping happens at the column edge,
            // and MaxLines caps long names at two lines within the 48-pixel header.
            name.Width = ColWidth;
            Grid.SetColumn(name, i + 1);
            header.Children.Add(name);
        }

        return header;
    }

    /// <summary>
    /// Builds one body row with the shared column layout. Alternate rows use a 60%-opacity tint of
    /// the card gradient's top colour, and the rest use the elevated surface brush.
    /// </summary>
    private static Grid RenderComparisonRow(
        ComparisonRowData row,
        PurchaseProduct[] products,
        bool striped)
    {
        var rowGrid = TableColumns(products.Length);
        rowGrid.MinHeight = 40;
        rowGrid.Background = striped
            ? PurchaseSection.Brush(VipTheme.WithOpacity(VipTheme.CardGradientTop, 0.6))
            : PurchaseSection.Brush(VipTheme.SurfaceElevated);

        // RowTitleWidth plus the 14-pixel left margin fills the first column exactly. With NoWrap
        // and ClipToBounds, an overlong title is cut at the column edge instead of widening the
        // row.
        var rowHeader = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(14, 4, 0, 4),
            Width = RowTitleWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = true,
        };
        var titleText = PurchaseSection.Text(row.Title, 12, VipTheme.TextMain,
            Avalonia.Media.FontWeight.Normal);
        titleText.TextWrapping = TextWrapping.NoWrap;
        rowHeader.Children.Add(titleText);
        Grid.SetColumn(rowHeader, 0);
        rowGrid.Children.Add(rowHeader);

        for (var i = 0; i < products.Length; i++)
        {
            // When the product has no entry for this title, TryGetValue leaves cell null, and
            // CellView renders a dash for it.
            row.Cells.TryGetValue(products[i].Id, out var cell);
            var cellControl = CellView(cell);
            cellControl.Width = ColWidth;
            cellControl.Margin = new Thickness(0, 4);
            cellControl.HorizontalAlignment = HorizontalAlignment.Center;
            cellControl.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(cellControl, i + 1);
            rowGrid.Children.Add(cellControl);
        }

        return rowGrid;
    }

    /// <summary>
    /// Maps a cell to one of three views: a muted dash when absent, a check mark alone when the
    /// text is empty, or a check mark over the detail text capped at two lines.
    /// </summary>
    private static Control CellView(ComparisonCell? cell)
    {
        if (cell is null)
        {
            return Centered(PurchaseSection.Text("—", 12, VipTheme.TextMuted,
                Avalonia.Media.FontWeight.Normal));
        }

        if (cell.Text.Length is 0) return CheckMark(12);

        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        stack.Children.Add(CheckMark(12));
        var detail = Centered(PurchaseSection.Text(cell.Text, 10, VipTheme.TextMuted,
            Avalonia.Media.FontWeight.Normal));
        detail.TextWrapping = TextWrapping.Wrap;
        detail.MaxLines = 2;
        stack.Children.Add(detail);
        return stack;
    }

    /// <summary>
    /// Draws a check mark from a small fixed path and stretches it uniformly into a size-by-size
    /// box. Every caller passes 12, so all marks in the table match.
    /// </summary>
    private static Avalonia.Controls.Shapes.Path CheckMark(double size)
    {
        return new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 1.5,6.5 L 4.8,9.8 L 10.5,2.5"),
            Stroke = PurchaseSection.Brush(VipTheme.Success),
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
}
