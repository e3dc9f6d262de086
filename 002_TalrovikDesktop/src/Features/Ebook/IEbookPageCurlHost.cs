using Avalonia;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// A control that can play the page-curl motion, so keyboard and wheel input can drive
/// whichever reader surface is visible without hard-coding either.
/// </summary>
public interface IEbookPageCurlHost
{
    /// <summary>
    /// True while a curl is running.
    /// </summary>
    bool IsCurlActive { get; }

    /// <summary>
    /// Plays the curl and, on completion, advances one page (forward or backward).
    /// Returns false when the host cannot take the request.
    /// </summary>
    bool PlayCurl(bool forward);

    /// <summary>
    /// Completes the curl on the spot, without the motion.
    /// </summary>
    void FinishCurlImmediately();

    /// <summary>
    /// Starts an interactive turn from the grab point. Returns false when the interaction
    /// should fall back to normal input.
    /// </summary>
    bool BeginInteractiveCurl(bool forward, Point grabPoint) => false;

    /// <summary>
    /// Default refuses, so hosts without pointer-driven turns fall back to normal input.
    /// </summary>
    bool BeginInteractiveCurlAtPointer(bool forward) => false;

    /// <summary>
    /// Default does nothing. The progress value is meant for hosts that accepted
    /// BeginInteractiveCurl.
    /// </summary>
    void UpdateInteractiveCurl(double progress)
    {
    }

    /// <summary>
    /// The commit flag says whether the dragged turn completes or is abandoned. By default it is
    /// ignored.
    /// </summary>
    void EndInteractiveCurl(bool commit)
    {
    }
}
