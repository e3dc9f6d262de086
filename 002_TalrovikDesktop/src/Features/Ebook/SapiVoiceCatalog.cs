using System.Globalization;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>One installed SAPI voice token. Pure data: no Win32 involved, so
/// this file builds and tests on every platform.</summary>
public readonly record struct SapiTokenInfo(string Segment, string Name, string LanguageAttribute);

/// <summary>
/// Merges SAPI voice tokens into one snapshot. Dedupe is by **segment only**: the first
/// token carrying a given segment wins and later ones with the same segment are dropped.
/// </summary>
public static class SapiVoiceCatalog
{
    /// <summary>Segment = the leaf after the last backslash of a voice token id.</summary>
    public static string SegmentOf(string tokenId)
    {
        ArgumentNullException.ThrowIfNull(tokenId);
        var cut = tokenId.LastIndexOf('\\');
        // "…\Tokens\Voice" gives "Voice". An id with no backslash is returned whole, and a
        // trailing backslash gives "".
        return cut < 0 ? tokenId : tokenId[(cut + 1)..];
    }

    /// <summary>
    /// First LCID of a SAPI <c>Language</c> attribute (<c>"804"</c>, or
    /// <c>"804;411"</c> when more than one locale is served) as a BCP-47 tag, or
    /// <c>""</c> when it is absent or malformed. <c>"804"</c> resolves to
    /// <c>zh-CN</c>.
    /// </summary>
    public static string LanguageOf(string languageAttribute)
    {
        if (string.IsNullOrWhiteSpace(languageAttribute))
        {
            return string.Empty;
        }
        // Only the first LCID counts: "804;411" uses "804".
        var first = languageAttribute.Split(';')[0].Trim();
        if (first.Length == 0 ||
            !int.TryParse(first, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var lcid) ||
            lcid <= 0)
        {
            return string.Empty;
        }
        try
        {
            return new CultureInfo(lcid).Name;
        }
        catch (CultureNotFoundException)
        {
            // An LCID with no matching culture.
            return string.Empty;
        }
    }

    public static IReadOnlyList<EbookSpeechVoice> Merge(IEnumerable<SapiTokenInfo> tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<EbookSpeechVoice>();
        foreach (var token in tokens)
        {
            // An empty segment is skipped without being recorded, so it never blocks a later
            // token. Segments compare ordinally, so two that differ only in case are both kept.
            if (token.Segment.Length == 0 || !seen.Add(token.Segment))
            {
                continue;
            }
            var displayName = token.Name.Length > 0 ? token.Name : token.Segment;
            list.Add(new EbookSpeechVoice(token.Segment, displayName, LanguageOf(token.LanguageAttribute)));
        }
        return list;
    }

    /// <summary>
    /// Resolves which engine voice to hand SAPI: an exact identifier match first; else a
    /// voice in <paramref name="language"/> (exact tag, then primary-subtag); else the
    /// first voice. <c>null</c> only when there are no voices at all.
    /// </summary>
    public static string? Pick(
        IReadOnlyList<EbookSpeechVoice> voices,
        string? identifier,
        string? language)
    {
        ArgumentNullException.ThrowIfNull(voices);
        if (voices.Count == 0)
        {
            return null;
        }
        if (!string.IsNullOrEmpty(identifier))
        {
            foreach (var voice in voices)
            {
                // Identifier matching is case-sensitive, unlike the language matching below.
                if (string.Equals(voice.Identifier, identifier, StringComparison.Ordinal))
                {
                    return voice.Identifier;
                }
            }
        }
        if (!string.IsNullOrEmpty(language))
        {
            foreach (var voice in voices)
            {
                if (string.Equals(voice.Language, language, StringComparison.OrdinalIgnoreCase))
                {
                    return voice.Identifier;
                }
            }
            // Primary subtag: "en-GB" gives "en", which then matches an "en-US" voice.
            var primary = language.Split('-')[0];
            foreach (var voice in voices)
            {
                // Voices with no language are skipped so an empty primary subtag can never match
                // them.
                if (voice.Language.Length > 0 &&
                    string.Equals(voice.Language.Split('-')[0], primary, StringComparison.OrdinalIgnoreCase))
                {
                    return voice.Identifier;
                }
            }
        }
        return voices[0].Identifier;
    }
}
