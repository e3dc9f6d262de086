using Avalonia.Controls;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.FamilyShare;

/// <summary>Small shared pieces of the share pages.</summary>
internal static class ShareClientUi
{
    /// <summary>The small loading spinner; an empty panel while loading indicators are suppressed.</summary>
    public static Control BuildLoadingSpinner(bool suppressed) => suppressed ? new Panel() : LoadingSpinner.Small();
}
