/*
 * Declares an immutable record carrying three strings that describe one voice.
 */
namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// Equality compares all three strings by value.
/// </summary>
public sealed record EbookSpeechVoice(
    string Identifier,
    string Name,
    string Language
);
