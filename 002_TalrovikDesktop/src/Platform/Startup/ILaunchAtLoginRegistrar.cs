/*
 * Extends launch-at-login with a current-executable check and a repair step.
 */
using Talrovik.Desktop.Features.Settings;

namespace Talrovik.Desktop.Platform.Startup;

public interface ILaunchAtLoginRegistrar : ILaunchAtLoginService
{
    bool IsRegisteredForCurrentExecutable { get; }
    bool TryRepair();
}
