/*
 * Converts between a small Markdown dialect and the HTML shown in an editor, in both directions.
 * MdToHtml works line by line: it groups consecutive list lines into one ul or ol, wraps other
 * lines in div, and uses InlineMd to escape stray '&' and '<' before turning bold, italic, strike
 * and link markers into tags. HtmlToMd goes back: ParseNodes builds a loose tree and decodes
 * entities in text, and Render walks that tree, mapping known tags to Markdown markers while
 * keeping <u> and colored <span> as raw HTML. InlineMd lets those two tags through unescaped, so
 * they survive a round trip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Talrovik.Desktop.Features.Files;

internal static partial class RemarkMarkdown
{
    /// <summary>
    /// Tags are matched with a word boundary after the name, so "&lt;bold" does not count but
    /// "&lt;b&gt;" and "&lt;/DIV" do.
    /// </summary>
    internal static bool LooksHtml(string s) =>
        !string.IsNullOrEmpty(s) && LooksHtmlRegex().IsMatch(s);

    // ---- Markdown -> HTML (editor display) --------------------------------

    private static string InlineMd(string text)
    {
        // Ampersands are escaped before '<'; the other order would turn the new "&lt;" into
        // "&amp;lt;".
        var t = BareAmpersandRegex().Replace(text, "&amp;");
        t = LiteralLessThanRegex().Replace(t, "&lt;");
        t = BoldRegex().Replace(t, "<b>$1</b>");
        // Group 1 keeps the character before the '*', so "x *y*" becomes "x <i>y</i>".
        t = ItalicRegex().Replace(t, "$1<i>$2</i>");
        t = StrikeRegex().Replace(t, "<s>$1</s>");
        t = LinkRegex().Replace(t, "<a href=\"$2\">$1</a>");
        return t;
    }

    /// <summary>
    /// Each input line yields exactly one element: an li inside the open list, an hr, an empty div
    /// holding a br, or a div.
    /// </summary>
    internal static string MdToHtml(string md)
    {
        if (string.IsNullOrEmpty(md)) return "";
        var html = new StringBuilder();
        // Holds the tag of the list that is currently open, or null when none is open.
        string? list = null;

        void OpenList(string kind)
        {
            // Consecutive "- a" and "- b" lines share one <ul>, while "- a" followed by "1. b"
            // closes the ul and opens an ol.
            if (list == kind) return;
            CloseList();
            html.Append('<').Append(kind).Append('>');
            list = kind;
        }

        void CloseList()
        {
            if (list == null) return;
            html.Append("</").Append(list).Append('>');
            list = null;
        }

        // CRLF and lone CR are turned into LF first, so each line break splits exactly once.
        foreach (var raw in md.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n'))
        {
            var ol = OrderedItemRegex().Match(raw);
            var ul = UnorderedItemRegex().Match(raw);
            // The unordered test runs first, so a line matching both patterns becomes a ul item.
            if (ul.Success)
            {
                OpenList("ul");
                html.Append("<li>").Append(InlineMd(ul.Groups[1].Value)).Append("</li>");
            }
            else if (ol.Success)
            {
                OpenList("ol");
                html.Append("<li>").Append(InlineMd(ol.Groups[1].Value)).Append("</li>");
            }
            else
            {
                CloseList();
                var trimmed = raw.Trim();
                if (trimmed == "---") html.Append("<hr>");
                else if (trimmed.Length == 0) html.Append("<div><br></div>");
                else html.Append("<div>").Append(InlineMd(raw)).Append("</div>");
            }
        }

        // Closes a list that is still open at the end of the input.
        CloseList();
        return html.ToString();
    }

    // ---- HTML -> Markdown (reading back out of the editor) ----------------

    internal static string HtmlToMd(string html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        return Render(ParseNodes(html));
    }

    /// <summary>
    /// A text node has a null Tag and holds decoded text, while an element node keeps its raw
    /// attribute string after the tag name.
    /// </summary>
    private sealed class Node
    {
        public string? Tag { get; init; }                // null => text node
        public string Attributes { get; init; } = "";
        public string Text { get; init; } = "";
        public List<Node> Children { get; } = new();
    }

    /// <summary>
    /// Void tags are never pushed onto the stack, so text after them is not nested inside them.
    /// </summary>
    private static readonly HashSet<string> VoidTags =
        new(StringComparer.OrdinalIgnoreCase) { "br", "hr", "img", "input", "meta", "link" };

    // A relaxed HTML -> tree parser: tags are not validated against HTML
    // parsing rules, and close tags without a matching open tag are ignored.
    private static List<Node> ParseNodes(string html)
    {
        // The root has a null Tag, so no close tag can match it, and the stack.Count > 1 checks
        // keep it from being popped.
        var root = new Node();
        var stack = new Stack<Node>();
        stack.Push(root);
        int i = 0;
        var text = new StringBuilder();

        void FlushText()
        {
            if (text.Length == 0) return;
            stack.Peek().Children.Add(new Node { Text = DecodeEntities(text.ToString()) });
            text.Clear();
        }

        while (i < html.Length)
        {
            if (html[i] != '<') { text.Append(html[i]); i++; continue; }
            var close = html.IndexOf('>', i);
            // A '<' with no later '>' ends parsing; text from that '<' onward is dropped.
            if (close < 0) break;
            var tag = html.Substring(i + 1, close - i - 1).Trim();
            i = close + 1;
            // These are skipped without flushing, so text on both sides of a comment joins into
            // one text node.
            if (tag.StartsWith('!') || tag.StartsWith('?')) continue; // comments, doctype

            FlushText();
            if (tag.StartsWith('/'))
            {
                // Close tag: unwind to the matching open tag (if there is one).
                var name = tag.Substring(1).Trim();
                // An unmatched close tag is ignored; a matched one also pops any unclosed inner
                // tags, so "<b><i>x</b>" closes both.
                if (stack.Any(n => string.Equals(n.Tag, name, StringComparison.OrdinalIgnoreCase)))
                {
                    while (stack.Count > 1 && !string.Equals(stack.Peek().Tag, name, StringComparison.OrdinalIgnoreCase))
                        stack.Pop();
                    if (stack.Count > 1) stack.Pop();
                }
                continue;
            }

            bool selfClosing = tag.EndsWith('/');
            // "<br/>" becomes "br" here and is not pushed.
            if (selfClosing) tag = tag[..^1].Trim();
            var space = tag.IndexOfAny(new[] { ' ', '\t', '\n', '\r' });
            // Names are lowercased so Render's case labels match.
            var tagName = (space < 0 ? tag : tag.Substring(0, space)).ToLowerInvariant();
            var attrs = space < 0 ? "" : tag.Substring(space + 1);
            var node = new Node { Tag = tagName, Attributes = attrs };
            stack.Peek().Children.Add(node);
            if (!selfClosing && !VoidTags.Contains(tagName)) stack.Push(node);
        }

        FlushText();
        return root.Children;
    }

    /// <summary>
    /// "&amp;amp;" is decoded last, so "&amp;amp;lt;" becomes "&amp;lt;" and not "&lt;".
    /// </summary>
    private static string DecodeEntities(string s) => s
        .Replace("&nbsp;", " ", StringComparison.OrdinalIgnoreCase)
        .Replace("&quot;", "\"", StringComparison.OrdinalIgnoreCase)
        .Replace("&#39;", "'", StringComparison.Ordinal)
        .Replace("&apos;", "'", StringComparison.OrdinalIgnoreCase)
        .Replace("&lt;", "<", StringComparison.OrdinalIgnoreCase)
        .Replace("&gt;", ">", StringComparison.OrdinalIgnoreCase)
        .Replace("&amp;", "&", StringComparison.OrdinalIgnoreCase);

    private static string Render(List<Node> nodes)
    {
        var sb = new StringBuilder();
        foreach (var n in nodes)
        {
            if (n.Tag == null) { sb.Append(n.Text); continue; }
            var inner = Render(n.Children);
            switch (n.Tag)
            {
                case "strong":
                case "b":
                    // Empty or whitespace-only content gets no markers, so "<b> </b>" yields " "
                    // rather than "** **".
                    sb.Append(inner.Trim().Length > 0 ? "**" + inner + "**" : inner); break;
                case "em":
                case "i":
                    sb.Append(inner.Trim().Length > 0 ? "*" + inner + "*" : inner); break;
                case "u":
                    sb.Append("<u>").Append(inner).Append("</u>"); break;
                case "strike":
                case "del":
                case "s":
                    sb.Append(inner.Trim().Length > 0 ? "~~" + inner + "~~" : inner); break;
                case "a":
                    // A missing href gives "[text]()". The value stays entity-encoded, which
                    // BareAmpersandRegex leaves alone on the way back.
                    sb.Append('[').Append(inner).Append("](").Append(Attribute(n, "href") ?? "").Append(')');
                    break;
                case "br":
                    sb.Append('\n'); break;
                case "hr":
                    sb.Append("\n---\n"); break;
                case "ul":
                    // Only direct li children are written, each trimmed onto its own line; other
                    // children of the ul are dropped.
                    foreach (var li in DirectItems(n))
                        sb.Append("- ").Append(Render(li.Children).Trim()).Append('\n');
                    break;
                case "ol":
                    // Numbering restarts at 1 for each list, so "3. a" and "7. b" come back as "1.
                    // a" and "2. b".
                    int idx = 1;
                    foreach (var li in DirectItems(n))
                    {
                        sb.Append(idx.ToString(CultureInfo.InvariantCulture)).Append(". ").Append(Render(li.Children).Trim()).Append('\n');
                        idx++;
                    }
                    break;
                case "li":
                    sb.Append(inner); break;
                case "div":
                case "p":
                    sb.Append(inner);
                    // Adds a newline only when one is missing, so "<div>a</div><div>b</div>" gives
                    // "a\nb\n".
                    if (!inner.EndsWith('\n')) sb.Append('\n');
                    break;
                case "span":
                case "font":
                {
                    // Only color/background styling is kept.
                    var style = Attribute(n, "style") ?? "";
                    var color = Attribute(n, "color");
                    // A font color becomes a CSS prefix, so <font color="red"> yields <span
                    // style="color:red;">.
                    if (color != null && color.Length > 0) style = "color:" + color + ";" + style;
                    // The style is kept when it contains "color" or "background" anywhere;
                    // otherwise only the content remains.
                    sb.Append(ColorStyleRegex().IsMatch(style) ? "<span style=\"" + style + "\">" + inner + "</span>" : inner);
                    break;
                }
                default:
                    // Unknown tags collapse to their rendered content.
                    sb.Append(inner);
                    break;
            }
        }

        return sb.ToString();
    }

    private static List<Node> DirectItems(Node list) =>
        list.Children.Where(c => c.Tag == "li").ToList();

    private static string? Attribute(Node node, string name)
    {
        // Matches a double-quoted, single-quoted or bare value with a one-second timeout and
        // returns whichever of the three groups matched.
        var m = Regex.Match(node.Attributes, name + "\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)'|([^\\s>]+))",
            RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
        if (!m.Success) return null;
        foreach (Group g in new[] { m.Groups[1], m.Groups[2], m.Groups[3] })
            if (g.Success) return g.Value;
        return null;
    }

    [GeneratedRegex(@"<\/?(div|p|span|b|strong|i|em|u|s|strike|del|a|ul|ol|li|br|hr|font|h[1-6]|table|tr|td|img)\b", RegexOptions.IgnoreCase)]
    private static partial Regex LooksHtmlRegex();

    [GeneratedRegex(@"\*\*([^*]+)\*\*")]
    private static partial Regex BoldRegex();

    [GeneratedRegex(@"(^|[^*])\*([^*\n]+)\*")]
    private static partial Regex ItalicRegex();

    [GeneratedRegex(@"~~([^~]+)~~")]
    private static partial Regex StrikeRegex();

    [GeneratedRegex(@"\[([^\]]+)\]\(([^)]+)\)")]
    private static partial Regex LinkRegex();

    /// <summary>
    /// Leading whitespace is allowed, but whitespace must follow the marker, so "1.x" is not an
    /// item; group 1 is the item text.
    /// </summary>
    [GeneratedRegex(@"^\s*\d+\.\s+(.*)")]
    private static partial Regex OrderedItemRegex();

    /// <summary>
    /// "* item" is a list item, but "*word*" is not, because a space must follow the marker.
    /// </summary>
    [GeneratedRegex(@"^\s*[-*]\s+(.*)")]
    private static partial Regex UnorderedItemRegex();

    [GeneratedRegex(@"color|background", RegexOptions.IgnoreCase)]
    private static partial Regex ColorStyleRegex();

    // A '&' that does not start an entity; attribute values kept in Markdown (href, span style)
    // are still entity-encoded, and escaping them again would grow on every save.
    [GeneratedRegex(@"&(?!(?:[A-Za-z][A-Za-z0-9]*|#[0-9]+|#[xX][0-9A-Fa-f]+);)")]
    private static partial Regex BareAmpersandRegex();

    // A '<' that does not start one of the tags kept in Markdown (<u>, <span>).
    [GeneratedRegex(@"<(?!/?(?:u|span)\b)", RegexOptions.IgnoreCase)]
    private static partial Regex LiteralLessThanRegex();
}
