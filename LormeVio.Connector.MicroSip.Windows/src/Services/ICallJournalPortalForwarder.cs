/*
 * Declares forwarding of call events to the portal through a queue: enqueue one event, flush the
 * pending ones, and read the pending count synchronously.
 */
using LormeVio.Connector.MicroSip.Windows.Models;
using LormeVio.Contracts.Calls;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface ICallJournalPortalForwarder
{
    Task EnqueueAsync(CallEventRequest callEvent, CancellationToken cancellationToken);

    Task<ConnectorActionResult> FlushPendingAsync(CancellationToken cancellationToken);

    int PendingCount { get; }
}
