/*
 * Maps each ListenFileSort member to the sort key string the API expects; any other value, such as
 * an undefined integer cast to the enum, throws ArgumentOutOfRangeException.
 */
namespace Zalbelor.Net.Listen;

public static class ListenFileSortExtensions
{
    public static string ToApiValue(this ListenFileSort sort)
        => sort switch
        {
            ListenFileSort.UploadTime => "user_ptime",
            ListenFileSort.FileName => "file_name",
            ListenFileSort.FileSize => "file_size",
            ListenFileSort.RelatedTime => "created_time",
            ListenFileSort.Custom => "custom_sort",
            _ => throw new ArgumentOutOfRangeException(nameof(sort), sort, null)
        };
}
