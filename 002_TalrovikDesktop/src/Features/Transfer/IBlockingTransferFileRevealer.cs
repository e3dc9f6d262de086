namespace Talrovik.Desktop.Features.Transfer;

/// <summary>A revealer whose calls block (they start an outside program): callers run it off the UI thread.</summary>
public interface IBlockingTransferFileRevealer : ITransferFileRevealer;
