/*
 * Pairs a folder id with its name, compared by value.
 */
namespace Talrovik.Desktop.Features.Files;

public sealed record ShortcutFolder(string Id, string Name);
