/*
 * Holds the upload screen's layout numbers: header fields, dashed drop zone, progress width and
 * log list, plus one string naming the monospace fonts.
 */
namespace Talrovik.Desktop.Features.Upload;

public static class UploadMetrics
{
    public const double HeaderPadding = 12;
    public const double HeaderSpacing = 10;
    public const double HeaderFieldSpacing = 4;
    public const double HeaderFieldLabelFontSize = 11;
    public const double TargetDirFieldWidth = 140;
    public const double DropZoneHeight = 160;
    public const double DropZoneMargin = 16;
    public const double DropZoneCornerRadius = 12;
    public const double DropZoneStrokeThickness = 2;
    public const double DropZoneDashLength = 8;
    public const double DropZoneStackSpacing = 10;
    public const double DropIconSize = 40;
    public const double ProgressWidth = 240;
    public const double DropZoneTextFontSize = 13;
    public const double LogListPadding = 12;
    public const double LogRowSpacing = 4;
    public const double LogRowSpacingInline = 8;
    public const double LogTimeFontSize = 11;
    public const double LogTextFontSize = 12;
    /// <summary>
    /// A comma-separated fallback list: the first family found on the system is used, ending with
    /// the generic monospace family.
    /// </summary>
    public const string MonospaceFontFamily = "Consolas, Menlo, monospace";
}
