using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// GetStatusAsync may make outgoing calls. Polling loops should use the quick variant below.
/// </summary>
public interface IConnectorStatusAdministration
{
    Task<ConnectorStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Leichtgewichtige Variante fuer den UI-Polling-Cycle: liefert eine Momentaufnahme
    /// ohne ausgehende HTTP/SDK-Aufrufe, sondern aus zwischengespeicherten Werten.
    /// </summary>
    Task<ConnectorStatusSnapshot> GetQuickStatusAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Sends a sample event and reports the result.
    /// </summary>
    Task<ConnectorActionResult> PublishSampleEventAsync(CancellationToken cancellationToken);
}
