/*
 * Describes a watched file and converts it to a FileItem for general file views; Id simply mirrors
 * FileId, and DurationText formats PlayLong through WatchItem.
 */
namespace Zalbelor.Net.Watch;
using Zalbelor.Net.Files;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;

public sealed record WatchFile(string FileId, string FileName, string PickCode, long FileSize, int FileType, bool IsMark, DateTime? CreatedTime, DateTime? UploadTime, string Sha1, bool IsVideo, int? VideoDefinition, int Sort, long PlayLong, Uri? CoverUrl = null)
{
    public string Id => FileId;

    public string DurationText => WatchItem.FormatDuration(PlayLong);

    public FileItem AsFileItem
    {
        get
        {
            string ext = WatchItem.DeriveExt(FileName);
            // Each read builds a new FileItem with an empty ParentId and an Ext taken from the
            // name; a PlayLong of zero or less gives a null PlayDuration, while a positive one
            // such as 125 is cast to int 125.
            return new FileItem
            {
                Id = FileId, ParentId = "", Name = FileName, IsFolder = false,
                Size = FileSize, ModifiedTime = UploadTime, Ext = ext, Sha1 = Sha1,
                PickCode = PickCode, IsStarred = IsMark,
                PlayDuration = PlayLong > 0 ? (int)PlayLong : null,
                VideoDefinition = VideoDefinition,
                ThumbUrl = CoverUrl
            };
        }
    }
}
