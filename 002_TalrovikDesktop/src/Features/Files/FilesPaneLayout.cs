/*
 * Names twelve pane arrangements. The members take the default values 0 to 11 in declared order,
 * so reordering them changes those values.
 */
namespace Talrovik.Desktop.Features.Files;

public enum FilesPaneLayout
{
    OnePane,
    Columns2,
    Rows2,
    Quad,
    LeadingOneTrailingTwo,
    LeadingTwoTrailingOne,
    TopOneBottomTwo,
    TopTwoBottomOne,
    Rows3,
    Columns3,
    Columns4,
    Rows4,
}
