/*
 * Three icon choices for membership guides: diamond, space, download.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Talrovik.Desktop.UI;

public enum MembershipGuideIcon
{
    Diamond,
    Space,
    Download
}
