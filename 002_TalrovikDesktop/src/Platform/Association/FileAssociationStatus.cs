/*
 * Four states a file association check can report, including platform unsupported.
 */
namespace Talrovik.Desktop.Platform.Association;

public enum FileAssociationStatus
{
    Unsupported,
    NotDefault,
    Default,
    OverriddenByOtherApp
}
