/*
 * Names eleven shelf icons: five carry the Videoshelf prefix, six are general.
 */
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.UI;

public enum ShelfIconAsset
{
    EditCategory,
    FileRating,
    LinkDetail,
    List,
    Rename,
    Share,
    VideoshelfAddVideo,
    VideoshelfCreateCollection,
    VideoshelfSequenceNumber,
    VideoshelfSort,
    VideoshelfUncollect
}
