/*
 * Builds the label for a subtitle track: language names found in the language tag and then the
 * title are joined with " / " without repeats. Failing that, titles such as "sub2" or "字幕 1"
 * become the text L.T returns for "其他", and other titles pass through trimmed.
 */
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

internal static class SubtitleTrackLabel
{
    internal static string DisplayName(string? title, string? language = null)
    {
        var raw = (title ?? "").Trim();
        var names = new List<string>();
        foreach (var source in new[] { language ?? "", raw })
            foreach (var name in VideoLanguageCatalog.Names(source))
                if (!names.Contains(name, StringComparer.Ordinal))
                    names.Add(name);
        if (names.Count > 0)
            return string.Join(" / ", names);
        return IsPlaceholderTitle(raw) ? L.T("其他") : raw;
    }

    private static bool IsPlaceholderTitle(string value)
    {
        var compact = value.Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant();
        foreach (var prefix in new[] { "字幕", "subtitle", "sub" })
        {
            if (!compact.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var suffix = compact[prefix.Length..];
            // A bare "sub" or "subtitle" has an empty suffix and stays as the title, as does
            // "sub2a".
            if (suffix.Length > 0 && suffix.All(char.IsDigit)) return true;
        }
        return false;
    }
}
