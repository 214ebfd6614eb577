using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services;

/// <summary>
/// Verwaltet die aktuellen Berechtigungen des Connectors und stellt sie den Konsumenten
/// zur Verfuegung.
/// </summary>
public interface IConnectorPermissionsService
{
    /// <summary>
    /// Letzte bekannte Permissions.
    /// </summary>
    ConnectorPermissions CurrentPermissions { get; }

    /// <summary>
    /// Letzter bekannter Lizenz-Schluessel-Status.
    /// </summary>
    bool IsKeyValid { get; }

    /// <summary>
    /// True, wenn der Endpunkt fuer die Permissions erreichbar war.
    /// </summary>
    bool EndpointAvailable { get; }

    /// <summary>
    /// CustomerId zum erkannten Schluessel; null, wenn (noch) keiner erkannt wurde.
    /// </summary>
    int? CustomerId { get; }

    /// <summary>
    /// Liest die Permissions.
    /// </summary>
    Task<ConnectorSelfFetchResult> GetAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Forciert einen frischen Refresh.
    /// </summary>
    Task<ConnectorSelfFetchResult> ForceRefreshAsync(CancellationToken cancellationToken);

    /// <summary>
    /// True, wenn das angegebene Flag aktuell zugelassen ist.
    /// </summary>
    bool IsAllowed(Func<ConnectorPermissions, bool> selector);
}
