/*
 * Chooses between list and grid display for shares.
 */
namespace Talrovik.Desktop.Features.Share;

public enum ShareViewMode
{
    List,
    Grid,
}
