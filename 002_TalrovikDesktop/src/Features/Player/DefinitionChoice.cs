/*
 * Closed choice of playback definition: the private constructor limits subtypes to Origin or a
 * Transcoded bitrate.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Player;

public abstract record DefinitionChoice
{
    private DefinitionChoice()
    {
    }

    public sealed record Origin : DefinitionChoice;

    public sealed record Transcoded(int Bitrate) : DefinitionChoice;
}
