/*
 * Lists TAPI lines and places calls; both methods take the configured line name, so the caller
 * passes its chosen line with every request.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface ITapiLineService
{
    Task<IReadOnlyCollection<TapiLineOption>> GetAvailableLinesAsync(string configuredLineName, CancellationToken cancellationToken);
    Task<ConnectorActionResult> RequestMakeCallAsync(string phoneNumber, string configuredLineName, CancellationToken cancellationToken);
}
