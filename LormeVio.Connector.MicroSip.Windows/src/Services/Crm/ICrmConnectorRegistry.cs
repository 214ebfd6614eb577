namespace LormeVio.Connector.MicroSip.Windows.Services.Crm;

/// <summary>
/// Registry über alle CRM-Connectoren.
/// </summary>
public interface ICrmConnectorRegistry
{
    /// <summary>
    /// All lists every registered connector, whether enabled or not. Use GetEnabledAsync for the
    /// active ones.
    /// </summary>
    IReadOnlyList<ICrmConnector> All { get; }

    /// <summary>Connector per Id, oder null wenn unbekannt.</summary>
    ICrmConnector? Get(string connectorId);

    /// <summary>
    /// Alle aktivierten Connectoren.
    /// </summary>
    Task<IReadOnlyList<ICrmConnector>> GetEnabledAsync(CancellationToken cancellationToken);
}
