/*
 * Turns colour SVG icon assets into Avalonia geometry and brushes, cached by asset key. Parse
 * loads the XML, gets the drawing size, indexes every element by id and builds the gradient
 * brushes. Walk then recurses through the tree, carrying a transform matrix and a PaintContext.
 * Each visible shape becomes a ClientIconShape whose geometry is clipped by any mask and given the
 * accumulated transform. Text is turned into glyph outlines. All callers share one cache, so an
 * equal key returns the same graphic whichever entry point parsed it first.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Collections;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 彩色 SVG 解析：按 fill / fill-rule / gradient / transform / text tspan 几何转成 Avalonia Geometry。
/// </summary>
public static class ClientIconGeometry
{
    /// <summary>
    /// Ordinal keys, so keys differing only in case are cached and parsed separately.
    /// ConcurrentDictionary.GetOrAdd may run the factory more than once under contention, but only
    /// one result is stored and returned.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ClientIconGraphic> Cache
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Uses Parse directly, so a load or parse failure reaches the caller and nothing is cached for
    /// that key.
    /// </summary>
    public static ClientIconGraphic GetGraphic(ClientIconAsset asset)
        => Cache.GetOrAdd(asset.AssetPath(), static n => Parse(n));

    public static ClientIconGraphic GetGraphic(ShelfIconAsset asset)
        => Cache.GetOrAdd(asset.AssetName(), static n => Parse(n));

    /// <summary>
    /// Looks up "FileTypes/&lt;name&gt;", with the same empty-on-failure handling as
    /// GetColorGraphic.
    /// </summary>
    public static ClientIconGraphic GetFileTypeGraphic(string iconName)
        => GetColorGraphic("FileTypes/" + iconName);

    /// <summary>
    /// Goes through ParseOrEmpty, so a key that fails to load is cached as an empty graphic and is
    /// not retried.
    /// </summary>
    public static ClientIconGraphic GetColorGraphic(string relativePath)
        => Cache.GetOrAdd(relativePath, static key => ParseOrEmpty(key));

    private static ClientIconGraphic ParseOrEmpty(string relativeName)
    {
        try
        {
            return Parse(relativeName);
        }
        catch (Exception ex) when (ex is FileNotFoundException or ArgumentException or InvalidOperationException)
        {
            // Zero shapes and a 0×0 size mark the failure; other exception types still propagate.
            return new ClientIconGraphic(Array.Empty<ClientIconShape>(), 0, 0);
        }
    }

    private static ClientIconGraphic Parse(string assetName)
    {
        // The key is a path relative to the Icons asset folder, without the ".svg" extension.
        var path = $"avares://Talrovik/Assets/Icons/{assetName}.svg";
        XDocument doc;
        using (var s = AssetLoader.Open(new Uri(path)))
            doc = XDocument.Load(s);

        // A document with no root element is reported as InvalidOperationException, which
        // ParseOrEmpty turns into an empty graphic.
        var svg = doc.Root ?? throw new InvalidOperationException($"图标 {assetName} SVG 无根元素。");
        var (width, height) = ReadIntrinsicSize(svg);

        // The id index covers the whole tree, including defs and mask content, so use and mask
        // references can reach any element. If an id appears twice, the later element wins.
        var byId = new Dictionary<string, XElement>(StringComparer.Ordinal);
        foreach (var el in svg.DescendantsAndSelf())
        {
            var id = (string?)el.Attribute("id");
            if (id != null) byId[id] = el;
        }

        // 渐变
        var gradients = new Dictionary<string, IBrush>(StringComparer.Ordinal);
        // A gradient without an id, or without any stop, is skipped. A fill of url(#thatId) then
        // resolves to no brush.
        foreach (var g in svg.Descendants().Where(e => e.Name.LocalName == "linearGradient"))
        {
            var id = (string?)g.Attribute("id");
            if (id == null) continue;
            var brush = BuildLinearGradient(g);
            if (brush != null) gradients[id] = brush;
        }

        // Radial gradients are read after linear ones, so a radial gradient reusing an id replaces
        // the linear brush.
        foreach (var g in svg.Descendants().Where(e => e.Name.LocalName == "radialGradient"))
        {
            var id = (string?)g.Attribute("id");
            if (id == null) continue;
            var brush = BuildRadialGradient(g);
            if (brush != null) gradients[id] = brush;
        }

        var shapes = new List<ClientIconShape>();
        // The root starts with the identity matrix and SVG default paint. The root's own
        // attributes are applied inside Walk.
        Walk(svg, Matrix.Identity, PaintContext.Default, shapes, byId, gradients, assetName);
        return new ClientIconGraphic(shapes, width, height);
    }

    private static LinearGradientBrush? BuildLinearGradient(XElement g)
    {
        // Any gradientUnits other than userSpaceOnUse, including a missing one, is treated as
        // bounding-box-relative coordinates.
        var unit = (string?)g.Attribute("gradientUnits") == "userSpaceOnUse"
            ? RelativeUnit.Absolute
            : RelativeUnit.Relative;
        // Missing coordinates default to a left-to-right horizontal gradient: (0,0) to (1,0).
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(
                ParseGradientCoord(g.Attribute("x1")?.Value, 0), ParseGradientCoord(g.Attribute("y1")?.Value, 0),
                unit),
            EndPoint = new RelativePoint(
                ParseGradientCoord(g.Attribute("x2")?.Value, 1), ParseGradientCoord(g.Attribute("y2")?.Value, 0),
                unit),
        };
        AppendGradientStops(brush, g);
        // A gradient with no stops yields null, so Parse leaves it out of the table.
        return brush.GradientStops.Count > 0 ? brush : null;
    }

    private static RadialGradientBrush? BuildRadialGradient(XElement g)
    {
        // Centre and radius default to 0.5, the middle of the box. The focal point fx/fy defaults
        // to the resolved centre.
        var cx = ParseGradientCoord(g.Attribute("cx")?.Value, 0.5);
        var cy = ParseGradientCoord(g.Attribute("cy")?.Value, 0.5);
        var r = ParseGradientCoord(g.Attribute("r")?.Value, 0.5);
        var unit = (string?)g.Attribute("gradientUnits") == "userSpaceOnUse"
            ? RelativeUnit.Absolute
            : RelativeUnit.Relative;
        var brush = new RadialGradientBrush
        {
            Center = new RelativePoint(cx, cy, unit),
            GradientOrigin = new RelativePoint(
                ParseGradientCoord(g.Attribute("fx")?.Value, cx),
                ParseGradientCoord(g.Attribute("fy")?.Value, cy), unit),
            RadiusX = new RelativeScalar(r, unit),
            RadiusY = new RelativeScalar(r, unit),
        };
        AppendGradientStops(brush, g);
        return brush.GradientStops.Count > 0 ? brush : null;
    }

    private static void AppendGradientStops(GradientBrush brush, XElement g)
    {
        foreach (var stop in g.Elements().Where(e => e.Name.LocalName == "stop"))
        {
            // A stop with no stop-color is black.
            var stopColor = (string?)stop.Attribute("stop-color") ?? "black";
            var opacity = ParseLength((string?)stop.Attribute("stop-opacity"));
            // Without this, a missing stop-opacity would make the stop fully transparent, because
            // ParseLength gives 0 for null.
            if (stop.Attribute("stop-opacity") == null) opacity = 1.0;
            // If the colour text cannot be parsed, black is used with the stop opacity as alpha.
            // For opacity 0.5 the byte cast of 127.5 gives 127.
            var c = ParseColor(stopColor, opacity)
                    ?? Color.FromArgb((byte)(255 * Math.Clamp(opacity, 0, 1)), 0, 0, 0);
            // The offset uses the same parsing as coordinates, so "50%" and "0.5" both give 0.5.
            brush.GradientStops.Add(new GradientStop(c, ParseGradientCoord(stop.Attribute("offset")?.Value, 0)));
        }
    }

    /// <summary>渐变 x1/y1/offset 等：35%、0.35、35，以及 userSpaceOnUse 数字。</summary>
    private static double ParseGradientCoord(string? value, double fallback)
    {
        // Blank or unparseable text returns the caller's fallback, not 0.
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        var v = value.Trim();
        var percent = v.EndsWith('%');
        if (percent) v = v[..^1];
        if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return fallback;
        // Only a trailing percent sign is divided by 100: "35%" gives 0.35, while "35" stays 35.
        return percent ? n / 100.0 : n;
    }

    private static (double W, double H) ReadIntrinsicSize(XElement root)
    {
        // viewBox comes first. "0 0 24 24" gives (24, 24) regardless of the width and height
        // attributes.
        var viewBox = (string?)root.Attribute("viewBox");
        if (viewBox != null)
        {
            var parts = SplitNumbers(viewBox);
            // A viewBox with other than four numbers, or a non-positive width or height, falls
            // through to the width/height attributes.
            if (parts.Length == 4 && parts[2] > 0 && parts[3] > 0)
                return (parts[2], parts[3]);
        }

        // Units are stripped by ParseLength, so "32px" reads as 32.
        var wAttr = ParseLength((string?)root.Attribute("width"));
        var hAttr = ParseLength((string?)root.Attribute("height"));
        if (wAttr > 0 && hAttr > 0) return (wAttr, hAttr);
        // With no usable size from either source, the icon is treated as 20×20.
        return (20, 20);
    }

    /// <summary>
    /// Inherited paint state passed down the tree by value. Each element gets a new copy, so
    /// sibling subtrees never see each other's overrides.
    /// </summary>
    private readonly record struct PaintContext(
        string Fill,
        double FillOpacity,
        string Stroke,
        double StrokeWidth,
        double StrokeOpacity,
        SweepFillRule FillRule,
        double Opacity)
    {
        /// <summary>
        /// Matches SVG initial values: black fill, no stroke, width 1, non-zero fill rule, full
        /// opacity.
        /// </summary>
        public static PaintContext Default => new(
            Fill: "black",
            FillOpacity: 1,
            Stroke: "none",
            StrokeWidth: 1,
            StrokeOpacity: 1,
            FillRule: SweepFillRule.NonZero,
            Opacity: 1);

        /// <summary>
        /// The product of an opacity and the inherited opacity, clamped to [0, 1]. Fill opacity 0.8
        /// under opacity 0.5 gives 0.4.
        /// </summary>
        public double EffectiveFillOpacity => Math.Clamp(FillOpacity * Opacity, 0, 1);
        public double EffectiveStrokeOpacity => Math.Clamp(StrokeOpacity * Opacity, 0, 1);

        /// <summary>从元素属性覆盖绘制属性（仅覆盖显式声明的字段）。</summary>
        public PaintContext Override(XElement el)
        {
            var fill = (string?)el.Attribute("fill");
            var fillOp = (string?)el.Attribute("fill-opacity");
            var stroke = (string?)el.Attribute("stroke");
            var sw = (string?)el.Attribute("stroke-width");
            var so = (string?)el.Attribute("stroke-opacity");
            var fr = (string?)el.Attribute("fill-rule");
            var op = (string?)el.Attribute("opacity");

            // Fill, stroke, their opacities, stroke width and fill rule replace the inherited
            // value when present.
            var fillV = fill ?? Fill;
            var fillOv = fillOp is null ? FillOpacity : ParseOpacity(fillOp);
            var strokeV = stroke ?? Stroke;
            var swV = sw is null ? StrokeWidth : ParseLength(sw);
            var soV = so is null ? StrokeOpacity : ParseOpacity(so);
            // Fill-rule values other than "evenodd" and "nonzero" keep the inherited rule.
            var frV = fr switch
            {
                "evenodd" => SweepFillRule.EvenOdd,
                "nonzero" => SweepFillRule.NonZero,
                _ => FillRule,
            };
            // Opacity multiplies instead of replacing, so it compounds down the tree. A group at
            // 0.5 holding a path at 0.5 gives 0.25.
            var opV = op is null ? Opacity : Opacity * ParseOpacity(op);

            return new PaintContext(fillV, fillOv, strokeV, swV, soV, frV, opV);
        }

        /// <summary>
        /// Unparseable text counts as fully opaque.
        /// </summary>
        private static double ParseOpacity(string value)
            => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 1;
    }

    private enum SweepFillRule
    {
        NonZero = 0,
        EvenOdd = 1,
    }

    /// <summary>
    /// Recursive traversal for one element. It merges the element's transform and paint, then
    /// dispatches on its local name. Element names not listed, such as mask or linearGradient,
    /// produce nothing when reached directly. Shapes are added in document order.
    /// </summary>
    private static void Walk(XElement el, Matrix inherited, PaintContext ctx,
        List<ClientIconShape> shapes, IReadOnlyDictionary<string, XElement> ids,
        IReadOnlyDictionary<string, IBrush> gradients, string assetName)
    {
        var current = inherited;
        var transform = (string?)el.Attribute("transform");
        // The element's own transform is multiplied in front of the inherited one, so it applies
        // to points first, then the parent's. A translate(5,0) group holding translate(1,0) moves
        // children by 6.
        if (transform != null)
            current = ParseTransform(transform) * current;

        // Paint overrides are computed for every element, so attributes on svg, g and use flow to
        // their descendants.
        var paint = ctx.Override(el);
        switch (el.Name.LocalName)
        {
            case "svg":
            case "g":
                // mask 子树：先收集子形状，再逐个与 mask 引用的并集几何求交。
                var maskBuf = HasMaskRef(el) ? new List<ClientIconShape>() : null;
                // When the group has a mask, its children write into the buffer instead of the
                // output list, so they can be clipped together afterwards.
                foreach (var child in el.Elements())
                    Walk(child, current, paint, maskBuf ?? shapes, ids, gradients, assetName);
                if (maskBuf != null)
                {
                    // The group's mask is built in the group's accumulated space. If it resolves
                    // to nothing, the buffered shapes are added unclipped.
                    var mask = BuildMaskUnion(el, current, ids, gradients, assetName);
                    foreach (var sh in maskBuf)
                        shapes.Add(mask is not null
                            ? sh with { Geometry = new CombinedGeometry(GeometryCombineMode.Intersect, sh.Geometry, mask) }
                            : sh);
                }
                break;
            case "defs":
                break;
            case "use":
            {
                // Accepts both a plain href and the XLink-namespaced one.
                var href = (string?)el.Attribute("href")
                           ?? (string?)el.Attribute(XName.Get("href", "http://www.w3.org/1999/xlink"));
                // Only local "#id" references that exist in the index are followed. Anything else
                // is ignored silently.
                if (href != null && href.StartsWith('#') && ids.TryGetValue(href[1..], out var target))
                {
                    var x = ParseLength((string?)el.Attribute("x"));
                    var y = ParseLength((string?)el.Attribute("y"));
                    var useMatrix = current;
                    // The use element's x/y offset applies before the use transform and its
                    // ancestors.
                    if (x != 0 || y != 0)
                        useMatrix = Matrix.CreateTranslation(x, y) * useMatrix;
                    // The referenced element is walked with the use element's paint as its
                    // inherited context, so the target's own attributes still override it.
                    Walk(target, useMatrix, paint, shapes, ids, gradients, assetName);
                }

                break;
            }
            case "path":
            case "rect":
            case "circle":
            case "ellipse":
            case "polygon":
            case "polyline":
            {
                // Paint at or below 5% effective opacity is treated as invisible. So is a stroke
                // of width 0 or less.
                var fillActive = paint.Fill is not null && !IsNone(paint.Fill)
                    && paint.EffectiveFillOpacity > 0.05;
                var strokeActive = paint.Stroke is not null && !IsNone(paint.Stroke)
                    && paint.StrokeWidth > 0 && paint.EffectiveStrokeOpacity > 0.05;
                // Invisible shapes are skipped before any geometry is built, so they take no part
                // in output or mask unions.
                if (!fillActive && !strokeActive) break;

                var geom = BuildGeometry(el, paint.FillRule);
                if (geom is null) break;
                // A mask attribute on the shape itself is built in the shape's local space
                // (identity). The combined geometry is transformed together in the next step.
                geom = ApplyMask(el, geom, ids, gradients, assetName);

                // The accumulated matrix is attached to the geometry, not applied to its
                // coordinates.
                if (!current.IsIdentity)
                    geom.Transform = new MatrixTransform(current);

                // ParseColor returns null for url(...) paint, so a gradient-filled shape has no
                // FillColor, only a FillBrush.
                var fillSolid = fillActive ? ParseColor(paint.Fill!, paint.EffectiveFillOpacity) : null;
                var strokeSolid = strokeActive ? ParseColor(paint.Stroke!, paint.EffectiveStrokeOpacity) : null;
                // Text carries a TextRun, but these vector shapes leave it unset.
                shapes.Add(new ClientIconShape(geom, fillActive, strokeActive, paint.StrokeWidth)
                {
                    FillColor = fillSolid,
                    StrokeColor = strokeSolid,
                    FillBrush = fillActive ? ResolveBrush(paint.Fill!, fillSolid, gradients,
                        paint.EffectiveFillOpacity) : null,
                    StrokeBrush = strokeActive ? ResolveBrush(paint.Stroke!, strokeSolid, gradients,
                        paint.EffectiveStrokeOpacity) : null,
                });
                break;
            }
            case "text":
                AppendTextShapes(el, current, paint, shapes, gradients);
                break;
        }
    }

    /// <summary>
    /// Builds untransformed geometry from the element's own attributes. Any missing or degenerate
    /// size yields null, so the element is dropped.
    /// </summary>
    private static Geometry? BuildGeometry(XElement el, SweepFillRule fillRule)
    {
        switch (el.Name.LocalName)
        {
            case "path":
            {
                var d = (string?)el.Attribute("d");
                if (string.IsNullOrWhiteSpace(d)) return null;
                // SVG 默认 fill-rule 为 nonzero（Avalonia 的 F0/F1：F0=evenodd，F1=nonzero）
                var fillRuleFlag = fillRule == SweepFillRule.NonZero ? "F1 " : "F0 ";
                // The prefixed string is handed to Avalonia's path-markup parser unchanged, so the
                // d data must be in a syntax that parser accepts.
                return Geometry.Parse(fillRuleFlag + d);
            }
            case "rect":
            {
                var x = ParseLength((string?)el.Attribute("x"));
                var y = ParseLength((string?)el.Attribute("y"));
                var w = ParseLength((string?)el.Attribute("width"));
                var h = ParseLength((string?)el.Attribute("height"));
                // A zero or negative width or height drops the rect.
                if (w <= 0 || h <= 0) return null;
                var rx = ParseLength((string?)el.Attribute("rx"));
                var ry = ParseLength((string?)el.Attribute("ry"));
                // A single radius is reused for both corners: rx="4" alone gives 4 by 4 rounded
                // corners.
                if (rx > 0 && ry <= 0) ry = rx;
                else if (ry > 0 && rx <= 0) rx = ry;
                var rect = new RectangleGeometry(new Rect(x, y, w, h));
                if (rx > 0) rect.RadiusX = rx;
                if (ry > 0) rect.RadiusY = ry;
                return rect;
            }
            case "circle":
            {
                var cx = ParseLength((string?)el.Attribute("cx"));
                var cy = ParseLength((string?)el.Attribute("cy"));
                var r = ParseLength((string?)el.Attribute("r"));
                // The circle becomes an ellipse inscribed in its bounding square. cx=10, cy=10,
                // r=4 gives Rect(6, 6, 8, 8).
                return r > 0 ? new EllipseGeometry(new Rect(cx - r, cy - r, 2 * r, 2 * r)) : null;
            }
            case "ellipse":
            {
                var cx = ParseLength((string?)el.Attribute("cx"));
                var cy = ParseLength((string?)el.Attribute("cy"));
                var rx = ParseLength((string?)el.Attribute("rx"));
                var ry = ParseLength((string?)el.Attribute("ry"));
                return rx > 0 && ry > 0
                    ? new EllipseGeometry(new Rect(cx - rx, cy - ry, 2 * rx, 2 * ry))
                    : null;
            }
            case "polygon":
            case "polyline":
            {
                var pts = SplitNumbers((string?)el.Attribute("points") ?? string.Empty);
                // At least two points (four numbers) are needed.
                if (pts.Length < 4) return null;
                // Polygons close the figure, while polylines stay open.
                var close = el.Name.LocalName == "polygon";
                var sg = new StreamGeometry();
                using (var ctx = sg.Open())
                {
                    ctx.BeginFigure(new Point(pts[0], pts[1]), true);
                    // An odd trailing number is ignored because each step needs an x and a y.
                    for (var i = 2; i + 1 < pts.Length; i += 2)
                        ctx.LineTo(new Point(pts[i], pts[i + 1]), true);
                    ctx.EndFigure(close);
                }

                return sg;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Case-insensitive comparison, so "None" and "NONE" also switch paint off.
    /// </summary>
    private static bool IsNone(string paint) =>
        paint.Equals("none", StringComparison.OrdinalIgnoreCase);

    /// <summary>纯色直接用 solid；渐变 url 从资源表取，若存在则可叠加 Opacity。</summary>
    private static IBrush? ResolveBrush(string paint, Color? solid,
        IReadOnlyDictionary<string, IBrush> gradients, double opacity = 1)
    {
        // Extracts the id between "url(#" and the first ")". "url(#g1)" gives "g1". An unknown id
        // or empty parentheses gives no brush at all.
        if (paint != null && paint.StartsWith("url(#", StringComparison.OrdinalIgnoreCase))
        {
            var end = paint.IndexOf(')', 5);
            var id = end > 5 ? paint[5..end] : null;
            if (id is null || !gradients.TryGetValue(id, out var g)) return null;
            // At full opacity the cached brush from the gradient table is returned as is, shared
            // by every shape using that id.
            if (opacity >= 0.999) return g;
            // Below full opacity a new brush is made with the same geometry and stop collection,
            // and the fade is carried by its Opacity. The cached brush itself is not changed.
            // Brush types other than linear and radial are returned unchanged.
            return g switch
            {
                LinearGradientBrush l => new LinearGradientBrush
                {
                    StartPoint = l.StartPoint, EndPoint = l.EndPoint, GradientStops = l.GradientStops,
                    Opacity = opacity,
                },
                RadialGradientBrush r => new RadialGradientBrush
                {
                    Center = r.Center, GradientOrigin = r.GradientOrigin, RadiusX = r.RadiusX, RadiusY = r.RadiusY,
                    GradientStops = r.GradientStops, Opacity = opacity,
                },
                _ => g,
            };
        }

        // For plain colours, the opacity was already folded into the colour's alpha by ParseColor.
        return solid is { } c ? new SolidColorBrush(c) : null;
    }

    /// <summary>
    /// 将 mask 内几何求并集并与形状 CombinedGeometry.Intersect，只保留 mask 覆盖的部分。
    /// </summary>
    private static Geometry? ApplyMask(XElement el, Geometry geometry,
        IReadOnlyDictionary<string, XElement> ids, IReadOnlyDictionary<string, IBrush> gradients, string assetName)
    {
        // The mask is built in identity space because the caller attaches the shape's transform to
        // the combined result afterwards.
        var mask = BuildMaskUnion(el, Matrix.Identity, ids, gradients, assetName);
        return mask is not null
            ? new CombinedGeometry(GeometryCombineMode.Intersect, geometry, mask)
            : geometry;
    }

    /// <summary>
    /// Only url(#...) references count, matching what BuildMaskUnion can resolve.
    /// </summary>
    private static bool HasMaskRef(XElement el)
    {
        var m = (string?)el.Attribute("mask");
        return m != null && m.StartsWith("url(#", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>把 mask 引用的 &lt;mask&gt; 内全部形状递归求并集，得到 mask 区域几何；若无则返回 null。</summary>
    private static Geometry? BuildMaskUnion(XElement el, Matrix maskSpace,
        IReadOnlyDictionary<string, XElement> ids, IReadOnlyDictionary<string, IBrush> gradients, string assetName)
    {
        // Returns null for a missing attribute, a non-url value or an unknown id, meaning no
        // clipping at all.
        var m = (string?)el.Attribute("mask");
        if (m == null || !m.StartsWith("url(#", StringComparison.OrdinalIgnoreCase)) return null;
        var end = m.IndexOf(')', 5);
        var id = end > 5 ? m[5..end] : null;
        if (id == null || !ids.TryGetValue(id, out var maskEl)) return null;
        var holes = new List<ClientIconShape>();
        // Mask children start from default paint, not the mask element's paint. They go through
        // the same visibility checks as normal shapes, so a child with fill="none" and no stroke
        // adds nothing. Colours and luminance are discarded: only geometry matters.
        foreach (var child in maskEl.Elements())
            Walk(child, maskSpace, PaintContext.Default, holes, ids, gradients, assetName);
        // A mask with no visible shapes is treated like no mask, not like a mask that hides
        // everything.
        if (holes.Count == 0) return null;
        if (holes.Count == 1) return holes[0].Geometry;
        // With the non-zero rule, overlapping mask shapes add to the covered area instead of
        // cancelling each other.
        var group = new GeometryGroup { FillRule = FillRule.NonZero };
        foreach (var h in holes) group.Children.Add(h.Geometry);
        return group;
    }

    private static void AppendTextShapes(XElement textEl, Matrix current, PaintContext paint,
        List<ClientIconShape> shapes, IReadOnlyDictionary<string, IBrush> gradients)
    {
        var fill = paint.Fill;
        // Text is drawn from its fill only, with the same 5% visibility threshold as shapes.
        // Stroke is ignored.
        if (fill is null || IsNone(fill) || paint.EffectiveFillOpacity <= 0.05) return;

        // Font properties are looked up on the element and its XML ancestors, not through
        // PaintContext. Text without font-size anywhere above it is dropped.
        var fontSize = ParseLength(Inherited(textEl, "font-size"));
        if (fontSize <= 0) return;
        var typeface = SvgFonts.Resolve(Inherited(textEl, "font-family"), Inherited(textEl, "font-weight"),
            Inherited(textEl, "font-style"));
        var letterSpacing = ParseLength(Inherited(textEl, "letter-spacing"));
        var solid = ParseColor(fill, paint.EffectiveFillOpacity);
        // The brush and colour are resolved once and shared by every span of this text element.
        var fillBrush = ResolveBrush(fill, solid, gradients, paint.EffectiveFillOpacity);

        // Each span becomes its own shape, so spans are transformed and hit separately.
        foreach (var (x, baseY, chars) in TextSpans(textEl))
        {
            var geometry = BuildTextGeometry(chars, typeface, fontSize, letterSpacing, x, baseY);
            if (geometry is null) continue;
            if (!current.IsIdentity) geometry.Transform = new MatrixTransform(current);
            // Fill on, stroke off with width 0. TextRun keeps the characters and position next to
            // the outline.
            shapes.Add(new ClientIconShape(geometry, true, false, 0)
            {
                FillColor = solid,
                FillBrush = fillBrush,
                TextRun = new ClientIconTextRun(chars, x, baseY, fontSize),
            });
        }
    }

    private static IEnumerable<(double X, double BaseY, string Chars)> TextSpans(XElement textEl)
    {
        // SVG text/tspan 未写 y 时按基线 y=0 处理（与浏览器 SVG 行为一致）
        var baseX = ParseLength((string?)textEl.Attribute("x"));
        // A missing x or y becomes 0 because ParseLength gives 0 for null.
        var baseY = ParseLength((string?)textEl.Attribute("y"));
        // Only direct tspan children count. When any exist, text directly inside the text element
        // outside them is not emitted.
        var tspans = textEl.Elements().Where(e => e.Name.LocalName == "tspan").ToList();
        // Without tspans, the trimmed full text value is one span. Whitespace-only text yields
        // nothing.
        if (tspans.Count == 0)
        {
            var chars = textEl.Value.Trim();
            if (chars.Length > 0) yield return (baseX, baseY, chars);
            yield break;
        }

        foreach (var tspan in tspans)
        {
            var chars = tspan.Value.Trim();
            if (chars.Length == 0) continue;
            // A tspan without its own x or y uses the text element's value, not the end of the
            // previous span.
            var x = tspan.Attribute("x") is { } xa ? ParseLength(xa.Value) : baseX;
            var y = tspan.Attribute("y") is { } ya ? ParseLength(ya.Value) : baseY;
            yield return (x, y, chars);
        }
    }

    /// <summary>
    /// 生成按 letter-spacing 逐字排开的文字轮廓；间距加在每个字符（含末字）之后。
    /// </summary>
    private static Geometry? BuildTextGeometry(string text, Typeface typeface,
        double fontSize, double letterSpacing, double x, double baselineY)
    {
        // Spacing below 0.0001 counts as none, so the whole string is laid out in one call with
        // normal kerning.
        if (Math.Abs(letterSpacing) < 0.0001)
        {
            var ft0 = Format(text, typeface, fontSize);
            // FormattedText geometry is positioned by its top edge. Subtracting Baseline puts the
            // glyph baseline at baselineY. With baseline 20 and ascent 15, the top is drawn at
            // y=5.
            return ft0.BuildGeometry(new Point(x, baselineY - ft0.Baseline));
        }

        var group = new GeometryGroup { FillRule = FillRule.NonZero };
        var cursor = x;
        var i = 0;
        while (i < text.Length)
        {
            // A valid surrogate pair is kept together, so characters outside the Basic
            // Multilingual Plane are not split into broken halves.
            var len = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;
            var ch = text.Substring(i, len);
            i += len;
            var ft = Format(ch, typeface, fontSize);
            // Each character is shaped on its own, so kerning between neighbours is lost in this
            // path.
            var geometry = ft.BuildGeometry(new Point(cursor, baselineY - ft.Baseline));
            if (geometry != null) group.Children.Add(geometry);
            // The advance includes trailing whitespace, so spaces still take width. With spacing 2
            // and "A" 8 wide, the next character starts 10 further on.
            cursor += ft.WidthIncludingTrailingWhitespace + letterSpacing;
        }

        // A string with no glyph outlines, such as only spaces, gives null, and the span is
        // skipped.
        return group.Children.Count > 0 ? group : null;
    }

    /// <summary>
    /// The brush is required by the constructor, but only the outline is used here, so its colour
    /// has no effect.
    /// </summary>
    private static FormattedText Format(string text, Typeface typeface, double fontSize) =>
        new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black);

    /// <summary>
    /// Returns the nearest value on this element or an ancestor, or null when no element up to the
    /// root has it.
    /// </summary>
    private static string? Inherited(XElement el, string name)
    {
        // The walk stops at the document root, whose Parent is null.
        for (var cur = el; cur != null; cur = cur.Parent)
        {
            if (cur.Attribute(name) is { } a) return a.Value;
        }

        return null;
    }

    /// <summary>
    /// Named and hex colours are parsed by Avalonia's Color.TryParse. Paint that cannot be parsed,
    /// including url(...), yields null.
    /// </summary>
    private static Color? ParseColor(string paint, double opacity)
    {
        if (paint is null || IsNone(paint)) return null;
        if (!Color.TryParse(paint, out var c)) return null;
        // The colour's own alpha is scaled by the opacity, then rounded. Black at 0.5 gives 127.5,
        // which rounds to even: 128.
        return Color.FromArgb((byte)Math.Round(Math.Clamp(c.A * Math.Clamp(opacity, 0, 1), 0, 255)),
            c.R, c.G, c.B);
    }

    /// <summary>
    /// Reads a list of transform functions in order. Each new one is multiplied in front, so the
    /// rightmost applies to points first. "translate(10) scale(2)" maps x=1 to 12.
    /// </summary>
    private static Matrix ParseTransform(string transform)
    {
        var result = Matrix.Identity;
        var i = 0;
        while (i < transform.Length)
        {
            while (i < transform.Length && !char.IsLetter(transform[i])) i++;
            // Leading separators and other non-letters are skipped until a function name starts.
            var nameStart = i;
            while (i < transform.Length && char.IsLetter(transform[i])) i++;
            // Stops when text ends inside or right after a name, as with trailing letters and no
            // parentheses.
            if (i >= transform.Length) break;
            var name = transform[nameStart..i];
            var parenOpen = transform.IndexOf('(', i);
            var parenClose = parenOpen >= 0 ? transform.IndexOf(')', parenOpen) : -1;
            // An unclosed function ends parsing. Transforms read so far are kept.
            if (parenOpen < 0 || parenClose < 0) break;

            // Arguments use the same number splitter as points, so commas, spaces and joined signs
            // all work.
            var args = SplitNumbers(transform[(parenOpen + 1)..parenClose]);
            i = parenClose + 1;

            result = BuildTransformMatrix(name, args) * result;
        }

        return result;
    }

    /// <summary>
    /// Missing translate arguments are 0. Scale with one argument is uniform. Rotation is in
    /// degrees; with a centre it moves the centre to the origin, rotates, then moves back. Matrix
    /// needs exactly six values. Anything else, including skewX, skewY and a too-short matrix,
    /// becomes identity.
    /// </summary>
    private static Matrix BuildTransformMatrix(string name, double[] a) => name switch
    {
        "translate" => Matrix.CreateTranslation(a.Length > 0 ? a[0] : 0, a.Length > 1 ? a[1] : 0),
        "scale" => Matrix.CreateScale(a.Length > 0 ? a[0] : 1, a.Length > 1 ? a[1] : (a.Length > 0 ? a[0] : 1)),
        "matrix" when a.Length == 6 => new Matrix(a[0], a[1], a[2], a[3], a[4], a[5]),
        "rotate" when a.Length >= 3 =>
            Matrix.CreateTranslation(-a[1], -a[2]) * Matrix.CreateRotation(a[0] * Math.PI / 180.0) *
            Matrix.CreateTranslation(a[1], a[2]),
        "rotate" when a.Length >= 1 => Matrix.CreateRotation(a[0] * Math.PI / 180.0),
        _ => Matrix.Identity,
    };

    private static double ParseLength(string? value)
    {
        // Blank or null text gives 0, which callers use as "absent".
        if (string.IsNullOrWhiteSpace(value)) return 0;
        var span = value.AsSpan().Trim();
        // Trailing letters and percent signs are stripped without conversion: "1.5px" gives 1.5,
        // and "50%" gives 50.
        var end = span.Length;
        while (end > 0 && (char.IsLetter(span[end - 1]) || span[end - 1] == '%')) end--;
        span = span[..end];
        // Anything still unparseable, such as "abc" stripped to nothing, becomes 0.
        return double.TryParse(span, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>按空白/逗号拆分标量列表；兼容连号数字（如 1e+2/0-.5 在 SVG 中的常见写法）。</summary>
    private static double[] SplitNumbers(string s)
    {
        // Scans by hand instead of splitting, because SVG allows numbers with no separator between
        // them.
        var result = new List<double>();
        var i = 0;
        var length = s.Length;
        while (i < length)
        {
            while (i < length && (char.IsWhiteSpace(s[i]) || s[i] == ',')) i++;
            if (i >= length) break;
            var start = i;
            // A sign can only start a number. So "0-.5" splits at the minus into 0 and -0.5.
            if (s[i] == '+' || s[i] == '-') i++;
            // Only one decimal point per number, so "1.5.5" reads as 1.5 and 0.5.
            var seenDot = false;
            while (i < length && (char.IsDigit(s[i]) || (s[i] == '.' && !seenDot)))
            {
                if (s[i] == '.') seenDot = true;
                i++;
            }
            // An exponent with an optional sign is part of the number: "1e+2" gives 100.
            if (i < length && (s[i] == 'e' || s[i] == 'E'))
            {
                i++;
                if (i < length && (s[i] == '+' || s[i] == '-')) i++;
                while (i < length && char.IsDigit(s[i])) i++;
            }

            // If the text was consumed but does not parse, such as a lone "-", nothing is added
            // and the scan goes on after it. An unexpected character is skipped one at a time,
            // which avoids an endless loop.
            if (i > start && double.TryParse(s.AsSpan(start, i - start), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var v))
                result.Add(v);
            else if (i == start) i++;
        }

        return result.ToArray();
    }
}
