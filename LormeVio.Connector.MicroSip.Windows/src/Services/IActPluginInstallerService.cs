/*
 * Declares one async operation that installs the Act plugin and reports the outcome.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IActPluginInstallerService
{
    Task<ConnectorActionResult> InstallAsync(CancellationToken cancellationToken);
}
