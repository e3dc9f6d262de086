namespace Talrovik.Desktop;

/// <summary>Synchronous clipboard text access.</summary>
public interface IClipboardAccess
{
    string? ReadText();
    void WriteText(string text);
}

/// <summary>Asynchronous clipboard text access (the platform clipboard).</summary>
public interface IAsyncClipboardAccess
{
    Task<string?> ReadTextAsync(CancellationToken ct = default);
    Task WriteTextAsync(string text, CancellationToken ct = default);
}

/// <summary>A value that changes whenever the clipboard content changes.</summary>
public interface IClipboardSequence
{
    long Current();
}

public interface IAsyncClipboardSequence
{
    Task<long> CurrentAsync(CancellationToken ct = default);
}

/// <summary>A sequence that read the clipboard text to compute itself and keeps that text.</summary>
public interface IClipboardTextCache
{
    bool TryGetLastReadText(out string? text);
}

/// <summary>Receives new clipboard text; the first listener that handles it stops the dispatch.</summary>
public interface IClipboardListener
{
    bool IsEnabled { get; }
    bool TryHandle(string text);
}
