/*
 * Immutable display data for one account, with a flag marking the current one.
 */
namespace Talrovik.Desktop.Features.Settings;

public sealed record SwitchAccountRow(
    long UserId,
    string Name,
    Uri? AvatarUrl,
    string VipName,
    bool IsCurrent,
    string Subtitle);
