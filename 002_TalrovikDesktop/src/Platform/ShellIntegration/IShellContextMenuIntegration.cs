/*
 * Registers, removes, checks and repairs the shell context menu entry, telling any registration
 * apart from one for this executable.
 */
namespace Talrovik.Desktop.Platform.ShellIntegration;

public interface IShellContextMenuIntegration
{
    bool IsSupported { get; }
    bool IsRegistered { get; }
    bool IsRegisteredForCurrentExecutable { get; }
    void Register();
    void Unregister();
    bool TryRepair();
}
