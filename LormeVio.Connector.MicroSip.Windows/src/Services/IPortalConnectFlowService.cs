/*
 * StartAsync opens a connect flow; GetStatus and Cancel then refer to a session by its string id
 * and run synchronously.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IPortalConnectFlowService
{
    Task<PortalConnectStartResult> StartAsync(CancellationToken cancellationToken);
    PortalConnectStatusResult GetStatus(string sessionId);
    void Cancel(string sessionId);
}
