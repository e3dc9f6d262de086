/*
 * Enumerates the share screen's type filter tabs, its list or grid view modes, and the manage
 * sheet's tabs.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.FamilyShare;

public enum ShareTypeTab { All, Others, Mine }
public enum ShareViewMode { List, Grid }
public enum ShareManageTab { Members, Activity }
