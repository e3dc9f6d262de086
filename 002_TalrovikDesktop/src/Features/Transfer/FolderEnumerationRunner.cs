using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// Delegate executing one folder-group enumeration operation.
/// </summary>
internal delegate Task FolderEnumerationDelegate(FolderEnumerationContext context, CancellationToken ct);
