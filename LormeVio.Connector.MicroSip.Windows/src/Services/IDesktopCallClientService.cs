/*
 * Controls the desktop call client process: ensure it runs, start, restart, dial, and ask whether
 * it is running; every action except IsRunningAsync reports a ConnectorActionResult rather than a
 * bare flag.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IDesktopCallClientService
{
    Task<ConnectorActionResult> EnsureRunningAsync(CancellationToken cancellationToken);
    Task<ConnectorActionResult> StartAsync(CancellationToken cancellationToken);
    Task<ConnectorActionResult> RestartAsync(CancellationToken cancellationToken);
    Task<ConnectorActionResult> DialAsync(DialCommand command, CancellationToken cancellationToken);
    Task<bool> IsRunningAsync(CancellationToken cancellationToken);
}
