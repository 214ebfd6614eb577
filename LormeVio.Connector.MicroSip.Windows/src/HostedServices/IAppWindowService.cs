/*
 * Declares two ways to show the app window, plainly or at a relative URL, each returning a
 * ConnectorActionResult.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.HostedServices;

public interface IAppWindowService
{
    Task<ConnectorActionResult> ShowAsync(CancellationToken cancellationToken);

    Task<ConnectorActionResult> ShowAsync(string relativeUrl, CancellationToken cancellationToken);
}
