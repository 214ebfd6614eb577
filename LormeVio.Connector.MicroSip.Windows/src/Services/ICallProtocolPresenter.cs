/*
 * Declares tracking of dials, call events and recording updates for the call protocol, plus adding
 * a simulated session that takes no input.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface ICallProtocolPresenter
{
    Task TrackDialAsync(CallProtocolDialRequest request, CancellationToken cancellationToken);

    Task TrackCallEventAsync(CallProtocolEventUpdate update, CancellationToken cancellationToken);

    Task TrackRecordingAsync(CallProtocolRecordingUpdate update, CancellationToken cancellationToken);

    Task AddSimulatedSessionAsync(CancellationToken cancellationToken);
}
