/*
 * Two contact-sync entry points with the same signature; restartMicroSipIfRunning defaults to
 * false, so a softphone restart only happens when the caller asks for it.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IMicroSipContactSyncService
{
    Task<ConnectorActionResult> SyncAsync(CancellationToken cancellationToken, bool restartMicroSipIfRunning = false);
    Task<ConnectorActionResult> SyncLocalAsync(CancellationToken cancellationToken, bool restartMicroSipIfRunning = false);
}
