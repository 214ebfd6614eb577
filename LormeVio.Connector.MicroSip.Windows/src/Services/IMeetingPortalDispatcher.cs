/*
 * Dispatches one MeetingPortalDispatchRequest and reports the outcome as a ConnectorActionResult.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IMeetingPortalDispatcher
{
    Task<ConnectorActionResult> DispatchAsync(MeetingPortalDispatchRequest request, CancellationToken cancellationToken);
}
