using CommunityToolkit.Mvvm.Messaging;

namespace Talrovik.Desktop;

/// <summary>
/// Sent when an extract task finishes; carries the archive's file name.
/// </summary>
public sealed record ExtractTaskCompletedMessage(string DirId, string FileName);
/// <summary>
/// Sent when a family share folder changes.
/// </summary>
public sealed record FamilyShareDirectoryChangedMessage(string DirId);
/// <summary>
/// Sent after the interface language changes; carries the new language code.
/// </summary>
public sealed record AppLanguageChangedMessage(string LanguageCode);
/// <summary>
/// Sent after the current account signs out and its session state is cleared.
/// </summary>
public sealed record UserDidLogoutMessage;
