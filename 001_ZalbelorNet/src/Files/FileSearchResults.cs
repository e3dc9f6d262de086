/*
 * Sorts file items locally by a requested field and direction. SortItems copies the input into a
 * list and sorts it with one comparison: folders first when requested, then name, size or a chosen
 * timestamp, then natural name and ordinal id as tiebreaks. Time picks the timestamp for a field.
 */
using Zalbelor.Net.Support;

namespace Zalbelor.Net.Files;

/// <summary>Completed file-search results.</summary>
/// <param name="Items">Returned items in sorted order.</param>
/// <param name="TotalCount">Server-reported total matching count.</param>
public sealed record FileSearchResults(IReadOnlyList<FileItem> Items, int TotalCount)
{
    /// <summary>Maximum number of search records.</summary>
    public const int MaximumRecords = 10_000;

    /// <summary>Return items sorted locally.</summary>
    public static List<FileItem> SortItems(IEnumerable<FileItem> items, FileSort sort, bool folderFirst)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(sort);

        // Sorting a copy leaves the caller's sequence untouched, and the id tiebreak makes the
        // unstable List.Sort deterministic.
        var sorted = items.ToList();
        sorted.Sort((left, right) =>
        {
            // Folders precede files in both directions, since this returns before the Ascending
            // negation.
            if (folderFirst && left.IsFolder != right.IsFolder)
            {
                return left.IsFolder ? -1 : 1;
            }

            int comparison;
            if (sort.SortField == FileSort.Field.Name)
            {
                comparison = NaturalStringComparer.Default.Compare(left.Name, right.Name);
            }
            else if (sort.SortField == FileSort.Field.Size)
            {
                comparison = left.Size.CompareTo(right.Size);
            }
            else
            {
                var leftTime = Time(left, sort.SortField);
                var rightTime = Time(right, sort.SortField);
                // An item with no timestamp sorts after a dated one in both directions.
                if (leftTime is null != (rightTime is null))
                {
                    return leftTime is null ? 1 : -1;
                }

                comparison = Nullable.Compare(leftTime, rightTime);
            }

            if (comparison != 0)
            {
                return sort.Ascending ? comparison : -comparison;
            }

            // Natural name, then ordinal id, breaks ties, and neither is reversed by Ascending.
            comparison = NaturalStringComparer.Default.Compare(left.Name, right.Name);
            return comparison == 0
                ? StringComparer.Ordinal.Compare(left.Id, right.Id)
                : comparison;
        });
        return sorted;
    }

    /// <summary>
    /// Fields with no timestamp mapping give null for both items, so they reach the tiebreak.
    /// </summary>
    private static DateTime? Time(FileItem item, FileSort.Field field) =>
        field switch
        {
            FileSort.Field.CreateTime => item.CreateTime,
            FileSort.Field.UpdateTime => item.UpdateTime,
            FileSort.Field.OpenTime => item.OpenTime,
            FileSort.Field.StarTime => item.StarTime,
            _ => null
        };
}
