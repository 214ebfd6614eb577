/*
 * Resolves compliance settings from a ConnectorSettings object passed in, so the caller chooses
 * which settings are resolved.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

public interface IConnectorComplianceResolver
{
    Task<ResolvedComplianceSettings> GetResolvedSettingsAsync(
        ConnectorSettings settings,
        CancellationToken cancellationToken);
}
