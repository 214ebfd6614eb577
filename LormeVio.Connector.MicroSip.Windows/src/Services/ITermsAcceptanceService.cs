/*
 * Submits the terms acceptance and reports the outcome as a ConnectorActionResult.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface ITermsAcceptanceService
{
    Task<ConnectorActionResult> SubmitAcceptanceAsync(CancellationToken cancellationToken);
}
