/*
 * Shows an incoming-call overlay for one notification; the returned Task carries no result.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IIncomingCallNotificationPresenter
{
    Task ShowIncomingCallAsync(
        IncomingCallOverlayNotification notification,
        CancellationToken cancellationToken);
}
