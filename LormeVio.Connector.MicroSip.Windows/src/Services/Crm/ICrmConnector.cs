/*
 * Contract that each CRM or contact source implements. It exposes an id, a display name and its
 * capability flags, plus async, cancellable operations to test the connection, look up a phone
 * number, and create history entries, tasks and contacts.
 */
using LormeVio.Connector.MicroSip.Windows.Models;

namespace LormeVio.Connector.MicroSip.Windows.Services.Crm;

/// <summary>
/// Eine CRM-/Kontaktquelle.
/// </summary>
public interface ICrmConnector
{
    /// <summary>Stabile, eindeutige Kennung.</summary>
    string ConnectorId { get; }

    /// <summary>Anzeigename.</summary>
    string DisplayName { get; }

    /// <summary>Fähigkeiten des Connectors.</summary>
    CrmCapabilities Capabilities { get; }

    Task<ConnectorActionResult> TestConnectionAsync(CancellationToken cancellationToken);

    /// <summary>Kontakt zu einer Nummer suchen.</summary>
    Task<CrmPhoneLookupResult> LookupByPhoneAsync(string phoneNumber, CancellationToken cancellationToken);

    /// <summary>
    /// Each operation here has a matching flag in CrmCapabilities, such as CreateHistory.
    /// </summary>
    Task<ConnectorActionResult> CreateHistoryAsync(CrmHistoryRequest request, CancellationToken cancellationToken);

    Task<ConnectorActionResult> CreateTaskAsync(CrmTaskRequest request, CancellationToken cancellationToken);

    Task<ConnectorActionResult> CreateContactAsync(CrmContactCreateRequest request, CancellationToken cancellationToken);
}
