/*
 * Works out which breadcrumb nodes to show when the measured widths exceed the available width.
 * The root and current nodes are always kept. Middle nodes that fit are kept starting from the one
 * nearest the current node. Everything before the first middle node that does not fit collapses
 * into a single ellipsis entry that carries the hidden nodes and their ids.
 */
namespace Talrovik.Desktop.Features.Files.Virtualization;

/// <summary>
/// 面包屑折叠边界：当总测量宽度 > 可用宽度时，中间节点折叠到 ellipsis（截断省略号）。
/// 头（根）与尾（当前目录）永远不折叠。
/// </summary>
public static class BreadcrumbFold
{
    /// <param name="nodes">面包屑节点，nodes[0] = 根 / nodes[^1] = 当前目录。</param>
    /// <param name="availableWidth">水平可用宽度（如容器 ActualWidth - padding）。</param>
    /// <param name="ellipsisWidth">省略号节点占宽。</param>
    /// <returns>折叠后的渲染序列，按显示顺序排列（Root → Ellipsis? → Tail）。</returns>
    /// <remarks>纯函数。</remarks>
    public static IReadOnlyList<CrumbDisplay> Calculate(
        IReadOnlyList<BreadcrumbNode> nodes, double availableWidth, double ellipsisWidth)
    {
        if (nodes.Count == 0) return Array.Empty<CrumbDisplay>();

        var head = nodes[0];
        // A lone node is both root and current.
        if (nodes.Count == 1)
            return [new CrumbDisplay.Node(head, IsRoot: true, IsCurrent: true)];

        var tail = nodes[^1];
        // 收集中间节点（Root 与 last 之间）
        var middle = new List<BreadcrumbNode>();
        for (var i = 1; i < nodes.Count - 1; i++) middle.Add(nodes[i]);

        var total = 0.0;
        foreach (var n in nodes) total += n.MeasuredWidth;

        // 够宽直接全展
        if (total <= availableWidth)
        {
            var full = new List<CrumbDisplay>((nodes.Count));
            full.Add(new CrumbDisplay.Node(head, IsRoot: true, IsCurrent: false));
            foreach (var m in middle) full.Add(new CrumbDisplay.Node(m, IsRoot: false, IsCurrent: false));
            full.Add(new CrumbDisplay.Node(tail, IsRoot: false, IsCurrent: true));
            return full;
        }

        // The ellipsis width is reserved only when folding. With available 300, head 60, tail 80
        // and ellipsis 20, this leaves 140 for middle nodes; a negative result hides every middle
        // node.
        var remaining = availableWidth - head.MeasuredWidth - tail.MeasuredWidth - ellipsisWidth;
        var visible = new List<BreadcrumbNode>();
        var hidden = new List<BreadcrumbNode>();

        // 从中间节点尾部向首部遍历，塞入可用空间；一旦有节点放不下，更靠前的全部折叠。
        for (var i = middle.Count - 1; i >= 0; i--)
        {
            var n = middle[i];
            // Once one node is hidden, every earlier node is hidden too, even a narrower one. With
            // middle widths [50, 70, 60] and 140 remaining, 60 and then 70 fit, leaving 10, so 50
            // collapses.
            if (hidden.Count == 0 && n.MeasuredWidth <= remaining)
            {
                visible.Insert(0, n);
                remaining -= n.MeasuredWidth;
            }
            else
            {
                hidden.Insert(0, n);
            }
        }

        var res = new List<CrumbDisplay> { new CrumbDisplay.Node(head, IsRoot: true, IsCurrent: false) };
        // With exactly two nodes the middle is empty, so an overflowing path shows just the root
        // and the tail with no ellipsis.
        if (hidden.Count > 0)
            res.Add(new CrumbDisplay.Ellipsis([.. hidden.Select(n => n.Id)], hidden));
        foreach (var v in visible)
            res.Add(new CrumbDisplay.Node(v, IsRoot: false, IsCurrent: false));
        res.Add(new CrumbDisplay.Node(tail, IsRoot: false, IsCurrent: true));
        return res;
    }
}

/// <summary>
/// 面包屑节点测量输入（Avalonia 无关）。<see cref="BreadcrumbFold"/> 仅按 <see cref="MeasuredWidth"/>
/// 折叠。
/// </summary>
public readonly record struct BreadcrumbNode(string Id, string Name, double MeasuredWidth);
