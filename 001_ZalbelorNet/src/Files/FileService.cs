/*
 * Declares the private JSON shapes that FileService deserializes replies into: a name-reset reply,
 * two history replies and a receive-list payload. Each reply record pairs a state flag with an
 * error or message field and a data member, and the partial records get a deconstructor and a
 * constructor here.
 */
namespace Zalbelor.Net.Files;

using System.Text.Json.Serialization;
using ReceiveListItem = ReceiveEntry;

using Zalbelor.Net.Networking.Json;

public sealed partial class FileService {
    private sealed partial record ResetNamesItem {
        /// <summary>
        /// Lets callers write var (id, name) = item, which yields the id and then the file name.
        /// </summary>
        public void Deconstruct(out FlexibleString FileId, out string FileName) {
            FileId = this.FileId;
            FileName = this.FileName;
        }
    }

    /// <summary>
    /// Reports failure through error and errno instead of the code and message fields that the
    /// history replies use.
    /// </summary>
    private sealed record ResetNamesResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error")] string Error,
        [property: JsonPropertyName("errno")] FlexibleInt? Errno,
        [property: JsonPropertyName("data")] IReadOnlyList<ResetNamesItem> Data
    );

    /// <summary>
    /// The property: target puts each JSON name on the generated property, which is where
    /// System.Text.Json reads it.
    /// </summary>
    private sealed record HistoryItem(
        [property: JsonPropertyName("file_id")] FlexibleString FileId,
        [property: JsonPropertyName("file_name")] string FileName,
        [property: JsonPropertyName("file_old_name")] string FileOldName,
        [property: JsonPropertyName("file_category")] FlexibleString? FileCategory,
        [property: JsonPropertyName("file_ico")] string FileIco,
        [property: JsonPropertyName("create_time")] FlexibleString? CreateTime
    );

    private sealed record HistoryData([property: JsonPropertyName("total")] FlexibleInt? Total, [property: JsonPropertyName("list")] IReadOnlyList<HistoryItem> List);

    private sealed record HistoryResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("code")] FlexibleInt? Code,
        [property: JsonPropertyName("message")] string Message,
        [property: JsonPropertyName("data")] HistoryData Data
    );

    private sealed record HistoryListData(
        [property: JsonPropertyName("total")] FlexibleInt? Total,
        [property: JsonPropertyName("list")] IReadOnlyList<HistoryEntry> List
    );

    /// <summary>
    /// Unlike HistoryResponse, this reply types Code as a plain nullable int, and its list holds
    /// HistoryEntry values, not HistoryItem.
    /// </summary>
    private sealed record HistoryListResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("code")] int? Code,
        [property: JsonPropertyName("message")] string Message,
        [property: JsonPropertyName("data")] HistoryListData Data
    );

    private sealed partial record ReceiveListData {
        /// <summary>
        /// The parameter names match the properties they set, so System.Text.Json can bind JSON
        /// members through this constructor.
        /// </summary>
        public ReceiveListData(FlexibleInt? Total, IReadOnlyList<ReceiveListItem> List) {
            this.Total = Total;
            this.List = List;
        }

        [JsonPropertyName("total")]
        public FlexibleInt? Total { get; init; }
    }
}
