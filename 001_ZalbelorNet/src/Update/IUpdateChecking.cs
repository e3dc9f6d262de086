/*
 * A cancellable asynchronous update check whose result may be null.
 */
namespace Zalbelor.Net.Update;

public interface IUpdateChecking
{
    Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct);
}
