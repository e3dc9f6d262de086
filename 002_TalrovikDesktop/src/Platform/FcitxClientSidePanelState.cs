namespace Talrovik.Desktop.Platform;

using System.Linq;

/// <summary>
/// The client-side candidate popup state carried by fcitx5's experimental client-side UI
/// D-Bus signal (UpdateClientSideUI). Flattened from the wire types so it stays testable
/// without a D-Bus connection; build one with <see cref="From"/>.
/// </summary>
internal sealed record FcitxClientSidePanelState
{
    /// <summary>Hide the popup gracefully (no candidates and no aux text).</summary>
    public static readonly FcitxClientSidePanelState Empty = new();

    public string AuxUp { get; init; } = string.Empty;

    public string AuxDown { get; init; } = string.Empty;

    public IReadOnlyList<FcitxCandidate> Candidates { get; init; } = Array.Empty<FcitxCandidate>();

    public int HighlightIndex { get; init; } = -1;

    public FcitxCandidateLayout Layout { get; init; }

    public bool HasPrevPage { get; init; }

    public bool HasNextPage { get; init; }

    /// <summary>
    /// Preedit is not carried into this state, so a popup with only preedit text counts as empty.
    /// </summary>
    public bool IsEmpty => Candidates.Count == 0 && AuxUp.Length == 0 && AuxDown.Length == 0;

    public bool IsVertical => Layout == FcitxCandidateLayout.Vertical;

    /// <summary>
    /// Build from the raw UpdateClientSideUI signal. Formatted segments are flattened to plain
    /// strings (attributes are dropped — the client has its own styling), blank candidates
    /// dropped, and a highlight index outside the surviving range becomes -1.
    /// </summary>
    public static FcitxClientSidePanelState From(
        (
            (string, int)[] PreeditSegments,
            int PreeditCursor,
            (string, int)[] AuxUpSegments,
            (string, int)[] AuxDownSegments,
            (string, string)[] Candidates,
            int Highlight,
            int LayoutHint,
            bool HasPrev,
            bool HasNext) signal)
    {
        // Null arrays and null strings become empty, and an entry is kept if either its label or
        // its text is non-empty. Filtering runs before the highlight check, which does not remap
        // indices: highlight 3 over four entries with one blank leaves three survivors, so it
        // becomes -1.
        var candidates = (signal.Candidates ?? Array.Empty<(string, string)>())
            .Select(c => new FcitxCandidate(Label: c.Item1 ?? string.Empty, Text: c.Item2 ?? string.Empty))
            .Where(c => c.Text.Length > 0 || c.Label.Length > 0)
            .ToArray();

        var highlight = signal.Highlight >= 0 && signal.Highlight < candidates.Length
            ? signal.Highlight
            : -1; // -1 = nothing highlighted; the UI decides whether to show its default highlight

        // A layout hint that is not a defined enum value maps to NotSet instead of being cast
        // through.
        return new FcitxClientSidePanelState
        {
            AuxUp = Flatten(signal.AuxUpSegments),
            AuxDown = Flatten(signal.AuxDownSegments),
            Candidates = candidates,
            HighlightIndex = highlight,
            Layout = Enum.IsDefined(typeof(FcitxCandidateLayout), signal.LayoutHint)
                ? (FcitxCandidateLayout)signal.LayoutHint
                : FcitxCandidateLayout.NotSet,
            HasPrevPage = signal.HasPrev,
            HasNextPage = signal.HasNext,
        };
    }

    /// <summary>
    /// Null or empty segment arrays give an empty string, and null segment text adds nothing.
    /// </summary>
    private static string Flatten((string, int)[]? segments) =>
        segments is null || segments.Length == 0
            ? string.Empty
            : string.Concat(segments.Select(s => s.Item1 ?? string.Empty));
}
