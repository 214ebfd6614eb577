/*
 * Installs the softphone as a portable copy, or ensures that an installation exists; both report
 * through a ConnectorActionResult.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IMicroSipInstallerService
{
    Task<ConnectorActionResult> InstallPortableAsync(CancellationToken cancellationToken);
    Task<ConnectorActionResult> EnsureInstalledAsync(CancellationToken cancellationToken);
}
