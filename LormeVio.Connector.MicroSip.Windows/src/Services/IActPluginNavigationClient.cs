/*
 * Declares opening an Act entity described by an ActPluginNavigationRequest and reporting the
 * outcome as a ConnectorActionResult.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IActPluginNavigationClient
{
    Task<ConnectorActionResult> OpenEntityAsync(
        ActPluginNavigationRequest request,
        CancellationToken cancellationToken);
}
