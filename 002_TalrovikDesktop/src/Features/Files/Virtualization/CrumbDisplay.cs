/*
 * A closed union of breadcrumb display items: one node flagged root or current, or an ellipsis
 * holding collapsed nodes and their ids.
 */
using System.Collections.Generic;

namespace Talrovik.Desktop.Features.Files.Virtualization;

public abstract record CrumbDisplay
{
    private CrumbDisplay() { }

    public sealed record Node(BreadcrumbNode Value, bool IsRoot, bool IsCurrent) : CrumbDisplay;
    public sealed record Ellipsis(IReadOnlyList<string> CollapsedIds, IReadOnlyList<BreadcrumbNode> CollapsedNodes) : CrumbDisplay;
}
